/*
 * Shows bookmark groups in an upper grid and, below it, the stock codes of the focused group, plus
 * a bottom panel with the selected account's holdings and unfilled orders. Groups and items come
 * from MySocket.ServerBookmarkParents and MySocket.ServerBookmarkChildren. Edits send a request
 * through MySocket.Server and keep those lists in step locally, and RefreshChildView rebuilds the
 * lower grid from them for the focused group's ID. The constructor only binds data.
 * LoadBookmarkData must run afterward to subscribe to the GlobalCurrent events and start the 300
 * ms timer that refreshes rates and the mini panel. Clicking a stock row, or pressing Enter on
 * one, passes its code to GlobalCurrent.종목선정, and currentCode follows the code reported back
 * through CurrentJmcodeChanged.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HEALER
{
    public class ucBookmark : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Last code received through CurrentJmcodeChanged and null before the first event. The row
        /// click and Enter handlers compare against it to skip re-selecting the same code, and
        /// RefreshChildView falls back to it when choosing which row to refocus.
        /// </summary>
        private string currentCode;
        /// <summary>
        /// Binding source of the parent grid. LoadBookmarkData replaces it with a new list, so keep
        /// no cached reference to it elsewhere.
        /// </summary>
        private BindingList<SBookmarkParent> parentList;

        /// <summary>
        /// Read again from MySocket on every access and sent as the owner ID with each save
        /// request.
        /// </summary>
        private int useridint => MySocket.GetUseridInt();

        // 북마크 그룹명 변경 롤백용
        private string _이전그룹명;   // CellValueChanging 시점의 값 — Commit 직전이라 현재 DB 값
        private bool _복원중;           // Restore 중 CellValueChanged 재진입 방지

        private System.Data.DataTable dtHaveMini;   // 보유
        private System.Data.DataTable dtNoneMini;   // 미체결
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.SplitContainerControl splitContainerControl1;
        private DevExpress.XtraGrid.GridControl gridControlParent;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn1;
        private DevExpress.XtraGrid.GridControl gridControlChild;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewChild;
        private DevExpress.XtraGrid.Columns.GridColumn gClmChildCode;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn3;
        private DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit repositoryItemSpinEdit1;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumn4;
        //BookTree
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraEditors.SimpleButton btnAddGroup;
        private DevExpress.XtraEditors.TextEdit txtGroupName;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewParent;
        private DevExpress.XtraEditors.LabelControl labelControl1;

        private DevExpress.XtraEditors.SimpleButton btnDeleteGroup;

        /// <summary>
        /// Stays null until LoadBookmarkData creates it. The null check there ensures only one
        /// timer is created and only one RowCellStyle handler is attached.
        /// </summary>
        private System.Windows.Forms.Timer tiRefresh;
        private DevExpress.XtraEditors.ToggleSwitch toggleSwitchEdit;
        private DevExpress.XtraEditors.SidePanel sidePanelHaveNone;
        private DevExpress.XtraEditors.LabelControl lblAccMini;
        private DevExpress.XtraEditors.SplitContainerControl splitHaveNone;
        private DevExpress.XtraGrid.GridControl gridControlHaveMini;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewHaveMini;
        private DevExpress.XtraGrid.Columns.GridColumn colHvName;
        private DevExpress.XtraGrid.Columns.GridColumn colHvRate;
        private DevExpress.XtraGrid.Columns.GridColumn colHvCnt;
        private DevExpress.XtraGrid.Columns.GridColumn colHvAble;
        private DevExpress.XtraGrid.GridControl gridControlNoneMini;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewNoneMini;
        private DevExpress.XtraGrid.Columns.GridColumn colNnName;
        private DevExpress.XtraGrid.Columns.GridColumn colNnPrice;
        private DevExpress.XtraGrid.Columns.GridColumn colNnCnt;
        private DevExpress.XtraGrid.Columns.GridColumn colNnRemain;

        /// <summary>
        /// Encodes the SVG text as UTF-8, parses it with DevExpress, and renders it into a square
        /// bitmap of the given size. Any exception during parsing or rendering returns null, so
        /// callers must check for null before using the image.
        /// </summary>
        private static System.Drawing.Image RenderSvgToImage(string svgXml, int size)
        {
            try
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(svgXml)))
                    return DevExpress.Utils.Svg.SvgImageExtension.Render(DevExpress.Utils.Svg.SvgImage.FromStream(stream), new System.Drawing.Size(size, size));
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared concurrent map from stock code to JM. RefreshChildView reads names and rates from
        /// it, and Ti_Tick reads rates from it.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, JM> jmDic = GlobalValue.jmDic;
        /// <summary>
        /// Rows of the lower grid. RefreshChildView clears and refills it, and DeleteChildRow
        /// removes single entries from it.
        /// </summary>
        private BindingList<BookmarkChildView> childViewList = new BindingList<BookmarkChildView>();

        /// <summary>
        /// Binds the grids and builds the mini-panel tables. It does not subscribe to global events
        /// or start the timer; that happens only in LoadBookmarkData.
        /// </summary>
        public ucBookmark()
        {
            InitializeComponent();
            parentList = new BindingList<SBookmarkParent>(MySocket.ServerBookmarkParents);
            gridControlParent.DataSource = parentList;
            gridControlChild.DataSource = childViewList;
            // Must run before the first timer tick, because RefreshHaveNoneMini returns early
            // while dtHaveMini is still null.
            InitHaveNoneMini();

            // With no groups, GetSelectedParentId would return -1 anyway, so the child list stays
            // empty.
            if (parentList.Count > 0)
                RefreshChildView();

            // These handlers are attached after the initial load, so focus changes made while
            // binding do not trigger an extra rebuild.
            gridViewParent.FocusedRowChanged += gridViewParent_FocusedRowChanged;
            gridViewParent.CellValueChanging += gridViewParent_CellValueChanging;
            gridViewParent.CellValueChanged += gridViewParent_CellValueChanged;
        }

        /// <summary>
        /// Runs before the edit is committed and stores the name currently in the cell. Restore그룹명
        /// puts this value back if the new name is rejected.
        /// </summary>
        private void gridViewParent_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            if (_복원중) return;
            if (e.Column == null || e.Column.FieldName != "groupName") return;
            _이전그룹명 = (gridViewParent.GetRowCellValue(e.RowHandle, e.Column) ?? "").ToString();
        }

        /// <summary>
        /// Sets _복원중 before writing the old name back. The SetRowCellValue call raises the change
        /// events again, and both handlers ignore them while the flag is set. The finally block
        /// clears the flag even if a write throws.
        /// </summary>
        private void Restore그룹명(int rowHandle, SBookmarkParent row)
        {
            _복원중 = true;
            try
            {
                row.groupName = _이전그룹명;
                gridViewParent.SetRowCellValue(rowHandle, "groupName", _이전그룹명);
                gridViewParent.RefreshRow(rowHandle);
            }
            finally { _복원중 = false; }
        }

        /// <summary>
        /// Rejects an empty name, or a name that equals another group's trimmed name under
        /// case-sensitive ordinal comparison, by restoring the old value. Otherwise it sends
        /// UPDATE_BOOKMARK_PARENT and restores the old value if the reply is missing or its result
        /// is not "OK".
        /// </summary>
        private void gridViewParent_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (_복원중) return;
            if (e.Column == null || e.Column.FieldName != "groupName") return;

            var row = gridViewParent.GetRow(e.RowHandle) as SBookmarkParent;
            // Rows without a positive server ID are not sent and are left as edited.
            if (row == null || row.ID <= 0) return;

            // Leading and trailing spaces are trimmed, so "  A " is checked and saved as "A".
            string newName = (e.Value ?? "").ToString().Trim();
            if (string.IsNullOrEmpty(newName)) { Restore그룹명(e.RowHandle, row); return; }

            // Uses e.RowHandle as the index into parentList to skip the edited row itself. This
            // matches only while row order follows the list, and the group column has sorting and
            // filtering turned off in the designer.
            for (int i = 0; i < parentList.Count; i++)
            {
                if (i == e.RowHandle) continue;
                SBookmarkParent other = parentList[i];
                if (other == null) continue;
                if (string.Equals(other.groupName?.Trim(), newName, StringComparison.Ordinal))
                {
                    XtraMessageBox.Show("'" + newName + "' 이름은 이미 존재합니다.", "북마크 그룹 변경",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Restore그룹명(e.RowHandle, row);
                    return;
                }
            }

            // Sends the group's existing soonsu unchanged, so only the name is updated on the
            // server.
            HealerResponse resp = MySocket.Server.SendRequest("UPDATE_BOOKMARK_PARENT",
                new Dictionary<string, object>
                {
                    { "ID",      row.ID },
                    { "groupName", newName },
                    { "soonsu",   row.soonsu }
                });
            if (resp == null || resp.result != "OK")
            {
                XtraMessageBox.Show("그룹명 변경에 실패했습니다. 이전 이름으로 되돌립니다.", "북마크 그룹 변경",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Restore그룹명(e.RowHandle, row);
            }
        }

            /// <summary>
            /// Rebinds the groups from MySocket, rebuilds the child list, and subscribes to the
            /// GlobalCurrent events. Each handler is removed before it is added, so calling this
            /// method again leaves exactly one subscription per event. The timer and the child
            /// color handler are created on the first call only.
            /// </summary>
            public void LoadBookmarkData()
            {
                parentList = new BindingList<SBookmarkParent>(MySocket.ServerBookmarkParents);
                gridControlParent.DataSource = parentList;

                if (parentList.Count > 0)
                    RefreshChildView();

                gridViewParent.RefreshData();
                GlobalCurrent.eventBookmark -= AddBookmarkJm;
                GlobalCurrent.eventBookmark += AddBookmarkJm;
                GlobalCurrent.eventBookmarkRemove -= RemoveBookmarkJm;
                GlobalCurrent.eventBookmarkRemove += RemoveBookmarkJm;
                GlobalCurrent.CurrentJmcodeChanged -= ClassCurrent_CurrentJmcodeChanged;
                GlobalCurrent.CurrentJmcodeChanged += ClassCurrent_CurrentJmcodeChanged;
                if (tiRefresh == null)
                {
                    tiRefresh = new Timer();
                    tiRefresh.Interval = 300;
                    tiRefresh.Tick += Ti_Tick;
                    tiRefresh.Start();
                    gridViewChild.RowCellStyle += GridViewChild_RowCellStyle;
                }
            }

            /// <summary>
            /// Saves the code of the focused child row before clearing the list. If there is none,
            /// it uses currentCode instead. It then refills the list with the children whose
            /// bookmarkPid equals the focused group's ID. A code missing from jmDic gets an empty
            /// name and a rate of 0. If the saved code is still in the group, its row is focused
            /// again.
            /// </summary>
            private void RefreshChildView()
            {
                // 포커스 행 식별자 보존 — Clear/재빌드 후 동일 shcode를 다시 포커스하기 위함
                string focusedShcode = null;
                if (gridViewChild != null && gridViewChild.FocusedRowHandle >= 0
                    && gridViewChild.GetFocusedRow() is BookmarkChildView fcv)
                {
                    focusedShcode = fcv.shcode;
                }
                if (string.IsNullOrEmpty(focusedShcode))
                    focusedShcode = currentCode;  // 현재 선택 종목으로 폴백

                // The clear happens before the group check, so when no group is focused the lower
                // grid is left empty.
                childViewList.Clear();

                int selectedPid = GetSelectedParentId();
                if (selectedPid < 0) return;

                var filtered = MySocket.ServerBookmarkChildren.Where(c => c.bookmarkPid == selectedPid).ToList();

                int restoreFocusIdx = -1;
                for (int i = 0; i < filtered.Count; i++)
                {
                    var child = filtered[i];
                    string 종목명 = "";
                    double rate = 0;
                    if (jmDic.TryGetValue(child.shcode, out JM jm))
                    {
                        종목명 = jm.종목명;
                        rate = jm.등락률;
                    }
                    BookmarkChildView cv = new BookmarkChildView(child, 종목명);
                    cv.rate = rate;
                    childViewList.Add(cv);

                    // 재로드 전 포커스였던 종목을 새 리스트에서 찾아 인덱스 기억 (포커스 복원용)
                    if (!string.IsNullOrEmpty(focusedShcode) && child.shcode == focusedShcode)
                        restoreFocusIdx = i;
                }
                // 최근 포커스 shcode가 새 리스트에 있으면 행을 복원
                if (restoreFocusIdx >= 0 && gridViewChild != null)
                {
                    try
                    {
                        // Converts the list index into a row handle, because the name column
                        // allows sorting and the visible position can differ from the list index.
                        int r = gridViewChild.GetRowHandle(restoreFocusIdx);
                        if (r != DevExpress.XtraGrid.GridControl.InvalidRowHandle)
                        {
                            gridViewChild.FocusedRowHandle = r;
                            // 포커스된 행 강조 유지
                            gridViewChild.OptionsSelection.EnableAppearanceFocusedRow = true;
                        }
                    }
                    catch { /* 일시적 마운트 미비 시 생략 */ }
                }
            } // END RefreshChildView()

        /// <summary>
        /// Returns -1 when no row is focused, when the handle is negative (as it is for group
        /// rows), when the handle is past the end of parentList, or when the focused row is not an
        /// SBookmarkParent.
        /// </summary>
        private int GetSelectedParentId()
        {
            int handle = gridViewParent.FocusedRowHandle;
            if (handle < 0 || handle >= parentList.Count) return -1;
            return (gridViewParent.GetFocusedRow() as SBookmarkParent)?.ID ?? -1;
        }

            private void GridViewChild_RowCellStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
        {
            if (e.Column.FieldName == "rate")
            {
                // Colors the rate column: above 0.5 is red, below -0.5 is light blue, and anything
                // between, including exactly 0.5, is white.
                double rateVal = Convert.ToDouble(e.CellValue);
                if (rateVal > 0.5) e.Appearance.ForeColor = System.Drawing.Color.Red;
                else if (rateVal < -0.5) e.Appearance.ForeColor = System.Drawing.Color.LightBlue;
                else e.Appearance.ForeColor = System.Drawing.Color.White;
            }
        }

        /// <summary>
        /// Every 300 ms, copies the latest rate from jmDic into each child row whose code is found
        /// there, then resyncs the holdings and orders tables.
        /// </summary>
        private void Ti_Tick(object sender, EventArgs e)
        {
            for (int i = 0; i < childViewList.Count; i++)
            {
                string shcode = childViewList[i].shcode;
                if (!string.IsNullOrEmpty(shcode) && jmDic.TryGetValue(shcode, out JM jm))
                    childViewList[i].rate = jm.등락률;
            }
            RefreshHaveNoneMini();
        }

        // ── 하단 미니 패널: 보유/미체결 ──
        private readonly HashSet<string> _miniHaveKeys = new HashSet<string>();   // 행키(종목코드|SliceKey) 셋
        /// <summary>
        /// Both sets are cleared and refilled on each refresh. They only mark which keys are still
        /// present, so stale table rows can be removed afterward.
        /// </summary>
        private readonly HashSet<string> _miniNoneKeys = new HashSet<string>();   // 주문번호 셋

        /// <summary>
        /// Sets a primary key on each table so that RefreshHaveNoneMini can find existing rows by
        /// key with Rows.Find and update them in place instead of rebuilding the table.
        /// </summary>
        private void InitHaveNoneMini()
        {
            dtHaveMini = new DataTable();
            dtHaveMini.Columns.Add("행키", typeof(string));
            dtHaveMini.Columns.Add("종목코드", typeof(string));
            dtHaveMini.Columns.Add("종목명", typeof(string));
            dtHaveMini.Columns.Add("수익률", typeof(double));
            dtHaveMini.Columns.Add("보유수량", typeof(long));
            dtHaveMini.Columns.Add("매도가능수량", typeof(long));
            dtHaveMini.PrimaryKey = new DataColumn[] { dtHaveMini.Columns["행키"] };
            gridControlHaveMini.DataSource = dtHaveMini;

            dtNoneMini = new DataTable();
            dtNoneMini.Columns.Add("주문번호", typeof(string));
            dtNoneMini.Columns.Add("종목코드", typeof(string));
            dtNoneMini.Columns.Add("종목명", typeof(string));
            dtNoneMini.Columns.Add("주문가격", typeof(long));
            dtNoneMini.Columns.Add("주문수량", typeof(long));
            dtNoneMini.Columns.Add("미체결수량", typeof(long));
            dtNoneMini.PrimaryKey = new DataColumn[] { dtNoneMini.Columns["주문번호"] };
            gridControlNoneMini.DataSource = dtNoneMini;
        }

        // Boyoo 배열에서 읽어 증분 동기화
        private void RefreshHaveNoneMini()
        {
            if (dtHaveMini == null) return;

            // 계좌 표시
            string acc = string.IsNullOrEmpty(Boyoo.현재계좌번호) ? "계좌 미선택" : "계좌 " + Boyoo.현재계좌번호 + (Boyoo.현재계좌명.Length > 0 ? " " + Boyoo.현재계좌명 : "");
            // The label is written only when its text changes. The account name is appended only
            // when it is non-empty.
            if (lblAccMini.Text != acc) lblAccMini.Text = acc;

            _miniHaveKeys.Clear();
            // Only the first CntHave entries of ArrayHave are read, and null entries or entries
            // without a JM are skipped.
            int cntHave = Boyoo.CntHave;
            for (int i = 0; i < cntHave; i++)
            {
                HAVE h = Boyoo.ArrayHave[i];
                if (h == null || h.jm == null) continue;
                // The key joins the code and SliceKey, so the same stock held under two different
                // SliceKeys shows as two rows.
                string key = h.jm.종목코드 + "|" + h.SliceKey;
                _miniHaveKeys.Add(key);
                // Uses 현재가U when it is positive and 현재가 otherwise.
                double curr = h.jm.현재가U > 0 ? h.jm.현재가U : h.jm.현재가;
                // The percent gain over the average buy price, minus GlobalSetting.수수료율. For
                // example, average 10000, current 10500 and 수수료율 0.3 give 500*100/10000 - 0.3 =
                // 4.7. A non-positive average yields 0.
                double rt = (h.평균매수단가 > 0) ? ((curr - h.평균매수단가) * 100.0 / h.평균매수단가) - GlobalSetting.수수료율 : 0.0;
                // Updates the existing row for this key, or adds a new one if none exists.
                DataRow row = dtHaveMini.Rows.Find(key);
                if (row == null) { row = dtHaveMini.NewRow(); row["행키"] = key; dtHaveMini.Rows.Add(row); }
                row["종목코드"] = h.jm.종목코드;
                row["종목명"] = h.종목명;
                row["수익률"] = rt;
                row["보유수량"] = h.보유수량;
                row["매도가능수량"] = h.매도가능수량;
            }
            // Walks backward so that RemoveAt does not shift rows that have not been checked yet.
            // Any row whose key was not seen on this pass is dropped.
            for (int i = dtHaveMini.Rows.Count - 1; i >= 0; i--)
                if (!_miniHaveKeys.Contains(dtHaveMini.Rows[i]["행키"].ToString()))
                    dtHaveMini.Rows.RemoveAt(i);
            gridViewHaveMini.RefreshData();

            _miniNoneKeys.Clear();
            int cntNone = Boyoo.CntNone;
            for (int i = 0; i < cntNone; i++)
            {
                NONE n = Boyoo.ArrayNone[i];
                // Orders with a 수정가능수량 of zero or less are skipped, so the removal loop below also
                // drops their rows.
                if (n == null || n.수정가능수량 <= 0) continue; // 미체결만
                // Keyed by order number. If two entries share a number, the later one overwrites
                // the same row.
                string key = n.주문번호;
                _miniNoneKeys.Add(key);
                DataRow row = dtNoneMini.Rows.Find(key);
                if (row == null) { row = dtNoneMini.NewRow(); row["주문번호"] = key; dtNoneMini.Rows.Add(row); }
                row["종목코드"] = n.종목코드;
                row["종목명"] = n.종목명;
                row["주문가격"] = n.주문가격;
                row["주문수량"] = n.주문수량;
                row["미체결수량"] = n.미체결수량;
            }
            for (int i = dtNoneMini.Rows.Count - 1; i >= 0; i--)
                if (!_miniNoneKeys.Contains(dtNoneMini.Rows[i]["주문번호"].ToString()))
                    dtNoneMini.Rows.RemoveAt(i);
            gridViewNoneMini.RefreshData();
        }

        /// <summary>
        /// Passes the clicked holding's code to GlobalCurrent.종목선정. Negative handles, such as
        /// header or group rows, are ignored.
        /// </summary>
        private void GridViewHaveMini_RowCellClick(object sender, DevExpress.XtraGrid.Views.Grid.RowCellClickEventArgs e)
        {
            if (e.RowHandle < 0) return;
            string code = gridViewHaveMini.GetDataRow(e.RowHandle)?["종목코드"]?.ToString();
            if (!string.IsNullOrEmpty(code)) GlobalCurrent.종목선정(code);
        }

        /// <summary>
        /// Same as the holdings click, but for the unfilled-orders grid.
        /// </summary>
        private void GridViewNoneMini_RowCellClick(object sender, DevExpress.XtraGrid.Views.Grid.RowCellClickEventArgs e)
        {
            if (e.RowHandle < 0) return;
            string code = gridViewNoneMini.GetDataRow(e.RowHandle)?["종목코드"]?.ToString();
            if (!string.IsNullOrEmpty(code)) GlobalCurrent.종목선정(code);
        }

        /// <summary>
        /// Uses the same thresholds as the child grid, above 0.5 red and below -0.5 light blue. A
        /// value that is not a double, such as DBNull, is treated as 0 and shown white.
        /// </summary>
        private void GridViewHaveMini_RowCellStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
        {
            if (e.Column.FieldName != "수익률") return;
            double rt = (e.CellValue is double d) ? d : 0.0;
            if (rt > 0.5) e.Appearance.ForeColor = System.Drawing.Color.Red;
            else if (rt < -0.5) e.Appearance.ForeColor = System.Drawing.Color.LightBlue;
            else e.Appearance.ForeColor = System.Drawing.Color.White;
        }

        /// <summary>
        /// Each focus change on the group grid rebuilds the child list for the newly focused group.
        /// </summary>
        private void gridViewParent_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            RefreshChildView();
        }

        private void txtGroupName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) AddBookMarkGroup();
        }

        private void btnAddGroup_Click(object sender, EventArgs e) => AddBookMarkGroup();

        /// <summary>
        /// Returns true only when a new group was created on the server and added to the grid. An
        /// empty name refocuses the text box. If a group with the same trimmed name already exists,
        /// that group is focused and false is returned. A missing reply or an ID that is not
        /// positive is logged and also returns false.
        /// </summary>
        public bool AddBookMarkGroup()
        {
            String gName = txtGroupName.Text.Trim();

            if (!String.IsNullOrEmpty(gName))
            {
                // Clearing the focus fires FocusedRowChanged, which empties the child grid. The
                // loop below refocuses an existing group with the same name if it finds one.
                gridViewParent.FocusedRowHandle = -1;
                bool exists = false;

                for (int i = 0; i < gridViewParent.DataRowCount; i++)
                {
                    object cellVal = gridViewParent.GetRowCellValue(i, "groupName");
                    if (cellVal != null && gName.Equals(cellVal.ToString().Trim()))
                    {
                        exists = true;
                        gridViewParent.FocusedRowHandle = i;
                        break;
                    }
                }

                if (!exists)
                {
                    // A soonsu of -1 is sent for a new group.
                    HealerResponse resp = MySocket.Server.SendRequest(
                        "SAVE_BOOKMARK_PARENT",
                        new Dictionary<string, object>
                        {
                            { "useridint",  useridint },
                            { "groupName",  gName },
                            { "soonsu",     -1 }
                        });

                    if (resp == null || resp.data == null)
                    {
                        MyLog.WriteNetLog("[북마크부모추가] 실패: 응답 data 없음");
                        return false;
                    }

                    // Serializes resp.data back to JSON and deserializes it into a typed
                    // SBookmarkParent, whatever shape the reply object has.
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    string json = serializer.Serialize(resp.data);
                    SBookmarkParent info = serializer.Deserialize<SBookmarkParent>(json);

                    if (info == null || info.ID <= 0)
                    {
                        MyLog.WriteNetLog($"[북마크부모추가] 실패: info={(info == null ? "null" : $"ID={info.ID}")}");
                        return false;
                    }

                    // Focuses the new last row and clears the text box, ready for the next name.
                    parentList.Add(info);
                    gridViewParent.FocusedRowHandle = gridViewParent.GetRowHandle(parentList.Count - 1);
                    txtGroupName.Text = "";
                    txtGroupName.Focus();
                    return true;
                }
            }
            else
                txtGroupName.Focus();

            return false;
        }

        private void btnDeleteGroup_Click(object sender, EventArgs e)
        {
            DeleteFocusedParentGroup();
        }

        /// <summary>
        /// Asks for confirmation, mentioning how many stocks belong to the group. On Yes, it sends
        /// DELETE_BOOKMARK_PARENT, removes the group's children and the group from the local lists,
        /// and rebuilds the child grid.
        /// </summary>
        private void DeleteFocusedParentGroup()
        {
            if (gridViewParent.FocusedRowHandle < 0) return;
            SBookmarkParent parent = gridViewParent.GetFocusedRow() as SBookmarkParent;
            if (parent == null) return;

            // This count is used only for the confirmation message.
            int childCount = MySocket.ServerBookmarkChildren.FindAll(c => c.bookmarkPid == parent.ID).Count;
            string msg = "'" + parent.groupName + "' 그룹을 삭제하시겠습니까?";
            if (childCount > 0)
                msg += $"\n\n포함된 종목 {childCount}개도 함께 삭제됩니다.";

            if (XtraMessageBox.Show(msg, "북마크 그룹 삭제",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            MySocket.Server.SendRequest("DELETE_BOOKMARK_PARENT",
                new Dictionary<string, object> { { "ID", parent.ID } });
            MySocket.ServerBookmarkChildren.RemoveAll(c => c.bookmarkPid == parent.ID);
            parentList.Remove(parent);
            RefreshChildView();
        }

        /// <summary>
        /// Handler for GlobalCurrent.eventBookmark. It returns early when there are no groups, when
        /// the code or name is empty, when the group ID is not positive, or when the code is
        /// already in that group. Otherwise it saves the item and adds the server's reply to
        /// ServerBookmarkChildren.
        /// </summary>
        public void AddBookmarkJm(int bookmarkGroupid, string _shcode, string _shname)
        {
            if (parentList.Count <= 0) return;
            if (string.IsNullOrEmpty(_shcode) || string.IsNullOrEmpty(_shname)) return;
            if (bookmarkGroupid <= 0) return;

            bool exists = MySocket.ServerBookmarkChildren.Any(c => c.bookmarkPid == bookmarkGroupid && c.shcode == _shcode);
            if (exists) return;

            HealerResponse resp = MySocket.Server.SendRequest("SAVE_BOOKMARK_CHILD",
                new Dictionary<string, object>
                {
                    { "useridint",  useridint },
                    { "bookmarkPid",  bookmarkGroupid },
                    { "shcode",      _shcode },
                    { "soonsu",   -1 }
                });

            if (resp == null || resp.data == null)
            {
                // Logs the server's msg when there is one, and otherwise a generic no-data text.
                MyLog.WriteNetLog($"[북마크자식추가] 실패: {(resp != null && !string.IsNullOrEmpty(resp.msg) ? resp.msg : "응답 data 없음")}");
                return;
            }

            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string json = serializer.Serialize(resp.data);
            SBookmarkChild info = serializer.Deserialize<SBookmarkChild>(json);
            if (info == null || info.ID <= 0)
            {
                MyLog.WriteNetLog($"[북마크자식추가] 실패: info={(info == null ? "null" : $"ID={info.ID}")}");
                return;
            }

            MySocket.ServerBookmarkChildren.Add(info);
            RefreshChildView();
        }

        public void RemoveBookmarkJm(int bookmarkGroupid, string _shcode)
        {
            if (string.IsNullOrEmpty(_shcode)) return;

            // ToList takes a snapshot, so the delete requests run over a fixed set before
            // RemoveAll changes the shared list.
            var matches = MySocket.ServerBookmarkChildren.Where(c => c.bookmarkPid == bookmarkGroupid && c.shcode == _shcode).ToList();
            if (matches.Count == 0) return;

            // Sends one DELETE_BOOKMARK_CHILD per matching item, so duplicates of the same code in
            // a group are each removed on the server.
            foreach (SBookmarkChild child in matches)
                MySocket.Server.SendRequest("DELETE_BOOKMARK_CHILD", new Dictionary<string, object> { { "id", child.ID } });
            MySocket.ServerBookmarkChildren.RemoveAll(c => c.bookmarkPid == bookmarkGroupid && c.shcode == _shcode);
            RefreshChildView();
        }

        // ──────────────────────────────────
        // 우클릭 컨텍스트 메뉴 - Parent 그룹
        // ──────────────────────────────────
        private void gridViewParent_MouseDown(object sender, MouseEventArgs e)
        {
            // Tests the flag bit, so the menu opens whenever the right button is part of the
            // press.
            if ((e.Button & MouseButtons.Right) == 0) return;
            var view = sender as DevExpress.XtraGrid.Views.Grid.GridView;
            var hitInfo = view.CalcHitInfo(new Point(e.X, e.Y));
            if (!hitInfo.InRow || view.IsGroupRow(hitInfo.RowHandle)) return;
            // Focuses the row under the cursor first, because the menu handlers act on the focused
            // row.
            view.FocusedRowHandle = hitInfo.RowHandle;
            var menu = new DevExpress.XtraGrid.Menu.ViewMenu(view);
            var item = new DevExpress.Utils.Menu.DXMenuItem("삭제", DeleteParentRow) { Tag = view };
            menu.Items.Add(item);
            menu.Show(hitInfo.HitPoint);
        }

        // ──────────────────────────────────
        // 우클릭 컨텍스트 메뉴 - Child 종목
        // ──────────────────────────────────
        private void gridViewChild_MouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Right) == 0) return;
            var view = sender as DevExpress.XtraGrid.Views.Grid.GridView;
            var hitInfo = view.CalcHitInfo(new Point(e.X, e.Y));
            if (!hitInfo.InRow || view.IsGroupRow(hitInfo.RowHandle)) return;
            view.FocusedRowHandle = hitInfo.RowHandle;
            // Read after refocusing, so it is the code of the row that was right-clicked.
            string focusedShcode = (view.GetFocusedRow() as BookmarkChildView)?.shcode;
            var menu = new DevExpress.XtraGrid.Menu.ViewMenu(view);
            var item = new DevExpress.Utils.Menu.DXMenuItem("제거", DeleteChildRow) { Tag = view };
            // The icon is set only when the SVG rendered; otherwise the item has no image.
            if (_imgMenuDelete != null) item.Image = _imgMenuDelete;
            menu.Items.Add(item);
            // Parent 목록 기반으로 메뉴 생성
            foreach (var pItem in parentList)
            {
                // 아직 북마크에 없는 그룹만 표시
                if (!string.IsNullOrEmpty(focusedShcode) &&
                    MySocket.ServerBookmarkChildren.Any(c => c.bookmarkPid == pItem.ID && c.shcode == focusedShcode))
                    continue;
                // Each listed group gets its own item, and the Tag carries the group ID, which
                // 관심에등록 parses back out.
                var regItem = new DevExpress.Utils.Menu.DXMenuItem("관심 " + pItem.groupName, 관심에등록);
                regItem.Tag = pItem.ID;
                if (_imgMenuAdd != null) regItem.Image = _imgMenuAdd;
                menu.Items.Add(regItem);
            }
            menu.Show(hitInfo.HitPoint);
        }

        /// <summary>
        /// Moves the focused stock to the chosen group. It first removes the code from every group,
        /// then hands the add to GlobalCurrent.북마크추가.
        /// </summary>
        private void 관심에등록(object sender, EventArgs e)
        {
            var menuItem = sender as DevExpress.Utils.Menu.DXMenuItem;
            if (menuItem == null) return;
            if (gridViewChild.FocusedRowHandle >= 0 && gridViewChild.GetFocusedRow() is BookmarkChildView cv)
            {
                // Tag holds the group ID set when the menu was built. A Tag that does not parse as
                // an integer is ignored.
                if (int.TryParse(menuItem.Tag.ToString(), out int bpid))
                {
                    // The code and name are read before the delete, because 관심전체에서종목삭제 rebuilds
                    // childViewList. The name falls back to the code because AddBookmarkJm returns
                    // early on an empty name.
                    string shcode = cv.shcode;
                    string shname = string.IsNullOrEmpty(cv.shname) ? cv.shcode : cv.shname;
                    관심전체에서종목삭제(cv.shcode);
                    GlobalCurrent.북마크추가(bpid, shcode, shname);
                }
            }
        }

        private void 관심전체에서종목삭제(string _shcode)
        {
            // Snapshot for the same reason as in RemoveBookmarkJm: the requests iterate over a
            // fixed copy while RemoveAll edits the shared list.
            List<SBookmarkChild> toDelete = MySocket.ServerBookmarkChildren.Where(c => c.shcode == _shcode).ToList();
            foreach (SBookmarkChild child in toDelete)
                MySocket.Server.SendRequest("DELETE_BOOKMARK_CHILD", new Dictionary<string, object> { { "id", child.ID } });
            MySocket.ServerBookmarkChildren.RemoveAll(c => c.shcode == _shcode);
            RefreshChildView();
        }

        private void DeleteParentRow(object sender, EventArgs e)
        {
            DeleteFocusedParentGroup();
        }

        /// <summary>
        /// Deletes the focused child by its server ID, then removes only that row from
        /// childViewList instead of rebuilding the whole list.
        /// </summary>
        private void DeleteChildRow(object sender, EventArgs e)
        {
            if (!(sender is DevExpress.Utils.Menu.DXMenuItem)) return;
            if (gridViewChild.FocusedRowHandle >= 0 && gridViewChild.GetFocusedRow() is BookmarkChildView cv)
            {
                int childId = cv.ChildData.ID;
                MySocket.Server.SendRequest("DELETE_BOOKMARK_CHILD",
                    new Dictionary<string, object> { { "id", childId } });
                // Removes by ID rather than by code, so the same code in other groups is kept.
                MySocket.ServerBookmarkChildren.RemoveAll(c => c.ID == childId);
                childViewList.Remove(cv);
            }
        }

        /// <summary>
        /// Serializes all groups and all children into two JSON strings and sends both in one
        /// SAVE_BOOKMARK request.
        /// </summary>
        private void SaveBookmarkToServer()
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string pJson = serializer.Serialize(new List<SBookmarkParent>(parentList));
            string cJson = serializer.Serialize(MySocket.ServerBookmarkChildren);
            MySocket.Server.SendRequest("SAVE_BOOKMARK",
                new Dictionary<string, object>
                {
                    { "parents",  pJson },
                    { "children", cJson }
                });
        } //END SaveBookmarkToServer()

        #region BookTree 그룹
        /// <summary>
        /// The group grid starts read-only in the designer. Names can be edited only while this
        /// switch is on.
        /// </summary>
        private void toggleSwitchEdit_Properties_Toggled(object sender, EventArgs e)
        {
            gridViewParent.OptionsBehavior.Editable = toggleSwitchEdit.IsOn;
        }
        #endregion
        /// <summary>
        /// Reads the shcode text of the clicked row and selects it globally only if it differs from
        /// currentCode.
        /// </summary>
        private void gridViewChild_RowCellClick(object sender, DevExpress.XtraGrid.Views.Grid.RowCellClickEventArgs e)
        {
            if (e.RowHandle > -1)
            {
                string _shcode = gridViewChild.GetRowCellDisplayText(e.RowHandle, "shcode");

                if (!String.IsNullOrEmpty(_shcode) && currentCode != _shcode)
                    GlobalCurrent.종목선정(_shcode);
            }
        } //END gridViewChild_RowCellClick

        /// <summary>
        /// Keyboard counterpart of the row click: Enter on a focused row selects its code if the
        /// code differs from currentCode.
        /// </summary>
        private void gridViewChild_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && gridViewChild.FocusedRowHandle > -1)
            {
                string _shcode = gridViewChild.GetRowCellDisplayText(gridViewChild.FocusedRowHandle, "shcode");

                if (!String.IsNullOrEmpty(_shcode) && currentCode != _shcode)
                    GlobalCurrent.종목선정(_shcode);
            }
        } //END gridViewChild_KeyDown

        private void gridViewChild_FocusedRowObjectChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowObjectChangedEventArgs e)
        {
        }

        /// <summary>
        /// Only records the new code. RefreshChildView and the click and Enter handlers read it
        /// later.
        /// </summary>
        private void ClassCurrent_CurrentJmcodeChanged(JM _jm)
        {
            if (_jm.종목코드 == currentCode) return;

            currentCode = _jm.종목코드;
        } //END ClassCurrent_CurrentJmcodeChanged

        /// <summary>
        /// Removes the GlobalCurrent subscriptions so that a disposed control no longer receives
        /// bookmark or code events, and stops and releases the timer if LoadBookmarkData ever
        /// created it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {

            if (disposing)
            {
                GlobalCurrent.eventBookmark -= AddBookmarkJm;
                GlobalCurrent.eventBookmarkRemove -= RemoveBookmarkJm;
                GlobalCurrent.CurrentJmcodeChanged -= ClassCurrent_CurrentJmcodeChanged;
                tiRefresh?.Stop();
                tiRefresh?.Dispose();
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the layout. A vertical split holds the group grid under a toolbar of label, name
        /// box, add and delete buttons and edit switch; below it sit the child grid and a
        /// bottom-docked panel. That panel holds another vertical split, with the account label and
        /// holdings grid in one half and the unfilled-orders grid in the other.
        /// </summary>
        private void InitializeComponent()
        {
            DevExpress.XtraEditors.Controls.EditorButtonImageOptions editorButtonImageOptions1 = new DevExpress.XtraEditors.Controls.EditorButtonImageOptions();
            DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject1 = new DevExpress.Utils.SerializableAppearanceObject();
            DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject2 = new DevExpress.Utils.SerializableAppearanceObject();
            DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject3 = new DevExpress.Utils.SerializableAppearanceObject();
            DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject4 = new DevExpress.Utils.SerializableAppearanceObject();
            this.splitContainerControl1 = new DevExpress.XtraEditors.SplitContainerControl();
            this.gridControlParent = new DevExpress.XtraGrid.GridControl();
            this.gridViewParent = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gridColumn1 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
            this.toggleSwitchEdit = new DevExpress.XtraEditors.ToggleSwitch();
            this.txtGroupName = new DevExpress.XtraEditors.TextEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.btnDeleteGroup = new DevExpress.XtraEditors.SimpleButton();
            this.btnAddGroup = new DevExpress.XtraEditors.SimpleButton();
            this.gridControlChild = new DevExpress.XtraGrid.GridControl();
            this.gridViewChild = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gClmChildCode = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gridColumn3 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryItemSpinEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemSpinEdit();
            this.gridColumn4 = new DevExpress.XtraGrid.Columns.GridColumn();
            this.sidePanelHaveNone = new DevExpress.XtraEditors.SidePanel();
            this.lblAccMini = new DevExpress.XtraEditors.LabelControl();
            this.splitHaveNone = new DevExpress.XtraEditors.SplitContainerControl();
            this.gridControlHaveMini = new DevExpress.XtraGrid.GridControl();
            this.gridViewHaveMini = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colHvName = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colHvRate = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colHvCnt = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colHvAble = new DevExpress.XtraGrid.Columns.GridColumn();
            this.gridControlNoneMini = new DevExpress.XtraGrid.GridControl();
            this.gridViewNoneMini = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colNnName = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNnPrice = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNnCnt = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNnRemain = new DevExpress.XtraGrid.Columns.GridColumn();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).BeginInit();
            this.splitContainerControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlParent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewParent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
            this.panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.toggleSwitchEdit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtGroupName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlChild)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewChild)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemSpinEdit1)).BeginInit();
            this.sidePanelHaveNone.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitHaveNone)).BeginInit();
            this.splitHaveNone.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlHaveMini)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewHaveMini)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlNoneMini)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewNoneMini)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainerControl1
            // 
            this.splitContainerControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerControl1.Horizontal = false;
            this.splitContainerControl1.Location = new System.Drawing.Point(0, 5);
            this.splitContainerControl1.Name = "splitContainerControl1";
            this.splitContainerControl1.Panel1.Controls.Add(this.gridControlParent);
            this.splitContainerControl1.Panel1.Controls.Add(this.panelControl1);
            this.splitContainerControl1.Panel1.Text = "Panel1";
            this.splitContainerControl1.Panel2.Controls.Add(this.gridControlChild);
            this.splitContainerControl1.Panel2.Controls.Add(this.sidePanelHaveNone);
            this.splitContainerControl1.Panel2.Text = "Panel2";
            this.splitContainerControl1.Size = new System.Drawing.Size(346, 922);
            this.splitContainerControl1.SplitterPosition = 140;
            this.splitContainerControl1.TabIndex = 1;
            // 
            // gridControlParent
            // 
            this.gridControlParent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlParent.Location = new System.Drawing.Point(0, 29);
            this.gridControlParent.MainView = this.gridViewParent;
            this.gridControlParent.Name = "gridControlParent";
            this.gridControlParent.Size = new System.Drawing.Size(346, 159);
            this.gridControlParent.TabIndex = 0;
            this.gridControlParent.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewParent});
            // 
            // gridViewParent
            // 
            this.gridViewParent.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.gridViewParent.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gridColumn1});
            this.gridViewParent.DetailHeight = 379;
            this.gridViewParent.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridViewParent.GridControl = this.gridControlParent;
            this.gridViewParent.Name = "gridViewParent";
            this.gridViewParent.OptionsBehavior.Editable = false;
            this.gridViewParent.OptionsDetail.EnableMasterViewMode = false;
            this.gridViewParent.OptionsFilter.AllowColumnMRUFilterList = false;
            this.gridViewParent.OptionsFilter.AllowFilterEditor = false;
            this.gridViewParent.OptionsFilter.AllowFilterIncrementalSearch = false;
            this.gridViewParent.OptionsFilter.AllowMRUFilterList = false;
            this.gridViewParent.OptionsFilter.ShowAllTableValuesInCheckedFilterPopup = false;
            this.gridViewParent.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridViewParent.OptionsSelection.EnableAppearanceHideSelection = false;
            this.gridViewParent.OptionsView.ShowColumnHeaders = false;
            this.gridViewParent.OptionsView.ShowGroupPanel = false;
            this.gridViewParent.OptionsView.ShowIndicator = false;
            this.gridViewParent.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gridViewParent_MouseDown);
            // 
            // gridColumn1
            // 
            this.gridColumn1.Caption = "gridColumn1";
            this.gridColumn1.FieldName = "groupName";
            this.gridColumn1.MinWidth = 23;
            this.gridColumn1.Name = "gridColumn1";
            this.gridColumn1.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gridColumn1.OptionsFilter.AllowAutoFilter = false;
            this.gridColumn1.OptionsFilter.AllowFilter = false;
            this.gridColumn1.Visible = true;
            this.gridColumn1.VisibleIndex = 0;
            this.gridColumn1.Width = 86;
            // 
            // panelControl1
            // 
            this.panelControl1.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelControl1.Controls.Add(this.toggleSwitchEdit);
            this.panelControl1.Controls.Add(this.txtGroupName);
            this.panelControl1.Controls.Add(this.labelControl1);
            this.panelControl1.Controls.Add(this.btnDeleteGroup);
            this.panelControl1.Controls.Add(this.btnAddGroup);
            this.panelControl1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelControl1.Location = new System.Drawing.Point(0, 0);
            this.panelControl1.Name = "panelControl1";
            this.panelControl1.Size = new System.Drawing.Size(346, 29);
            this.panelControl1.TabIndex = 2;
            // 
            // toggleSwitchEdit
            // 
            this.toggleSwitchEdit.Location = new System.Drawing.Point(219, 5);
            this.toggleSwitchEdit.Name = "toggleSwitchEdit";
            this.toggleSwitchEdit.Properties.OffText = "";
            this.toggleSwitchEdit.Properties.OnText = "";
            this.toggleSwitchEdit.Properties.Toggled += new System.EventHandler(this.toggleSwitchEdit_Properties_Toggled);
            this.toggleSwitchEdit.Size = new System.Drawing.Size(52, 19);
            this.toggleSwitchEdit.TabIndex = 53;
            this.toggleSwitchEdit.ToolTip = "북마크명 변경 모드";
            // 
            // txtGroupName
            // 
            this.txtGroupName.EditValue = "";
            this.txtGroupName.ImeMode = System.Windows.Forms.ImeMode.Hangul;
            this.txtGroupName.Location = new System.Drawing.Point(39, 5);
            this.txtGroupName.Name = "txtGroupName";
            this.txtGroupName.Properties.MaxLength = 20;
            this.txtGroupName.Size = new System.Drawing.Size(122, 20);
            this.txtGroupName.TabIndex = 51;
            this.txtGroupName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtGroupName_KeyDown);
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(5, 8);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(30, 13);
            this.labelControl1.TabIndex = 52;
            this.labelControl1.Text = "그룹:";
            // 
            // btnDeleteGroup
            // 
            this.btnDeleteGroup.ImageOptions.Image = 버튼이미지(false);
            this.btnDeleteGroup.ImageOptions.Location = DevExpress.XtraEditors.ImageLocation.MiddleLeft;
            this.btnDeleteGroup.Location = new System.Drawing.Point(190, 4);
            this.btnDeleteGroup.Name = "btnDeleteGroup";
            this.btnDeleteGroup.PaintStyle = DevExpress.XtraEditors.Controls.PaintStyles.Light;
            this.btnDeleteGroup.ShowFocusRectangle = DevExpress.Utils.DefaultBoolean.False;
            this.btnDeleteGroup.Size = new System.Drawing.Size(19, 22);
            this.btnDeleteGroup.TabIndex = 50;
            this.btnDeleteGroup.ToolTip = "그룹삭제";
            this.btnDeleteGroup.Appearance.Font = new System.Drawing.Font("굴림", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btnDeleteGroup.Appearance.ForeColor = System.Drawing.Color.Black;
            this.btnDeleteGroup.Appearance.Options.UseFont = true;
            this.btnDeleteGroup.Appearance.Options.UseForeColor = true;
            this.btnDeleteGroup.Appearance.Options.UseTextOptions = true;
            this.btnDeleteGroup.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.btnDeleteGroup.Click += new System.EventHandler(this.btnDeleteGroup_Click);
            // 
            // btnAddGroup
            // 
            this.btnAddGroup.ImageOptions.Image = 버튼이미지(true);
            this.btnAddGroup.ImageOptions.Location = DevExpress.XtraEditors.ImageLocation.MiddleLeft;
            this.btnAddGroup.Location = new System.Drawing.Point(165, 3);
            this.btnAddGroup.Name = "btnAddGroup";
            this.btnAddGroup.PaintStyle = DevExpress.XtraEditors.Controls.PaintStyles.Light;
            this.btnAddGroup.ShowFocusRectangle = DevExpress.Utils.DefaultBoolean.False;
            this.btnAddGroup.Size = new System.Drawing.Size(19, 22);
            this.btnAddGroup.TabIndex = 50;
            this.btnAddGroup.ToolTip = "그룹추가";
            this.btnAddGroup.Appearance.Font = new System.Drawing.Font("굴림", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.btnAddGroup.Appearance.ForeColor = System.Drawing.Color.Black;
            this.btnAddGroup.Appearance.Options.UseFont = true;
            this.btnAddGroup.Appearance.Options.UseForeColor = true;
            this.btnAddGroup.Appearance.Options.UseTextOptions = true;
            this.btnAddGroup.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            this.btnAddGroup.Click += new System.EventHandler(this.btnAddGroup_Click);
            // 
            // gridControlChild
            // 
            this.gridControlChild.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlChild.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gridControlChild.Location = new System.Drawing.Point(0, 0);
            this.gridControlChild.MainView = this.gridViewChild;
            this.gridControlChild.Name = "gridControlChild";
            this.gridControlChild.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {this.repositoryItemSpinEdit1});
            this.gridControlChild.Size = new System.Drawing.Size(346, 215);
            this.gridControlChild.TabIndex = 2;
            this.gridControlChild.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewChild});
            // 
            // gridViewChild
            // 
            this.gridViewChild.Appearance.HeaderPanel.Options.UseFont = true;
            this.gridViewChild.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.gridViewChild.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gClmChildCode,
            this.gridColumn3,
            this.gridColumn4});
            this.gridViewChild.DetailHeight = 325;
            this.gridViewChild.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridViewChild.GridControl = this.gridControlChild;
            this.gridViewChild.Name = "gridViewChild";
            this.gridViewChild.OptionsBehavior.AllowAddRows = DevExpress.Utils.DefaultBoolean.False;
            this.gridViewChild.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.False;
            this.gridViewChild.OptionsBehavior.Editable = false;
            this.gridViewChild.OptionsBehavior.ReadOnly = true;
            this.gridViewChild.OptionsFilter.AllowColumnMRUFilterList = false;
            this.gridViewChild.OptionsFilter.AllowFilterEditor = false;
            this.gridViewChild.OptionsFilter.AllowFilterIncrementalSearch = false;
            this.gridViewChild.OptionsFilter.AllowMRUFilterList = false;
            this.gridViewChild.OptionsFilter.ShowAllTableValuesInCheckedFilterPopup = false;
            this.gridViewChild.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridViewChild.OptionsSelection.EnableAppearanceHideSelection = false;
            this.gridViewChild.OptionsView.ShowGroupPanel = false;
            this.gridViewChild.OptionsView.ShowIndicator = false;
            this.gridViewChild.RowCellClick += this.gridViewChild_RowCellClick;
            this.gridViewChild.FocusedRowObjectChanged += this.gridViewChild_FocusedRowObjectChanged;
            this.gridViewChild.KeyDown += new System.Windows.Forms.KeyEventHandler(this.gridViewChild_KeyDown);
            this.gridViewChild.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gridViewChild_MouseDown);
            this.gridViewChild.Appearance.Row.ForeColor = System.Drawing.Color.White;
            this.gridViewChild.Appearance.Row.Options.UseForeColor = true;
            // 
            // gClmChildCode
            // 
            this.gClmChildCode.AppearanceCell.Options.UseTextOptions = true;
            this.gClmChildCode.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.gClmChildCode.AppearanceHeader.Options.UseFont = true;
            this.gClmChildCode.AppearanceHeader.Options.UseTextOptions = true;
            this.gClmChildCode.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.gClmChildCode.AppearanceHeader.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Bottom;
            this.gClmChildCode.Caption = "코드";
            this.gClmChildCode.FieldName = "shcode";
            this.gClmChildCode.MaxWidth = 69;
            this.gClmChildCode.MinWidth = 69;
            this.gClmChildCode.Name = "gClmChildCode";
            this.gClmChildCode.OptionsColumn.AllowSize = false;
            this.gClmChildCode.OptionsColumn.FixedWidth = true;
            this.gClmChildCode.OptionsFilter.AllowFilter = false;
            this.gClmChildCode.Visible = true;
            this.gClmChildCode.VisibleIndex = 0;
            this.gClmChildCode.Width = 69;
            // 
            // gridColumn3
            // 
            this.gridColumn3.AppearanceCell.Options.UseTextOptions = true;
            this.gridColumn3.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.gridColumn3.AppearanceHeader.Options.UseTextOptions = true;
            this.gridColumn3.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.gridColumn3.Caption = "%";
            this.gridColumn3.ColumnEdit = this.repositoryItemSpinEdit1;
            this.gridColumn3.DisplayFormat.FormatString = "#0.00";
            this.gridColumn3.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            this.gridColumn3.FieldName = "rate";
            this.gridColumn3.MaxWidth = 55;
            this.gridColumn3.MinWidth = 55;
            this.gridColumn3.Name = "gridColumn3";
            this.gridColumn3.OptionsColumn.FixedWidth = true;
            this.gridColumn3.OptionsFilter.AllowFilter = false;
            this.gridColumn3.Visible = true;
            this.gridColumn3.VisibleIndex = 1;
            this.gridColumn3.Width = 55;
            // 
            // repositoryItemSpinEdit1
            // 
            this.repositoryItemSpinEdit1.AutoHeight = false;
            this.repositoryItemSpinEdit1.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo, "", -1, true, false, false, editorButtonImageOptions1, new DevExpress.Utils.KeyShortcut(System.Windows.Forms.Keys.None), serializableAppearanceObject1, serializableAppearanceObject2, serializableAppearanceObject3, serializableAppearanceObject4, "", null, null, DevExpress.Utils.ToolTipAnchor.Default)});
            this.repositoryItemSpinEdit1.DisplayFormat.FormatString = "#0.00";
            this.repositoryItemSpinEdit1.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            this.repositoryItemSpinEdit1.Name = "repositoryItemSpinEdit1";
            this.repositoryItemSpinEdit1.Padding = new System.Windows.Forms.Padding(0, 0, 1, 0);
            // 
            // gridColumn4
            // 
            this.gridColumn4.AppearanceHeader.Options.UseTextOptions = true;
            this.gridColumn4.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.gridColumn4.AppearanceHeader.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Bottom;
            this.gridColumn4.Caption = "종목명";
            this.gridColumn4.FieldName = "shname";
            this.gridColumn4.MinWidth = 23;
            this.gridColumn4.Name = "gridColumn4";
            this.gridColumn4.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.True;
            this.gridColumn4.OptionsFilter.AllowFilter = false;
            this.gridColumn4.Visible = true;
            this.gridColumn4.VisibleIndex = 2;
            this.gridColumn4.Width = 173;
            // 
            // sidePanelHaveNone
            // 
            this.sidePanelHaveNone.Controls.Add(this.splitHaveNone);
            this.sidePanelHaveNone.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.sidePanelHaveNone.Location = new System.Drawing.Point(0, 215);
            this.sidePanelHaveNone.MinimumSize = new System.Drawing.Size(0, 60);
            this.sidePanelHaveNone.Name = "sidePanelHaveNone";
            this.sidePanelHaveNone.Size = new System.Drawing.Size(346, 190);
            this.sidePanelHaveNone.TabIndex = 3;
            this.sidePanelHaveNone.Text = "sidePanelHaveNone";
            // 
            // splitHaveNone
            // 
            this.splitHaveNone.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitHaveNone.Horizontal = false;
            this.splitHaveNone.Location = new System.Drawing.Point(0, 1);
            this.splitHaveNone.Name = "splitHaveNone";
            this.splitHaveNone.Panel1.Controls.Add(this.gridControlHaveMini);
            this.splitHaveNone.Panel1.Controls.Add(this.lblAccMini);
            this.splitHaveNone.Panel1.Text = "Panel1";
            this.splitHaveNone.Panel2.Controls.Add(this.gridControlNoneMini);
            this.splitHaveNone.Panel2.Text = "Panel2";
            this.splitHaveNone.Size = new System.Drawing.Size(346, 508);
            this.splitHaveNone.SplitterPosition = 96;
            this.splitHaveNone.TabIndex = 0;
            // 
            // lblAccMini
            // 
            this.lblAccMini.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.lblAccMini.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblAccMini.Location = new System.Drawing.Point(0, 0);
            this.lblAccMini.Name = "lblAccMini";
            this.lblAccMini.Appearance.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAccMini.Appearance.Options.UseFont = true;
            this.lblAccMini.Padding = new System.Windows.Forms.Padding(4, 3, 0, 2);
            this.lblAccMini.Size = new System.Drawing.Size(346, 20);
            this.lblAccMini.TabIndex = 1;
            this.lblAccMini.Text = "계좌 미선택";
            // 
            // gridControlHaveMini
            // 
            this.gridControlHaveMini.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlHaveMini.Location = new System.Drawing.Point(0, 0);
            this.gridControlHaveMini.MainView = this.gridViewHaveMini;
            this.gridControlHaveMini.Name = "gridControlHaveMini";
            this.gridControlHaveMini.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gridControlHaveMini.Size = new System.Drawing.Size(346, 302);
            this.gridControlHaveMini.TabIndex = 0;
            this.gridControlHaveMini.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewHaveMini});
            // 
            // gridViewHaveMini
            // 
            this.gridViewHaveMini.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.gridViewHaveMini.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colHvName,
            this.colHvRate,
            this.colHvCnt,
            this.colHvAble});
            this.gridViewHaveMini.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridViewHaveMini.GridControl = this.gridControlHaveMini;
            this.gridViewHaveMini.Name = "gridViewHaveMini";
            this.gridViewHaveMini.OptionsBehavior.Editable = false;
            this.gridViewHaveMini.OptionsBehavior.ReadOnly = true;
            this.gridViewHaveMini.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridViewHaveMini.OptionsView.ShowGroupPanel = false;
            this.gridViewHaveMini.OptionsView.ShowIndicator = false;
            this.gridViewHaveMini.RowCellClick += this.GridViewHaveMini_RowCellClick;
            this.gridViewHaveMini.RowCellStyle += this.GridViewHaveMini_RowCellStyle;
            this.gridViewHaveMini.Appearance.Row.ForeColor = System.Drawing.Color.White;
            this.gridViewHaveMini.Appearance.Row.Options.UseForeColor = true;
            // 
            // colHvName
            // 
            this.colHvName.Caption = "보유종목";
            this.colHvName.FieldName = "종목명";
            this.colHvName.Name = "colHvName";
            this.colHvName.OptionsFilter.AllowFilter = false;
            this.colHvName.Visible = true;
            this.colHvName.VisibleIndex = 0;
            this.colHvName.Width = 120;
            // 
            // colHvRate
            // 
            this.colHvRate.AppearanceCell.Options.UseTextOptions = true;
            this.colHvRate.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colHvRate.AppearanceHeader.Options.UseTextOptions = true;
            this.colHvRate.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colHvRate.Caption = "%";
            this.colHvRate.DisplayFormat.FormatString = "#0.00";
            this.colHvRate.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Custom;
            this.colHvRate.FieldName = "수익률";
            this.colHvRate.MaxWidth = 50;
            this.colHvRate.MinWidth = 50;
            this.colHvRate.Name = "colHvRate";
            this.colHvRate.OptionsColumn.FixedWidth = true;
            this.colHvRate.OptionsFilter.AllowFilter = false;
            this.colHvRate.Visible = true;
            this.colHvRate.VisibleIndex = 1;
            this.colHvRate.Width = 50;
            // 
            // colHvCnt
            // 
            this.colHvCnt.AppearanceCell.Options.UseTextOptions = true;
            this.colHvCnt.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colHvCnt.AppearanceHeader.Options.UseTextOptions = true;
            this.colHvCnt.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colHvCnt.Caption = "보유";
            this.colHvCnt.DisplayFormat.FormatString = "#,0";
            this.colHvCnt.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colHvCnt.FieldName = "보유수량";
            this.colHvCnt.MaxWidth = 52;
            this.colHvCnt.MinWidth = 52;
            this.colHvCnt.Name = "colHvCnt";
            this.colHvCnt.OptionsColumn.FixedWidth = true;
            this.colHvCnt.OptionsFilter.AllowFilter = false;
            this.colHvCnt.Visible = true;
            this.colHvCnt.VisibleIndex = 2;
            this.colHvCnt.Width = 52;
            // 
            // colHvAble
            // 
            this.colHvAble.AppearanceCell.Options.UseTextOptions = true;
            this.colHvAble.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colHvAble.AppearanceHeader.Options.UseTextOptions = true;
            this.colHvAble.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colHvAble.Caption = "매도가능";
            this.colHvAble.DisplayFormat.FormatString = "#,0";
            this.colHvAble.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colHvAble.FieldName = "매도가능수량";
            this.colHvAble.MaxWidth = 62;
            this.colHvAble.MinWidth = 62;
            this.colHvAble.Name = "colHvAble";
            this.colHvAble.OptionsColumn.FixedWidth = true;
            this.colHvAble.OptionsFilter.AllowFilter = false;
            this.colHvAble.Visible = true;
            this.colHvAble.VisibleIndex = 3;
            this.colHvAble.Width = 62;
            // 
            // gridControlNoneMini
            // 
            this.gridControlNoneMini.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlNoneMini.Location = new System.Drawing.Point(0, 0);
            this.gridControlNoneMini.MainView = this.gridViewNoneMini;
            this.gridControlNoneMini.Name = "gridControlNoneMini";
            this.gridControlNoneMini.Font = new System.Drawing.Font("굴림", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.gridControlNoneMini.Size = new System.Drawing.Size(346, 196);
            this.gridControlNoneMini.TabIndex = 0;
            this.gridControlNoneMini.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewNoneMini});
            // 
            // gridViewNoneMini
            // 
            this.gridViewNoneMini.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.gridViewNoneMini.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colNnName,
            this.colNnPrice,
            this.colNnCnt,
            this.colNnRemain});
            this.gridViewNoneMini.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
            this.gridViewNoneMini.GridControl = this.gridControlNoneMini;
            this.gridViewNoneMini.Name = "gridViewNoneMini";
            this.gridViewNoneMini.OptionsBehavior.Editable = false;
            this.gridViewNoneMini.OptionsBehavior.ReadOnly = true;
            this.gridViewNoneMini.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridViewNoneMini.OptionsView.ShowGroupPanel = false;
            this.gridViewNoneMini.OptionsView.ShowIndicator = false;
            this.gridViewNoneMini.RowCellClick += this.GridViewNoneMini_RowCellClick;
            this.gridViewNoneMini.Appearance.Row.ForeColor = System.Drawing.Color.White;
            this.gridViewNoneMini.Appearance.Row.Options.UseForeColor = true;
            // 
            // colNnName
            // 
            this.colNnName.Caption = "미체결종목";
            this.colNnName.FieldName = "종목명";
            this.colNnName.Name = "colNnName";
            this.colNnName.OptionsFilter.AllowFilter = false;
            this.colNnName.Visible = true;
            this.colNnName.VisibleIndex = 0;
            this.colNnName.Width = 120;
            // 
            // colNnPrice
            // 
            this.colNnPrice.AppearanceCell.Options.UseTextOptions = true;
            this.colNnPrice.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colNnPrice.AppearanceHeader.Options.UseTextOptions = true;
            this.colNnPrice.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colNnPrice.Caption = "주문가";
            this.colNnPrice.DisplayFormat.FormatString = "#,0";
            this.colNnPrice.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colNnPrice.FieldName = "주문가격";
            this.colNnPrice.MaxWidth = 62;
            this.colNnPrice.MinWidth = 62;
            this.colNnPrice.Name = "colNnPrice";
            this.colNnPrice.OptionsColumn.FixedWidth = true;
            this.colNnPrice.OptionsFilter.AllowFilter = false;
            this.colNnPrice.Visible = true;
            this.colNnPrice.VisibleIndex = 1;
            this.colNnPrice.Width = 62;
            // 
            // colNnCnt
            // 
            this.colNnCnt.AppearanceCell.Options.UseTextOptions = true;
            this.colNnCnt.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colNnCnt.AppearanceHeader.Options.UseTextOptions = true;
            this.colNnCnt.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colNnCnt.Caption = "수량";
            this.colNnCnt.DisplayFormat.FormatString = "#,0";
            this.colNnCnt.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colNnCnt.FieldName = "주문수량";
            this.colNnCnt.MaxWidth = 46;
            this.colNnCnt.MinWidth = 46;
            this.colNnCnt.Name = "colNnCnt";
            this.colNnCnt.OptionsColumn.FixedWidth = true;
            this.colNnCnt.OptionsFilter.AllowFilter = false;
            this.colNnCnt.Visible = true;
            this.colNnCnt.VisibleIndex = 2;
            this.colNnCnt.Width = 46;
            // 
            // colNnRemain
            // 
            this.colNnRemain.AppearanceCell.Options.UseTextOptions = true;
            this.colNnRemain.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            this.colNnRemain.AppearanceHeader.Options.UseTextOptions = true;
            this.colNnRemain.AppearanceHeader.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            this.colNnRemain.Caption = "미체결";
            this.colNnRemain.DisplayFormat.FormatString = "#,0";
            this.colNnRemain.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colNnRemain.FieldName = "미체결수량";
            this.colNnRemain.MaxWidth = 52;
            this.colNnRemain.MinWidth = 52;
            this.colNnRemain.Name = "colNnRemain";
            this.colNnRemain.OptionsColumn.FixedWidth = true;
            this.colNnRemain.OptionsFilter.AllowFilter = false;
            this.colNnRemain.Visible = true;
            this.colNnRemain.VisibleIndex = 3;
            this.colNnRemain.Width = 52;
            // 
            // ucBookmark
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainerControl1);
            this.DoubleBuffered = true;
            this.Name = "ucBookmark";
            this.Padding = new System.Windows.Forms.Padding(0, 5, 0, 0);
            this.Size = new System.Drawing.Size(346, 927);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).EndInit();
            this.splitContainerControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridControlParent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewParent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
            this.panelControl1.ResumeLayout(false);
            this.panelControl1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.toggleSwitchEdit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtGroupName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlChild)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewChild)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemSpinEdit1)).EndInit();
            this.sidePanelHaveNone.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitHaveNone)).EndInit();
            this.splitHaveNone.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridControlHaveMini)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewHaveMini)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlNoneMini)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewNoneMini)).EndInit();
            this.ResumeLayout(false);
        }
        // ─── 메뉴 아이콘 SVG (빨간 X / 녹색 +원) ───────────────
        private const string SVG_DELETE = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<svg version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 32 32\">\r\n<style type=\"text/css\">.Red{fill:#D11C1C;}</style>\r\n<polygon class=\"Red\" points=\"28,6 26,4 16,14 6,4 4,6 14,16 4,26 6,28 16,18 26,28 28,26 18,16 \"/>\r\n</svg>";
        /// <summary>
        /// Constants are compile-time values, so the static image fields below can use them
        /// regardless of where they appear in the class.
        /// </summary>
        private const string SVG_ADD = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<svg version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 32 32\">\r\n<style type=\"text/css\">.White{fill:#FFFFFF;}.Green{fill:#039C23;}</style>\r\n<circle class=\"Green\" cx=\"16\" cy=\"16\" r=\"14\"/>\r\n<polygon class=\"White\" points=\"24,14 18,14 18,8 14,8 14,14 8,14 8,18 14,18 14,24 18,24 18,18 24,18 \"/>\r\n</svg>";
        /// <summary>
        /// Rendered once per type at 16 by 16 pixels. Either field is null if rendering failed,
        /// which the menu code checks before assigning an icon.
        /// </summary>
        private static readonly Image _imgMenuDelete = RenderSvgToImage(SVG_DELETE, 16);
        private static readonly Image _imgMenuAdd = RenderSvgToImage(SVG_ADD, 16);

        // 그룹 추가(+)/삭제(×) 버튼 자리표시 이미지 — ucBookmark.resx 이미지 대신 코드로 그림
        private static Image 버튼이미지(bool add)
        {
            // The caller owns the returned 16 by 16 bitmap. The Graphics and the 3-pixel pen are
            // disposed by the using blocks, and the bitmap is not.
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(add ? Color.FromArgb(3, 156, 35) : Color.FromArgb(209, 28, 28), 3f))
            {
                // For add, it draws a vertical and a horizontal stroke crossing at (8,8);
                // otherwise it draws two diagonals between (3,3) and (13,13) that form an X.
                if (add) { g.DrawLine(pen, 8, 2, 8, 14); g.DrawLine(pen, 2, 8, 14, 8); }
                else { g.DrawLine(pen, 3, 3, 13, 13); g.DrawLine(pen, 13, 3, 3, 13); }
            }
            return bmp;
        }
    }
}
