/*
 * Shows two linked DevExpress grids: the upper one lists every theme from MySocket.ServerThema,
 * and the lower one lists the stocks of the selected theme from MySocket.GetThemaJmFromServer. A
 * theme is selected either by focusing its row or through GlobalCurrent.CurrentThemaIdChanged.
 * Both paths set currentThemaid and call LoadThemaViewJm. Real-time trade events only check a
 * locked stock-code snapshot and raise a dirty flag, and a 300 ms UI timer then copies rates from
 * GlobalValue.jmDic into the rows. Themes load at construction if GlobalCurrent.초기로딩완료 is already
 * set, otherwise on MySocket.ServerDataLoaded, and Dispose detaches every static subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Registrator;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;


namespace HEALER
{
    public class ucThema : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Id of the theme whose stocks are shown, or -1 when none is loaded. All selection paths
        /// compare against it so that picking the same theme again does not reload its stocks.
        /// </summary>
        private int currentThemaid = -1;
        /// <summary>
        /// Set while code moves the theme grid's focus itself, so gridViewThema_FocusedRowChanged
        /// returns early and the caller loads the stocks exactly once.
        /// </summary>
        private bool _suppressThemaFocusEvent;

        // 전체 테마 List<T> (그리드에서 필터/정렬 가능)
        private BindingList<SThemaInfo> viewTmList = new BindingList<SThemaInfo>();

        // 현재 테마 종목 List<T>
        private BindingList<SThemaJmInfo> viewJmList = new BindingList<SThemaJmInfo>();

        // 실시간체결 핫패스용 종목코드 스냅샷 (UI 스레드에서만 갱신, Clear()+Add()로만 변경)
        private readonly HashSet<string> _viewJmShcodes = new HashSet<string>();
        /// <summary>
        /// Guards _viewJmShcodes between RebuildViewJmShcodes and OnRealChegyul.
        /// </summary>
        private readonly object _viewJmShcodesLock = new object();
        // 등락률 갱신 단일 타이머 (틱 폭주 대비)
        private Timer _themaRateTimer;
        /// <summary>
        /// Set by OnRealChegyul and cleared by ThemaRateTimer_Tick. While it is set, further trade
        /// events return before taking the lock.
        /// </summary>
        private bool _themaRateDirty;

        /// <summary>
        /// viewJmList 가 바뀔 때마다 호출: 실시간체결 핫패스용 종목코드 스냅샷을 재구성
        /// </summary>
        private void RebuildViewJmShcodes()
        {
            // Null rows and null or empty codes are skipped, and the HashSet drops duplicate
            // codes. Every replacement of viewJmList must end with this call, or the trade handler
            // matches stale codes.
            lock (_viewJmShcodesLock)
            {
                _viewJmShcodes.Clear();
                for (int i = 0; i < viewJmList.Count; i++)
                {
                    string sc = viewJmList[i]?.shcode;
                    if (!string.IsNullOrEmpty(sc)) _viewJmShcodes.Add(sc);
                }
            }
        }

        // 현재 테마 변경 이벤트 핸들러
        private void OnGlobalThemaChanged(int themaid)
        {
            // 컨트롤 해제 후 도착한 이벤트는 무시한다.
            if (IsDisposed || Disposing) return;

            // BeginInvoke queues the selection on the UI thread without waiting. The lambda
            // captures the themaid that arrived with the event.
            if (InvokeRequired)
                BeginInvoke(new Action(() => SelectThemaInternal(themaid)));
            else
                SelectThemaInternal(themaid);
        }

        // 외부에서 요청된 테마로 행 포커스 이동 후 종목 로드
        private void SelectThemaInternal(int themaid)
        {
            // A request that arrives before any themes are loaded is dropped without touching
            // currentThemaid, so a later LoadAllThemas still starts at the first row.
            if (themaid == currentThemaid) return;
            if (viewTmList.Count == 0) return;

            int index = -1;
            // Linear search by id over the bound list. An unknown id leaves index at -1, and the
            // request is ignored.
            for (int i = 0; i < viewTmList.Count; i++)
            {
                if (viewTmList[i].id == themaid)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0) return;

            // GetRowHandle turns the list position into the grid's row handle, which can differ
            // once the grid is sorted or filtered. The finally block clears the suppress flag even
            // if setting the focus throws.
            _suppressThemaFocusEvent = true;
            try
            {
                gridViewThema.FocusedRowHandle = gridViewThema.GetRowHandle(index);
            }
            finally
            {
                _suppressThemaFocusEvent = false;
            }

            // The stocks are loaded here and not by the focus handler, because that handler was
            // suppressed above.
            currentThemaid = themaid;
            grpConThemaJms.Text = viewTmList[index].themaName;
            LoadThemaViewJm(themaid);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // These are static events, so without unsubscribing they would keep calling into
                // this control after it is disposed.
                ClassEbest.EbestRealChegyul -= OnRealChegyul;
                MySocket.ServerDataLoaded -= OnServerDataLoaded;
                GlobalCurrent.CurrentThemaIdChanged -= OnGlobalThemaChanged;
                _themaRateTimer?.Stop();
                _themaRateTimer?.Dispose();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Order matters: the data sources are bound before any load can fill the lists. When
        /// initial loading is already finished, the early return skips subscribing to
        /// ServerDataLoaded.
        /// </summary>
        public ucThema()
        {
            InitializeComponent();

            gridControl1.DataSource = viewTmList;
            gridControl2.DataSource = viewJmList;

            // 테마 시세 갱신용 메시지 핸들러
            ClassEbest.EbestRealChegyul += OnRealChegyul;

            // 등락률 갱신 타이머 (300ms 폴링 — UI 스레드, 핸들러는 플래그만)
            _themaRateTimer = new Timer { Interval = 300 };
            _themaRateTimer.Tick += ThemaRateTimer_Tick;
            // The timer runs for the control's whole life and is stopped and disposed in Dispose.
            _themaRateTimer.Start();

            //이벤트 연결
            gridViewThemaJm.RowCellStyle += GridViewThemaJm_RowCellStyle;
            gridViewThemaJm.MouseDown += GridViewThemaJm_MouseDown;

            gridViewThema.CustomRowCellEdit += GridViewThema_CustomRowCellEdit_FilterFont;

            GlobalCurrent.CurrentThemaIdChanged += OnGlobalThemaChanged;

            // ServerDataLoaded 이벤트를 구독하여 초기 로딩 완료 후 테마데이타 로드
            if (GlobalCurrent.초기로딩완료)
            {
                LoadAllThemas();
                return;
            }
            MySocket.ServerDataLoaded += OnServerDataLoaded;
        }

        // 종목 행 우클릭 → 북마크 추가/삭제 메뉴 (우클릭 시 해당 행으로 포커스 이동)
        private void GridViewThemaJm_MouseDown(object sender, MouseEventArgs e)
        {
            // Tests the Right flag, so a press that includes the right button also counts.
            if ((e.Button & MouseButtons.Right) == 0) return;
            GridHitInfo hit = gridViewThemaJm.CalcHitInfo(new Point(e.X, e.Y));
            // Clicks outside a data row, or on a group row, show no menu.
            if (!hit.InRow || gridViewThemaJm.IsGroupRow(hit.RowHandle)) return;
            // Focus is moved first so that GetFocusedRow returns the row that was right-clicked.
            gridViewThemaJm.FocusedRowHandle = hit.RowHandle;
            SThemaJmInfo jm = gridViewThemaJm.GetFocusedRow() as SThemaJmInfo;
            if (jm == null || string.IsNullOrEmpty(jm.shcode)) return;
            // Uses jmname when it is set and falls back to name otherwise.
            string jmname = !string.IsNullOrEmpty(jm.jmname) ? jm.jmname : jm.name;
            DevExpress.XtraGrid.Menu.ViewMenu vm = new DevExpress.XtraGrid.Menu.ViewMenu(gridViewThemaJm);
            BookmarkMenuHelper.Append(vm, jm.shcode, jmname, null);
            // The menu opens only if BookmarkMenuHelper added at least one item.
            if (vm.Items.Count > 0) vm.Show(hit.HitPoint);
        }

        // GridControl 필터 라인 폰트 1pt 키우기
        private RepositoryItemTextEdit _filterFontEdit;

        /// <summary>
        /// Applies only to the auto-filter row. The editor is created once, registered in
        /// gridControl1.RepositoryItems and reused afterwards. For example, a 9 pt grid font gives
        /// a 10 pt filter font in the same family and style.
        /// </summary>
        private void GridViewThema_CustomRowCellEdit_FilterFont(object sender, CustomRowCellEditEventArgs e)
        {
            if (e.RowHandle != GridControl.AutoFilterRowHandle) return;

            if (_filterFontEdit == null)
            {
                Font old = gridControl1.Font;
                _filterFontEdit = new RepositoryItemTextEdit();
                _filterFontEdit.Appearance.Font = new Font(old.FontFamily, old.Size + 1f, old.Style);
                _filterFontEdit.Appearance.Options.UseFont = true;
                gridControl1.RepositoryItems.Add(_filterFontEdit);
            }

            e.RepositoryItem = _filterFontEdit;
        }

        // 초기 로딩 완료 시 테마데이타 로드 (MySocket.ServerDataLoaded로 호출됨)
        //→ 그리드에 출력
        private void OnServerDataLoaded()
        {
            // A load completion that arrives after disposal is ignored. Otherwise the load is
            // marshalled to the UI thread the same way OnGlobalThemaChanged is.
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
                BeginInvoke(new Action(LoadAllThemas));
            else
                LoadAllThemas();
        }

        // 테마 그리드 로드
        private void LoadAllThemas()
        {
            // With BeginUpdate and list notifications turned off, the grid refreshes once through
            // ResetBindings instead of once for each Add.
            gridViewThema.BeginUpdate();
            try
            {
                viewTmList.RaiseListChangedEvents = false;
                viewTmList.Clear();

                // A null server list leaves the grid empty. Only id and themaName are copied into
                // new objects, so any other fields keep their defaults.
                List<SThemaInfo> items = MySocket.ServerThema;
                if (items != null)
                {
                    foreach (SThemaInfo t in items)
                        viewTmList.Add(new SThemaInfo { id = t.id, themaName = t.themaName });
                }

                viewTmList.RaiseListChangedEvents = true;
                viewTmList.ResetBindings();
            }
            finally
            {
                gridViewThema.EndUpdate();
            }

            if (viewTmList.Count > 0)
            {
                // 첫 번째 테마를 표시
                _suppressThemaFocusEvent = true;
                // Row handle 0 is the first row as the grid shows it; the id and caption are taken
                // from that row. The suppress flag stops the focus handler from loading the stocks
                // a second time.
                gridViewThema.FocusedRowHandle = 0;
                // This reset is not in a finally block, unlike the one in SelectThemaInternal.
                _suppressThemaFocusEvent = false;

                // The first displayed row is read, falling back to the first list item if the grid
                // returns no row object for handle 0.
                SThemaInfo first = gridViewThema.GetRow(0) as SThemaInfo ?? viewTmList[0];
                currentThemaid = first.id;
                grpConThemaJms.Text = first.themaName;
                LoadThemaViewJm(currentThemaid);
            }
            else
            {
                // 테마가 없으면 종목 목록도 비움
                viewJmList.Clear();
                // An empty snapshot makes OnRealChegyul return at once.
                RebuildViewJmShcodes();
                grpConThemaJms.Text = "테마없음";
                currentThemaid = -1;
            }
        }

        // 행 포커스 변경
        private void gridViewThema_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            if (_suppressThemaFocusEvent) return;
            // Negative handles such as the auto-filter row carry no theme.
            if (e.FocusedRowHandle < 0) return;      // 필터 행 등 음수 핸들은 무시

            SThemaInfo theme = gridViewThema.GetRow(e.FocusedRowHandle) as SThemaInfo;
            if (theme == null) return;

            int themaid = theme.id;
            // Refocusing the theme that is already loaded does nothing.
            if (themaid == currentThemaid) return;

            currentThemaid = themaid;
            grpConThemaJms.Text = theme.themaName;
            LoadThemaViewJm(currentThemaid);
        }

        // 특정 테마의 viewtmjm 그리드에 로드
        private void LoadThemaViewJm(int themaid)
        {
            gridViewThemaJm.BeginUpdate();
            try
            {
                viewJmList.RaiseListChangedEvents = false;
                viewJmList.Clear();

                // The returned objects are modified in place (names and rate) and added to the
                // grid list as they are, not copied.
                List<SThemaJmInfo> items = MySocket.GetThemaJmFromServer(themaid);
                if (items != null)
                {
                    foreach (SThemaJmInfo jm in items)
                    {
                        // Only null codes are skipped here, and empty codes still get a row.
                        if (jm.shcode == null) continue;
                        // When GlobalCurrent.종목선정2 returns an array, its element 1 becomes both
                        // name and jmname. When it returns null, the server names stay.
                        string[] arrjm = GlobalCurrent.종목선정2(jm.shcode);
                        if (arrjm != null)
                        {
                            jm.name = arrjm[1];
                            jm.jmname = arrjm[1];
                        }

                        JM item;
                        // Seeds the rate from the shared stock dictionary. A code missing from it
                        // keeps the rate it arrived with.
                        if (GlobalValue.jmDic.TryGetValue(jm.shcode, out item))
                            jm.rate = item.등락률;

                        viewJmList.Add(jm);
                    }
                }

                viewJmList.RaiseListChangedEvents = true;
                viewJmList.ResetBindings();

                // 실시간체결 핫패스용 종목코드 스냅샷 재구성 (UI 스레드에서만 갱신)
                RebuildViewJmShcodes();
            }
            finally
            {
                gridViewThemaJm.EndUpdate();
            }

            // 로딩 직후엔 포커스 음영을 주지 않음
            gridViewThemaJm.OptionsSelection.EnableAppearanceFocusedRow = false;
            // Together with the disabled focus appearance, int.MinValue leaves no row highlighted
            // until the user clicks one.
            gridViewThemaJm.FocusedRowHandle = int.MinValue;
        }

        // viewtmjm 그리드행 클릭시
        private void gridViewThemaJm_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            // Only left clicks on data rows (non-negative handles) select a stock.
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
            if (e.RowHandle < 0) return;

            SThemaJmInfo jm = gridViewThemaJm.GetRow(e.RowHandle) as SThemaJmInfo;
            if (jm == null) return;

            // 유저가 클릭했으니 그때부터 포커스 음영 복구
            gridViewThemaJm.OptionsSelection.EnableAppearanceFocusedRow = true;

            // The selection is handed to GlobalCurrent.종목선정 only when the row has a code.
            string shcode = jm.shcode;
            if (!string.IsNullOrEmpty(shcode))
                GlobalCurrent.종목선정(shcode);
        }

        // 실시간체결 수신 → 갱신 필요 플래그만 설정 (rate 갱신은 타이머에서 폴링)
        private void OnRealChegyul(string _code, double _price, double _high, double _low, double _volume)
        {
            // These checks come before the lock, so a burst of ticks costs one flag read once the
            // flag is set.
            if (_themaRateDirty) return;
            if (string.IsNullOrEmpty(_code)) return;

            bool watched;
            lock (_viewJmShcodesLock)
            {
                if (_viewJmShcodes.Count == 0) return;
                watched = _viewJmShcodes.Contains(_code);
            }
            // Trades for codes outside the shown theme never mark the grid for refresh.
            if (watched) _themaRateDirty = true;
        }

        private void ThemaRateTimer_Tick(object sender, EventArgs e)
        {
            // Idle ticks return at once. The flag is cleared before the loop, so a trade arriving
            // during the update sets it again for the next tick.
            if (!_themaRateDirty || viewJmList.Count == 0) return;
            _themaRateDirty = false;

            gridViewThemaJm.BeginUpdate();
            try
            {
                viewJmList.RaiseListChangedEvents = false;
                // Rates are written in place with notifications off, and the EndUpdate in finally
                // repaints the grid once.
                for (int i = 0; i < viewJmList.Count; i++)
                {
                    SThemaJmInfo info = viewJmList[i];
                    if (info != null && GlobalValue.jmDic.TryGetValue(info.shcode, out JM item))
                        info.rate = item.등락률;
                }
                viewJmList.RaiseListChangedEvents = true;
            }
            catch { }                       // 종목 목록 교체 경합 무시
            finally
            {
                gridViewThemaJm.EndUpdate();
            }
        }


        #region 그리드 UI 출력 화면제어

        // 셀 포맷팅
        private void GridViewThemaJm_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Colours the rate column with a ±0.5 dead band: 0.6 shows red, -0.6 light blue, and
            // exactly 0.5 white. A null cell converts to 0, which shows white.
            if (e.Column.FieldName == "rate")
            {
                double rate = Convert.ToDouble(e.CellValue);

                if (rate > 0.5)
                    e.Appearance.ForeColor = Color.Red;
                else if (rate < -0.5)
                    e.Appearance.ForeColor = Color.LightBlue;
                else
                    e.Appearance.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Adds a tooltip only when none is set yet and the pointer is over a cell of gridControl2.
        /// The title is the row handle and column, and the text is that row's memo column.
        /// </summary>
        private void toolTipController1_GetActiveObjectInfo(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e)
        {
            if (e.Info == null)
            {
                if (e.SelectedControl == gridControl2)
                {
                    // Create an object to store information about the view element under the pointer 
                    DevExpress.XtraGrid.Views.Grid.GridView view = gridViewThemaJm;
                    GridHitInfo hitInfo = view.CalcHitInfo(e.ControlMousePosition);

                    if (hitInfo.InRowCell)
                    {
                        // Obtain a cell memo 
                        string memoCaption = view.GetRowCellDisplayText(hitInfo.RowHandle, view.Columns["memo"]);

                        //툴팁 타이틀에 Row번호 & Column
                        string rowtitle = hitInfo.RowHandle.ToString() + " - " + hitInfo.Column.ToString();

                        // Specify tooltip text and title 
                        e.Info = new ToolTipControlInfo(rowtitle, memoCaption);
                    }
                }
            }
        }
        #endregion
        #region Resource Original


        /// <summary>
        /// Lays out the theme grid in a 262-pixel top panel and the stock group box in the rest of
        /// the control. The theme grid shows only themaName, with a Contains auto-filter row. The
        /// stock grid shows rank, rate formatted as #0.00, and name.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridViewThema = new DevExpress.XtraGrid.Views.Grid.GridView();
            colthemaid = new DevExpress.XtraGrid.Columns.GridColumn();
            colthemaName = new DevExpress.XtraGrid.Columns.GridColumn();
            colrank = new DevExpress.XtraGrid.Columns.GridColumn();
            colmemo = new DevExpress.XtraGrid.Columns.GridColumn();
            grpConThemaJms = new DevExpress.XtraEditors.GroupControl();
            gridControl2 = new DevExpress.XtraGrid.GridControl();
            gridViewThemaJm = new DevExpress.XtraGrid.Views.Grid.GridView();
            colname = new DevExpress.XtraGrid.Columns.GridColumn();
            colrank1 = new DevExpress.XtraGrid.Columns.GridColumn();
            colrate = new DevExpress.XtraGrid.Columns.GridColumn();
            colshcode = new DevExpress.XtraGrid.Columns.GridColumn();
            colmemo1 = new DevExpress.XtraGrid.Columns.GridColumn();
            toolTipController1 = new DevExpress.Utils.ToolTipController(components);
            sidePanel1 = new DevExpress.XtraEditors.SidePanel();
            sidePanel2 = new DevExpress.XtraEditors.SidePanel();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewThema).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpConThemaJms).BeginInit();
            grpConThemaJms.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewThemaJm).BeginInit();
            sidePanel1.SuspendLayout();
            sidePanel2.SuspendLayout();
            SuspendLayout();
            // 
            // gridControl1
            // 
            gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl1.ImeMode = System.Windows.Forms.ImeMode.Hangul;
            gridControl1.Location = new System.Drawing.Point(0, 40);
            gridControl1.MainView = gridViewThema;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(270, 221);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewThema });
            // 
            // gridViewThema
            // 
            gridViewThema.Appearance.Row.ForeColor = Color.White;
            gridViewThema.Appearance.Row.Options.UseForeColor = true;
            gridViewThema.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colthemaid, colthemaName, colrank, colmemo });
            gridViewThema.DetailHeight = 325;
            gridViewThema.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridViewThema.GridControl = gridControl1;
            gridViewThema.Name = "gridViewThema";
            gridViewThema.OptionsBehavior.ReadOnly = true;
            gridViewThema.OptionsFind.Condition = DevExpress.Data.Filtering.FilterCondition.Contains;
            gridViewThema.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridViewThema.OptionsView.ShowAutoFilterRow = true;
            gridViewThema.OptionsView.ShowColumnHeaders = false;
            gridViewThema.OptionsView.ShowGroupPanel = false;
            gridViewThema.OptionsView.ShowIndicator = false;
            gridViewThema.VertScrollVisibility = DevExpress.XtraGrid.Views.Base.ScrollVisibility.Always;
            gridViewThema.FocusedRowChanged += gridViewThema_FocusedRowChanged;
            // 
            // colthemaid
            // 
            colthemaid.FieldName = "id";
            colthemaid.MinWidth = 23;
            colthemaid.Name = "colthemaid";
            colthemaid.Width = 86;
            // 
            // colthemaName
            // 
            colthemaName.FieldName = "themaName";
            colthemaName.MinWidth = 23;
            colthemaName.Name = "colthemaName";
            colthemaName.OptionsColumn.AllowEdit = false;
            colthemaName.OptionsFilter.AutoFilterCondition = DevExpress.XtraGrid.Columns.AutoFilterCondition.Contains;
            colthemaName.Visible = true;
            colthemaName.VisibleIndex = 0;
            colthemaName.Width = 86;
            // 
            // colrank
            // 
            colrank.FieldName = "rank";
            colrank.MinWidth = 23;
            colrank.Name = "colrank";
            colrank.Width = 86;
            // 
            // colmemo
            // 
            colmemo.FieldName = "memo";
            colmemo.MinWidth = 23;
            colmemo.Name = "colmemo";
            colmemo.Width = 86;
            // 
            // grpConThemaJms
            // 
            grpConThemaJms.AppearanceCaption.Font = new Font("굴림", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 129);
            grpConThemaJms.AppearanceCaption.ForeColor = Color.FromArgb(255, 255, 128);
            grpConThemaJms.AppearanceCaption.Options.UseFont = true;
            grpConThemaJms.AppearanceCaption.Options.UseForeColor = true;
            grpConThemaJms.AppearanceCaption.Options.UseTextOptions = true;
            grpConThemaJms.AppearanceCaption.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            grpConThemaJms.Controls.Add(gridControl2);
            grpConThemaJms.Dock = System.Windows.Forms.DockStyle.Fill;
            grpConThemaJms.Location = new System.Drawing.Point(0, 0);
            grpConThemaJms.Name = "grpConThemaJms";
            grpConThemaJms.Size = new System.Drawing.Size(270, 438);
            grpConThemaJms.TabIndex = 0;
            grpConThemaJms.Text = "현재 테마군에 속한 종목들";
            // 
            // gridControl2
            // 
            gridControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl2.Location = new System.Drawing.Point(2, 23);
            gridControl2.MainView = gridViewThemaJm;
            gridControl2.Name = "gridControl2";
            gridControl2.Size = new System.Drawing.Size(266, 413);
            gridControl2.TabIndex = 0;
            gridControl2.ToolTipController = toolTipController1;
            gridControl2.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewThemaJm });
            // 
            // gridViewThemaJm
            // 
            gridViewThemaJm.Appearance.Row.ForeColor = Color.White;
            gridViewThemaJm.Appearance.Row.Options.UseForeColor = true;
            gridViewThemaJm.AutoFillColumn = colname;
            gridViewThemaJm.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colrank1, colrate, colname, colshcode, colmemo1 });
            gridViewThemaJm.DetailHeight = 325;
            gridViewThemaJm.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            gridViewThemaJm.GridControl = gridControl2;
            gridViewThemaJm.Name = "gridViewThemaJm";
            gridViewThemaJm.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.Click;
            gridViewThemaJm.OptionsBehavior.ReadOnly = true;
            gridViewThemaJm.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridViewThemaJm.OptionsView.ShowColumnHeaders = false;
            gridViewThemaJm.OptionsView.ShowGroupPanel = false;
            gridViewThemaJm.OptionsView.ShowIndicator = false;
            gridViewThemaJm.RowCellClick += gridViewThemaJm_RowCellClick;
            // 
            // colname
            // 
            colname.FieldName = "name";
            colname.MinWidth = 23;
            colname.Name = "colname";
            colname.OptionsColumn.AllowEdit = false;
            colname.Visible = true;
            colname.VisibleIndex = 2;
            colname.Width = 120;
            // 
            // colrank1
            // 
            colrank1.AppearanceCell.Options.UseTextOptions = true;
            colrank1.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            colrank1.AppearanceCell.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            colrank1.FieldName = "rank";
            colrank1.MaxWidth = 60;
            colrank1.MinWidth = 60;
            colrank1.Name = "colrank1";
            colrank1.OptionsColumn.AllowEdit = false;
            colrank1.OptionsColumn.FixedWidth = true;
            colrank1.Visible = true;
            colrank1.VisibleIndex = 0;
            colrank1.Width = 60;
            // 
            // colrate
            // 
            colrate.AppearanceCell.Options.UseTextOptions = true;
            colrate.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            colrate.AppearanceCell.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            colrate.DisplayFormat.FormatString = "#0.00";
            colrate.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            colrate.FieldName = "rate";
            colrate.MaxWidth = 60;
            colrate.MinWidth = 60;
            colrate.Name = "colrate";
            colrate.OptionsColumn.AllowEdit = false;
            colrate.OptionsColumn.FixedWidth = true;
            colrate.Visible = true;
            colrate.VisibleIndex = 1;
            colrate.Width = 60;
            // 
            // colshcode
            // 
            colshcode.FieldName = "shcode";
            colshcode.MinWidth = 23;
            colshcode.Name = "colshcode";
            colshcode.Width = 86;
            // 
            // colmemo1
            // 
            colmemo1.FieldName = "memo";
            colmemo1.MinWidth = 23;
            colmemo1.Name = "colmemo1";
            colmemo1.Width = 86;
            // 
            // toolTipController1
            // 
            toolTipController1.AutoPopDelay = 10000;
            toolTipController1.GetActiveObjectInfo += toolTipController1_GetActiveObjectInfo;
            // 
            // sidePanel1
            // 
            sidePanel1.Controls.Add(gridControl1);
            sidePanel1.Dock = System.Windows.Forms.DockStyle.Top;
            sidePanel1.Location = new System.Drawing.Point(0, 0);
            sidePanel1.Name = "sidePanel1";
            sidePanel1.Size = new System.Drawing.Size(270, 262);
            sidePanel1.TabIndex = 3;
            sidePanel1.Text = "sidePanel1";
            // 
            // sidePanel2
            // 
            sidePanel2.Controls.Add(grpConThemaJms);
            sidePanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            sidePanel2.Location = new System.Drawing.Point(0, 262);
            sidePanel2.Name = "sidePanel2";
            sidePanel2.Size = new System.Drawing.Size(270, 438);
            sidePanel2.TabIndex = 3;
            sidePanel2.Text = "sidePanel1";
            // 
            // ucThema
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(sidePanel2);
            Controls.Add(sidePanel1);
            DoubleBuffered = true;
            Name = "ucThema";
            Size = new System.Drawing.Size(270, 700);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewThema).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpConThemaJms).EndInit();
            grpConThemaJms.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl2).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewThemaJm).EndInit();
            sidePanel1.ResumeLayout(false);
            sidePanel2.ResumeLayout(false);
            ResumeLayout(false);

        }
        /// <summary>
        /// Theme list grid, bound to viewTmList in the constructor.
        /// </summary>
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewThema;
        private DevExpress.XtraEditors.GroupControl grpConThemaJms;
        /// <summary>
        /// Stock list grid, bound to viewJmList. Its caption box grpConThemaJms shows the selected
        /// theme's name.
        /// </summary>
        private DevExpress.XtraGrid.GridControl gridControl2;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewThemaJm;
        private DevExpress.XtraGrid.Columns.GridColumn colthemaid;
        private DevExpress.XtraGrid.Columns.GridColumn colthemaName;
        private DevExpress.XtraGrid.Columns.GridColumn colrank;
        private DevExpress.XtraGrid.Columns.GridColumn colmemo;
        private DevExpress.XtraGrid.Columns.GridColumn colrank1;
        private DevExpress.XtraGrid.Columns.GridColumn colname;
        private DevExpress.XtraGrid.Columns.GridColumn colshcode;
        private DevExpress.XtraGrid.Columns.GridColumn colrate;
        private DevExpress.XtraGrid.Columns.GridColumn colmemo1;
        /// <summary>
        /// Attached to gridControl2 and supplies the memo tooltips.
        /// </summary>
        private DevExpress.Utils.ToolTipController toolTipController1;
        private DevExpress.XtraEditors.SidePanel sidePanel1;
        private DevExpress.XtraEditors.SidePanel sidePanel2;
        /// <summary>
        /// Created in InitializeComponent and disposed in Dispose after the event handlers are
        /// detached.
        /// </summary>
        private System.ComponentModel.IContainer components;
        #endregion
    }
}
