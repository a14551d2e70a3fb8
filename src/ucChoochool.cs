/*
 * Runs the extraction screen. It has daily, minute and test result grids bound to BindingLists, an
 * exclusion list kept in a file, and gold or red highlighting for bookmarked and newly found
 * stocks. The constructor wires everything up: it registers callbacks with SnapshotServer, binds
 * the grids, loads exclusions from disk, restores checkboxes and spins from GlobalSetting and
 * attaches handlers that save changes back. One 10-second WinForms timer drives three Tick
 * handlers; the daily handler waits for the day's first real-time trade, then one more minute,
 * then the configured interval before calling 추출토글. Exclusions flow from the file to 추출제외리스트
 * (under _추출제외락) to the _exepView grid, and every change rewrites the file.
 */
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Menu;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraTab.Buttons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Windows.Forms;



namespace HEALER
{
    public partial class ucChoochool : XtraUserControl
    {
        /// <summary>
        /// Holds the same dictionary object as GlobalValue.jmDic, not a copy, so entries added
        /// there later are visible here. jmList, by contrast, is a snapshot of its values taken in
        /// the constructor.
        /// </summary>
        private ConcurrentDictionary<string, JM> jmDic = GlobalValue.jmDic;
        private BindingList<ViewItem> listView = new BindingList<ViewItem>();
        private BindingList<ViewItem> listView2 = new BindingList<ViewItem>();
        private readonly HashSet<string> _roundMainCodes = new HashSet<string>();
        private readonly HashSet<string> _roundPreCodes = new HashSet<string>();
        int idx = -1;
        int 기간일수 = 330;

        private double 시가총액제한억 { get; set; } = 1000; // 기존 고정값 1000억 → 변수화

        // 글로벌 저장 리스트
        private List<추출제외종목> 추출제외리스트 = new List<추출제외종목>();

        /// <summary>
        /// Guards 추출제외리스트. ReadTxt, WriteTxt, 추출제외변경 and RefreshExepGrid all take it before
        /// touching the list.
        /// </summary>
        private readonly object _추출제외락 = new object();
        /// <summary>
        /// The grid-facing copy of the exclusion list, with stock names resolved. RefreshExepGrid
        /// rebuilds it in full and never edits it in place.
        /// </summary>
        private readonly BindingList<ExepJmView> _exepView = new BindingList<ExepJmView>();

        // === 자동 추출 타이머 ===
        private readonly System.Windows.Forms.Timer _autoExtractTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        /// <summary>
        /// MinValue means no automatic run has happened yet, so the next tick that passes the other
        /// gates extracts at once.
        /// </summary>
        private DateTime _lastAutoExtract = DateTime.MinValue;
        // ★ 회차별 추출 이력 { shcode → 마지막 추출 회차 시작 시각 }.
        private readonly Dictionary<string, DateTime> _extractHistory = new Dictionary<string, DateTime>();
        // 북마크 종목코드 캐시 갱신 시각
        private DateTime _bookmarkShcodeCacheAt = DateTime.MinValue;

        // === 자동 감지 종목 빨간 강조 ===
        private readonly HashSet<string> _신규강조 = new HashSet<string>();
        private readonly HashSet<string> _신규강조Min = new HashSet<string>();
        private volatile string _boardText = "";

        // === 분봉추출 탭 ===
        private BindingList<ViewItem> listViewMin = new BindingList<ViewItem>();
        private readonly HashSet<string> _roundMinCodes = new HashSet<string>();
        private DateTime _lastAutoExtractMin = DateTime.MinValue;
        private readonly Dictionary<string, DateTime> _extractHistoryMin = new Dictionary<string, DateTime>();

        // '추출TEST' 탭 리스트
        private BindingList<ViewItem> listViewTest = new BindingList<ViewItem>();

        // === LLM 검수 ===
        private readonly ConcurrentDictionary<string, string> _myungbunCache
            = new ConcurrentDictionary<string, string>();
        private readonly object _검수락 = new object();
        private readonly object _검수파일락 = new object();
        private readonly Dictionary<string, 검수회차정보> _검수큐
            = new Dictionary<string, 검수회차정보>();   // 트랙|회차폴더
        private readonly Dictionary<string, string> _검수회차이력
            = new Dictionary<string, string>();         // 트랙|종목 → 마지막전송 회차폴더(당일)
        private readonly Dictionary<string, 검수기록> _검수캐시DAY
            = new Dictionary<string, 검수기록>();
        private readonly Dictionary<string, 검수기록> _검수캐시MIN
            = new Dictionary<string, 검수기록>();
        private DateTime _검수상태날짜 = DateTime.Today;       // 일자 롤오버 리셋용
        private DateTime _마지막판정도착 = DateTime.MinValue;  // 최근 판정 도착 시각

        // 직전 회차 메인 적중 (명분 체크리스트가 읽음 — static AppendChecklist)
        private static volatile List<(string 종목코드, string 종목명, string 라벨)> _lastRoundHits;
        private static long _회차번호이전;                     // _회차번호락 하에서만

        // === 추출 상태 ===
        private const string CAP_오늘추출 = "오늘 추출";
        private const string CAP_어제추출 = "어제 추출";
        private bool _autoRun;                  // 타이머가 시작한 일봉 추출
        private bool 시작;                      // 일봉 추출 진행 중
        private volatile bool 시작Min;          // 분봉 추출 진행 중(백그라운드 루프가 읽음)
        private bool 추출차단중;                // 자동 추출 두 타이머 차단
        private int 분봉최소봉수 = 30;          // 분봉 최소 봉수 — 개장 후 30봉 전에는 분봉 추출 대상 아님
        private int 분봉기간봉수 = 500;         // 분봉 → 캔들 변환 상한(최근 N봉)
        private bool _gridApplying;
        private bool _prevAutoExtractOn, _prevMinAutoOn;
        private bool _시총이하, _시총이하_Min, _시총이하_Test;
        private bool 시총이하모드Min;
        private volatile bool _testRunning;
        private int _extractGen, _extractGenMin, _marketTrendGen;
        /// <summary>
        /// Ticks of the first real-time trade seen today; 0 means none yet. It is touched only
        /// through Interlocked, because the trade callback and the UI timer both use it.
        /// </summary>
        private long _firstTickTicks;
        private volatile string _myungbunCode, _stockText;
        private List<SBookmarkParent> pList;
        private List<SBookmarkChild> cList;
        private List<JM> jmList = new List<JM>(), jmListMin = new List<JM>();
        private double 시가총액제한억Min;      // 원 단위(스핀 억 × 1e8)
        private double 거래대금제한Min;        // 스핀 × 100
        private HashSet<string> 표시셋Min;
        /// <summary>
        /// GetBookmarkShcodes replaces this set with a new one at most every five seconds rather
        /// than changing it in place.
        /// </summary>
        private HashSet<string> _bookmarkShcodes = new HashSet<string>();
        /// <summary>
        /// The exclusion file holds one line per stock: the code, a tab, then the limit date as
        /// yyyyMMdd.
        /// </summary>
        private static readonly string 추출제외파일 = Path.Combine(@"C:\Healer", "추출제외종목.txt");


        /// <summary>
        /// The shared timer is started partway through, but its Tick runs on the UI message loop,
        /// so no tick fires before the constructor returns. Most save handlers are attached after
        /// their control has been set from GlobalSetting, so restoring a value does not save it
        /// again.
        /// </summary>
        public ucChoochool()
        {
            InitializeComponent();
            // 스냅샷 서버 시작
            SnapshotServer.Start();
            // ★ 명분 공급원 — 로컬 캐시 우선, 없으면 계산.
            SnapshotServer.MyungbunProvider = (code, label) =>
            {
                // Serves name-rationale requests from SnapshotServer. Empty or unknown codes give
                // null; otherwise the text is computed once and cached. The cache key is the code
                // alone, so the label passed on the first request decides the cached text for
                // every later label.
                if (string.IsNullOrEmpty(code)) return null;
                if (_myungbunCache.TryGetValue(code, out string cached)) return cached;
                if (!GlobalValue.jmDic.TryGetValue(code, out JM m) || m == null) return null;
                string r = BuildMyungbun(code, m.종목명 ?? code, DateTime.Today, label ?? "");
                // Indexer assignment, so if two requests compute the same code at once, the last
                // writer wins and nothing throws.
                _myungbunCache[code] = r;
                return r;
            };

            // 설정 버튼을 맨 앞으로 이동
            btnSetting.BringToFront();
            btnSetting.Click += (s, e) =>
            {
                using (var dlg = new FrmKeySetting())
                    dlg.ShowDialog(this.FindForm());
            };

            // ★ 개발자 계정일 때만 '추출TEST' 탭 버튼 노출
            sidePanelTest.Visible = string.Equals((GlobalValue.LoginId ?? "").Trim(), "devaccount", StringComparison.OrdinalIgnoreCase);

            // ★ 코퍼스 사용 가능 여부에 따라 부합 관련 칼럼 표시
            bool 부합노출 = ChartSimilarity.CorpusAvailable();
            // The similarity columns are shown only when ChartSimilarity reports its corpus is
            // available. The same flag later controls the minute grid's column and the 부합 entry in
            // both column-layout methods.
            gridColumn13.Visible = 부합노출;
            gridColumn14.Visible = 부합노출;
            gridColumn15.Visible = 부합노출;

            // === 추출TEST 탭 셋업 ===
            gridRadar_Test.DataSource = listViewTest;
            btnStart_Test.Click += BtnStart_Test_Click;
            btnUpDown_Test.Text = "이상";
            btnUpDown_Test.Click += (s, e) =>
            {
                // The flag starts false, which matches the initial 이상 caption; each click flips
                // both together.
                _시총이하_Test = !_시총이하_Test;
                btnUpDown_Test.Text = _시총이하_Test ? "이하" : "이상";
            };

            // 행 선택/클릭 시 해당 일자 선택
            dgvRadar_Test.FocusedRowObjectChanged += (s, e) =>
            {
                // Negative handles are not data rows, so no date is selected for them.
                if (e.FocusedRowHandle > -1)
                {
                    특정일자행선택(dgvRadar_Test.GetFocusedRow() as ViewItem);
                }
            };
            // Clicking a row that already has focus raises no focus change, so the click handler
            // repeats the selection.
            dgvRadar_Test.RowCellClick += (s, e) =>
            {
                if (e.RowHandle > -1)
                {
                    특정일자행선택(dgvRadar_Test.GetFocusedRow() as ViewItem);
                }
            };
            // Moves the selected date one trading day back or forward.
            btnPre_Test.Click += (s, e) => 특정일자거래일이동(-1);
            btnNext_Test.Click += (s, e) => 특정일자거래일이동(+1);

            // 신호 라벨이 아닌 행은 회색 표시
            dgvRadar_Test.RowCellStyle += (s, e) =>
            {
                // Rows whose label 특정일자신호라벨 rejects are painted gray; rows it accepts keep the
                // default color.
                if (e.RowHandle < 0) return;
                var ri = dgvRadar_Test.GetRow(e.RowHandle) as ViewItem;
                if (ri != null && !특정일자신호라벨(ri.라벨))
                    e.Appearance.ForeColor = Color.Gray;
            };

            // [전일추출 라인] 체크박스
            chkChooChoolLine.CheckedChanged += ChkChooChoolLine_CheckedChanged;

            // '이상'/'이하' 버튼 토글
            btnUpDown.Click += (s, e) =>
            {
                _시총이하 = !_시총이하;
                btnUpDown.Text = _시총이하 ? "이하" : "이상";
            };

            // A snapshot of all stocks at construction; its count fills lblTotal.
            jmList = jmDic.Values.ToList();
            #region RadarView
            gridRadar.DataSource = listView;
            btnStart.Text = CAP_오늘추출;
            btnStartYesterday.Text = CAP_어제추출;
            // Both buttons go through 추출토글; the flag chooses yesterday's extraction instead of
            // today's.
            btnStart.Click += (s, e) => 추출토글(false);
            btnStartYesterday.Click += (s, e) => 추출토글(true);
            // 라벨 칼럼 표시
            if (dgvRadar.Columns["라벨"] != null)
            {
                dgvRadar.Columns["라벨"].Visible = true;
            }
            // ★ 숨겨진 정렬전용 칼럼 '라벨순위' 오름차순 정렬
            var colRankSort = new GridColumn { FieldName = "라벨순위", Caption = "라벨순위", Visible = false };
            // A hidden, sort-only column, so rows stay ordered by ascending 라벨순위 whatever visible
            // columns the user sorts by.
            dgvRadar.Columns.Add(colRankSort);
            colRankSort.SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;

            // The "#,#" format adds thousands separators; with this format a count of 0 renders as
            // an empty string.
            lblTotal.Text = "/ " + jmList.Count.ToString("#,#");
            #endregion


            #region Radar View2
            gridControl2.DataSource = listView2;
            // 거리 기본 내림차순
            if (dgvRadar2.Columns["거리"] != null)
                dgvRadar2.Columns["거리"].SortOrder = DevExpress.Data.ColumnSortOrder.Descending;
            dgvRadar2.FocusedRowObjectChanged += dgvRadar2_FocusedRowObjectChanged;
            dgvRadar2.RowCellClick += dgvRadar2_RowCellClick;
            dgvRadar2.RowCellStyle += dgvRadar2_RowCellStyle;
            // dgvRadar_MouseDown is shared by the daily, secondary and minute grids; it gets the
            // grid from sender.
            dgvRadar2.MouseDown += dgvRadar_MouseDown;
            dgvRadar.FocusedRowObjectChanged += dgvRadar_FocusedRowObjectChanged;
            dgvRadar.RowCellClick += dgvRadar_RowCellClick;
            dgvRadar.MouseDown += dgvRadar_MouseDown;
            spinIDX.Click += spinIDX_Click;
            #endregion

            #region 추출제외종목

            gridControlExceptionJm.DataSource = _exepView;

            // 파일 → 글로벌, Grid에 바인딩/갱신
            ReadTxt();
            // Load the file into the list first, then project it into the grid.
            RefreshExepGrid();
            #endregion

            // Keeps the server bookmark lists as they are at construction; GetBookmarkShcodes
            // reads MySocket directly each time instead.
            pList = MySocket.ServerBookmarkParents;
            cList = MySocket.ServerBookmarkChildren;

            dgvRadar.RowCellStyle += dgvRadar_RowCellStyle;

            #region 추출제외종목 그리드 이벤트
            gridViewExceptionJm.MouseDown += gridViewExceptionJm_MouseDown;
            gridViewExceptionJm.RowCellClick += gridViewExceptionJm_RowCellClick;
            gridViewExceptionJm.FocusedRowObjectChanged += gridViewExceptionJm_FocusedRowObjectChanged;
            #endregion


            // 체결 첫틱 기록용(자동추출 대기) + 자동추출 타이머 시작
            ClassEbest.EbestRealChegyul += OnFirstTickForAutoExtract;
            // One 10-second timer with three Tick handlers, attached in this order: daily
            // auto-extract here, minute auto-extract and LLM review further down.
            _autoExtractTimer.Tick += AutoExtractTimer_Tick;
            _autoExtractTimer.Start();

            // 폼 Dispose 시 자동추출 타이머 정지 및 구독 해제
            this.Disposed += (s, e) => { _autoExtractTimer.Stop(); ClassEbest.EbestRealChegyul -= OnFirstTickForAutoExtract; GlobalCurrent.CurrentJmcodeChanged -= 신규강조_현재종목변경; };
            // 스냅샷 서버가 죽은 컨트롤을 부르지 않도록 공급원 해제
            this.Disposed += (s, e) => { SnapshotServer.MyungbunProvider = null; SnapshotServer.PendingProvider = null; SnapshotServer.ReviewSink = null; };

            // ★ 감지 종목 빨간 강조: 현재 종목 변경 구독 + 셀 그리기
            GlobalCurrent.CurrentJmcodeChanged -= 신규강조_현재종목변경;
            // Removing before adding ensures this handler is subscribed at most once.
            GlobalCurrent.CurrentJmcodeChanged += 신규강조_현재종목변경;
            // Each grid draws against its own highlight set, so clearing one set does not affect
            // the other grid.
            dgvRadar.CustomDrawCell += (s, e) => 신규강조그리기(dgvRadar, _신규강조, e);
            dgvRadarMin.CustomDrawCell += (s, e) => 신규강조그리기(dgvRadarMin, _신규강조Min, e);

            #region 텔레그램 추출 자동 실행 타이머 (UI 동기화)
            // The checkbox is set before its save handler is attached, so initialization does not
            // write the setting back.
            chkTimer.Checked = GlobalSetting.TelegramExtractAuto;   // 체크 상태
            chkTimer.CheckedChanged += (s, e) => GlobalSetting.SaveTelegramExtractAuto(chkTimer.Checked);

            // 작은칸(적용 대기용): 설정에 저장된 분으로 초기화, 변경만 하고 버튼을 눌러야 반영
            txtMinAutoExtract.Text = GlobalSetting.TelegramExtractAutoMinutes.ToString();
            // The label shows the applied interval. The text box may hold an edit that is not
            // applied until the button or Enter applies it.
            lblMinAutoExtract.Text = GlobalSetting.TelegramExtractAutoMinutes.ToString() + " 분 마다";
            btnMinAutoExtract.Click += BtnMinAutoExtract_Click;
            // Enter 키로 적용
            txtMinAutoExtract.KeyDown += (s, e) =>
            {
                // PerformClick routes Enter through the button's validation.
                if (e.KeyCode == Keys.Return) btnMinAutoExtract.PerformClick();
            };
            #endregion

            #region "이상 이하" 시가총액 체크박스 상태 관리

            // 초기 상태 설정
            chkChooChoolLine.Checked = GlobalSetting.ChoochoolLineChecked;

            // 체크박스 변경 시 글로벌값 갱신 및 저장
            chkChooChoolLine.CheckedChanged += (s, e) =>
            {
                // This save handler is attached after the restore above, so restoring does not
                // save again. ChkChooChoolLine_CheckedChanged was attached earlier, so it still
                // runs if the restore changes the state.
                GlobalSetting.SaveChoochoolLineChecked(chkChooChoolLine.Checked);
            };

            // 스핀 컨트롤로 글로벌 시총값 설정
            spinSichongLimit.Value = (decimal)GlobalSetting.SichongLimitEok;
            spinSichongLimit.EditValueChanged += (s, e) =>
            {
                decimal v = spinSichongLimit.Value;
                // Values outside 0..int.MaxValue are not saved, and the cast to int drops any
                // fraction.
                if (v >= 0 && v <= int.MaxValue)
                    GlobalSetting.SaveSichongLimitEok((int)v);   // 자동저장
            };

            // === 분봉추출 탭 ===
            gridControlRadarMin.DataSource = listViewMin;

            // ★ 숨겨진 정렬전용 칼럼 '라벨순위' 오름차순 정렬
            var colRankSortMin = new GridColumn { FieldName = "라벨순위", Caption = "라벨순위", Visible = false };
            dgvRadarMin.Columns.Add(colRankSortMin);
            colRankSortMin.SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;
            gridColumn19.Visible = 부합노출;   // 분봉 부합 칼럼

            dgvRadarMin.FocusedRowObjectChanged += dgvRadarMin_FocusedRowObjectChanged;
            dgvRadarMin.RowCellClick += dgvRadarMin_RowCellClick;
            dgvRadarMin.RowCellStyle += dgvRadarMin_RowCellStyle;
            dgvRadarMin.MouseDown += dgvRadar_MouseDown;
            btnStart_Min.Click += (s, e) => 분봉추출토글();

            // '분봉 이상/이하' 버튼 토글
            btnUpDown_Min.Click += (s, e) =>
            {
                _시총이하_Min = !_시총이하_Min;
                btnUpDown_Min.Text = _시총이하_Min ? "이하" : "이상";
            };

            // [분봉 추출 라인] 체크 → 저장 후 변경 알림
            chkChooChoolLine_Min.Checked = GlobalSetting.MinChoochoolLineChecked;
            chkChooChoolLine_Min.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveMinChoochoolLineChecked(chkChooChoolLine_Min.Checked);
                // After saving, notifies listeners that the minute extraction-line setting
                // changed.
                GlobalCurrent.분봉추출라인변경알림();
            };

            // 분봉 시총이하 N억
            spinSichongLimit_Min.Value = (decimal)GlobalSetting.MinSichongLimitEok;
            spinSichongLimit_Min.EditValueChanged += (s, e) =>
            {
                decimal v = spinSichongLimit_Min.Value;
                // Same range guard and truncation as the daily market-cap spin.
                if (v >= 0 && v <= int.MaxValue)
                    GlobalSetting.SaveMinSichongLimitEok((int)v);
            };

            // 분봉 거래대금 N억 단위(소수점 1자리)
            spinGuraedaegumLimit_Min.Properties.IsFloatValue = true;
            // Steps by 0.1, so values such as 1.5 can be entered.
            spinGuraedaegumLimit_Min.Properties.Increment = 0.1m;
            spinGuraedaegumLimit_Min.Properties.Mask.EditMask = "n1";

            // "#,0.#" shows 1234.5 as 1,234.5 and 12 as 12.
            spinGuraedaegumLimit_Min.Properties.DisplayFormat.FormatString = "#,0.#";

            spinGuraedaegumLimit_Min.Value = (decimal)GlobalSetting.MinGuraedaegumLimitEok;
            spinGuraedaegumLimit_Min.EditValueChanged += (s, e) =>
            {
                decimal v = spinGuraedaegumLimit_Min.Value;
                // Saved as double so the one-decimal value survives; the range guard matches the
                // integer spins.
                if (v >= 0 && v <= int.MaxValue)
                    GlobalSetting.SaveMinGuraedaegumLimitEok((double)v);
            };

            // === 분봉추출 자동 실행 타이머 ===
            chkTimer_Min.Checked = GlobalSetting.MinExtractAuto;
            chkTimer_Min.CheckedChanged += (s, e) => GlobalSetting.SaveMinExtractAuto(chkTimer_Min.Checked);

            txtMinAutoExtract_Min.Text = GlobalSetting.MinExtractAutoMinutes.ToString();
            lblMinAutoExtract_Min.Text = GlobalSetting.MinExtractAutoMinutes.ToString() + " 분 마다";
            btnMinAutoExtract_Min.Click += BtnMinAutoExtract_Min_Click;
            txtMinAutoExtract_Min.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) btnMinAutoExtract_Min.PerformClick();
            };

            // 분봉 라벨 표시 설정 버튼 → 설정창
            btnSetDispMin.ToolTip = "분봉 표시 라벨 설정";
            btnSetDispMin.Click += (s, e) =>
            {
                using (var dlg = new FrmMinDispSetting())
                    dlg.ShowDialog(this.FindForm());
            };

            // === 분봉 건수 라벨 초기화 ===
            lblCount_MIn.Text = "0";

            // 분봉 그리드에 '거리' 칼럼이 없으면 '저항선' 바로 오른쪽에 추가(편집·필터 불가)
            if (dgvRadarMin.Columns["거리"] == null)
            {
                // AddVisible appends the column. It is then moved just right of 저항선 when that
                // column exists; otherwise it stays where AddVisible put it.
                var colDistMin = dgvRadarMin.Columns.AddVisible("거리", "거리%");
                var colResMin = dgvRadarMin.Columns["저항선"];
                if (colResMin != null) colDistMin.VisibleIndex = colResMin.VisibleIndex + 1;  // 저항선 바로 오른쪽
                colDistMin.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                // With this format, 2.5 displays as +2.5, -1.2 as -1.2 and zero as 0.0.
                colDistMin.DisplayFormat.FormatString = "+0.0;-0.0;0.0";
                colDistMin.OptionsColumn.AllowEdit = false;
                colDistMin.OptionsFilter.AllowFilter = false;
                colDistMin.OptionsFilter.AllowAutoFilter = false;
            }

            // The second handler on the shared 10-second timer.
            _autoExtractTimer.Tick += MinAutoExtractTimer_Tick;

            // ★ LLM 명분검수 체크박스
            chkLlmReview.Checked = GlobalSetting.LlmReviewChecked;
            chkLlmReview.BringToFront();
            chkLlmReview.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveLlmReviewChecked(chkLlmReview.Checked);
                // Turning the switch off clears all review state through 검수전체해제; turning it on
                // only saves the setting.
                if (!chkLlmReview.Checked) 검수전체해제("체크 해제");   // 스위치 OFF = 전체 해제
            };
            // 분봉·TEST 그리드에 검수 칼럼이 없으면 추가(편집 불가)
            foreach (var gv in new[] { dgvRadarMin, dgvRadar_Test })
            {
                // Added only when the grid lacks a column with field name 검수, and made read-only.
                var col = gv.Columns["검수"];
                if (col == null)
                {
                    col = gv.Columns.AddVisible("검수", "검수");
                    col.OptionsColumn.AllowEdit = false;
                }
            }
            // ★ 스냅샷 서버에 미검수 조립기·판정 접수 연결
            SnapshotServer.PendingProvider = 미검수JSON조립;
            SnapshotServer.ReviewSink = 판정접수;
            // The third handler on the shared timer, so each tick runs daily, then minute, then
            // review.
            _autoExtractTimer.Tick += LlmReviewTimer_Tick;
            #region 레이더창 표시 칼럼 제어(저항선/시총/부합/검수)

            // 초기 상태 = GlobalSetting 저장값
            chkResistanceLine.Checked = GlobalSetting.RadarColResistance;
            chkSichong.Checked = GlobalSetting.RadarColSichong;
            chkCoincidence.Checked = GlobalSetting.RadarColCoincidence;
            chkInspection.Checked = GlobalSetting.RadarColInspection;
            // Applied once from the saved states. Each checkbox handler below saves its state and
            // then re-lays out all the columns.
            레이더표시칼럼적용(부합노출);   // 초기 적용(라벨·종목명은 항상 표시)

            chkResistanceLine.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveRadarColResistance(chkResistanceLine.Checked);
                레이더표시칼럼적용(부합노출);
            };
            chkSichong.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveRadarColSichong(chkSichong.Checked);
                레이더표시칼럼적용(부합노출);
            };
            chkCoincidence.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveRadarColCoincidence(chkCoincidence.Checked);
                레이더표시칼럼적용(부합노출);
            };
            chkInspection.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveRadarColInspection(chkInspection.Checked);
                레이더표시칼럼적용(부합노출);
            };

            #region 분봉 레이더 표시 칼럼 제어(저항선/거리/부합/검수)

            // 초기 상태 = GlobalSetting 저장값
            chkResistanceLine_Min.Checked = GlobalSetting.MinColResistance;
            chkDistance_Min.Checked = GlobalSetting.MinColDistance;
            chkCoincidence_Min.Checked = GlobalSetting.MinColCoincidence;
            chkInspection_Min.Checked = GlobalSetting.MinColInspection;
            // Same pattern as the daily grid, with 거리 in place of 시총.
            분봉표시칼럼적용(부합노출);   // 초기 적용(라벨·종목명은 항상 표시)

            chkResistanceLine_Min.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveMinColResistance(chkResistanceLine_Min.Checked);
                분봉표시칼럼적용(부합노출);
            };
            chkDistance_Min.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveMinColDistance(chkDistance_Min.Checked);
                분봉표시칼럼적용(부합노출);
            };
            chkCoincidence_Min.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveMinColCoincidence(chkCoincidence_Min.Checked);
                분봉표시칼럼적용(부합노출);
            };
            chkInspection_Min.CheckedChanged += (s, e) =>
            {
                GlobalSetting.SaveMinColInspection(chkInspection_Min.Checked);
                분봉표시칼럼적용(부합노출);
            };
            #endregion

            #endregion

            #endregion
        }

        #region 레이더 표시 칼럼 제어

        /// <summary>
        /// 화면 왼쪽부터 정해진 순서로 칼럼을 나란히 재배치한다.
        /// 순서: 라벨 → (저항선) → (시총) → 종목명 → (부합) → (검수).
        /// 라벨·종목명은 항상 표시. 저항선/시총/부합/검수 는 체크된 것만 표시하고,
        /// 체크 순서에 관계없이 항상 위 순서대로 배치한다.
        /// </summary>
        private void 레이더표시칼럼적용(bool 부합가능)
        {
            // BeginUpdate, with EndUpdate in finally, batches all visibility and index changes
            // into one layout pass and always ends the update even if a step throws.
            dgvRadar.BeginUpdate();
            try
            {
                var 칼럼들 = new[]
                {
                    new { Col = dgvRadar.Columns["라벨"], Show = true },
                    new { Col = dgvRadar.Columns["저항선"], Show = chkResistanceLine.Checked },
                    new { Col = dgvRadar.Columns["시총"], Show = chkSichong.Checked },
                    new { Col = dgvRadar.Columns["종목명"], Show = true },
                    new { Col = dgvRadar.Columns["부합"], Show = chkCoincidence.Checked && 부합가능 },   // ★ 데이터 미적재면 숨김
                    new { Col = dgvRadar.Columns["검수"], Show = chkInspection.Checked }
                };
                // Only shown columns use up an index. Example: 저항선 off, 시총 on, 부합 checked but 부합가능
                // false, 검수 on gives 라벨 0, 시총 1, 종목명 2, 검수 3.
                int 순서 = 0;
                foreach (var it in 칼럼들)
                {
                    // Columns this grid doesn't have are skipped without using up an index.
                    if (it.Col == null) continue;
                    it.Col.Visible = it.Show;
                    if (it.Show) it.Col.VisibleIndex = 순서++;
                }
            }
            finally
            {
                dgvRadar.EndUpdate();
            }
        }

        /// <summary>
        /// 분봉 칼럼 표시 제어. 순서: 라벨 → (저항선) → (거리) → 종목명 → (부합) → (검수).
        /// </summary>
        private void 분봉표시칼럼적용(bool 부합가능)
        {
            dgvRadarMin.BeginUpdate();
            try
            {
                var 칼럼들 = new[]
                {
                    new { Col = dgvRadarMin.Columns["라벨"], Show = true },
                    new { Col = dgvRadarMin.Columns["저항선"], Show = chkResistanceLine_Min.Checked },
                    new { Col = dgvRadarMin.Columns["거리"], Show = chkDistance_Min.Checked },
                    new { Col = dgvRadarMin.Columns["종목명"], Show = true },
                    new { Col = dgvRadarMin.Columns["부합"], Show = chkCoincidence_Min.Checked && 부합가능 },   // ★ 데이터 미적재면 숨김
                    new { Col = dgvRadarMin.Columns["검수"], Show = chkInspection_Min.Checked }
                };
                // Example: 저항선 on, 거리 off, 부합 on with the corpus present, 검수 off gives 라벨 0, 저항선
                // 1, 종목명 2, 부합 3.
                int 순서 = 0;
                foreach (var it in 칼럼들)
                {
                    if (it.Col == null) continue;
                    it.Col.Visible = it.Show;
                    if (it.Show) it.Col.VisibleIndex = 순서++;
                }
            }
            finally
            {
                dgvRadarMin.EndUpdate();
            }
        }

        #endregion

        /// <summary>
        /// A real-time trade handler used only to record the time of the first trade; its price
        /// fields are ignored. CompareExchange writes the current ticks only while the field is
        /// still 0, so among concurrent calls exactly one wins and unsubscribes; calls already in
        /// flight see a non-zero value and do nothing.
        /// </summary>
        private void OnFirstTickForAutoExtract(string _code, double _price, double _high, double _low, double _volume)
        {
            // 첫 체결 시각을 기록하고 구독을 해제한다.
            if (Interlocked.CompareExchange(ref _firstTickTicks, DateTime.Now.Ticks, 0L) == 0L)
            {
                ClassEbest.EbestRealChegyul -= OnFirstTickForAutoExtract;
            }
        }

        // ★ 프로그램을 며칠 켜둔 경우 첫 체결틱이 전날 시각에 고정되는 문제 방지:
        // 기준일이 오늘이 아니면 리셋하고 구독을 다시 건다.
        private bool 첫체결날경계리셋()
        {
            // Example: ticks recorded at 09:00 on an earlier day are not today, so the field is
            // reset to 0 and the handler resubscribed. Returning true makes the caller skip this
            // tick and wait for today's first trade.
            long v = Interlocked.Read(ref _firstTickTicks);
            if (v == 0 || new DateTime(v).Date == DateTime.Today) return false;
            // Compares against the value just read, so a first tick recorded in the meantime is
            // not wiped.
            Interlocked.CompareExchange(ref _firstTickTicks, 0L, v);
            // Unsubscribing before subscribing keeps the handler from being attached twice.
            ClassEbest.EbestRealChegyul -= OnFirstTickForAutoExtract;
            ClassEbest.EbestRealChegyul += OnFirstTickForAutoExtract;
            return true;
        }

        /// <summary>
        /// Runs every 10 seconds. It first detects an OFF→ON switch. It then exits when auto mode
        /// is off, blocked, a manual run is active, the day has rolled over or no trade has arrived
        /// yet. Otherwise it waits one minute after the first trade and the interval since the last
        /// auto run. Example with a 5-minute interval: first trade at 09:00:05, first run on the
        /// first tick at or after 09:01:05, the next no sooner than five minutes later.
        /// </summary>
        private void AutoExtractTimer_Tick(object sender, EventArgs e)
        {
            // 텔레그램 추출시 설정한 분의 주기로 자동추출을 진행한다


            bool autoOn = GlobalSetting.TelegramExtractAuto;
            // On OFF→ON, clearing the history and _lastAutoExtract makes the next passing tick
            // extract at once; ON→OFF only records the new state.
            if (autoOn != _prevAutoExtractOn)     // ★ OFF→ON 전환:
            {                                 //    중복방지 초기화
                if (autoOn)
                {
                    _extractHistory.Clear();   // ★ 회차 이력 리셋
                    _lastAutoExtract = DateTime.MinValue;   // 체크 즉시 추출
                }
                _prevAutoExtractOn = autoOn;
            }
            if (!autoOn) return;                      // 체크 해제면 아무 것도 안 함
            if (추출차단중) return;                    // ★ 추출 차단 중
            if (시작) return;                         // 수동 추출 중이면 건드리지 않음
            if (첫체결날경계리셋()) return;            // ★ 자정 경과 시 기준을 오늘로 재설정(이번 틱 보류)
            long ticks = Interlocked.Read(ref _firstTickTicks);
            if (ticks == 0) return;                   // 첫 체결 아직 없음

            var now = DateTime.Now;

            // 첫 체결 후 1분 대기
            if (now < new DateTime(ticks).AddMinutes(1)) return;

            // 설정한 분 간격(최소 1분)
            double intervalMinutes = Math.Max(1, GlobalSetting.TelegramExtractAutoMinutes);

            // Math.Max above turns a stored 0 or negative interval into 1 minute.
            if (_lastAutoExtract != DateTime.MinValue &&
                now < _lastAutoExtract.AddMinutes(intervalMinutes))
                return;  // 마지막 추출 + 설정 분 경과 전이면 스킵

            // ★ 핸들을 강제 생성해 백그라운드에서도 추출이 돌도록 유지
            if (!IsHandleCreated) { var _ = Handle; }

            // The time is stamped before starting, so the schedule runs from the start of each
            // run. _autoRun marks this run as started by the timer.
            _lastAutoExtract = now;
            _autoRun = true;
            추출토글(false);


        }

        // 일봉 자동추출 간격 적용(1~1440분)
        private void BtnMinAutoExtract_Click(object sender, EventArgs e)
        {
            // Accepts whole minutes from 1 to 1440, the minutes in a day. Input such as "0",
            // "1441" or non-numeric text shows a warning and leaves the setting unchanged.
            string raw = (txtMinAutoExtract.Text ?? "").Trim();
            if (!int.TryParse(raw, out int v) || v < 1 || v > 1440)
            {
                XtraMessageBox.Show("자동추출 간격은 1~1440 사이의 분(정수)으로 입력하세요.", "자동추출 간격",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            GlobalSetting.SaveTelegramExtractAutoMinutes(v);
            lblMinAutoExtract.Text = v.ToString() + " 분 마다";
        }

        #region 추출제외종목 — 파일(종목코드<TAB>yyyyMMdd) ↔ 추출제외리스트 ↔ 그리드
        /// <summary>
        /// Rebuilds 추출제외리스트 from the file under the lock. If the file is missing, the list stays
        /// empty. Lines with no tab, an empty code, or a date not exactly yyyyMMdd are skipped, and
        /// fields after the second are ignored. A read error is logged and leaves the list empty.
        /// </summary>
        private void ReadTxt()
        {
            lock (_추출제외락)
            {
                추출제외리스트.Clear();
                try
                {
                    if (!File.Exists(추출제외파일)) return;
                    foreach (var line in File.ReadAllLines(추출제외파일, Encoding.UTF8))
                    {
                        var p = line.Split('\t');
                        if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                        if (DateTime.TryParseExact(p[1].Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                            추출제외리스트.Add(new 추출제외종목(d, p[0].Trim()));
                    }
                }
                catch (Exception ex) { MyLog.WriteNetLog("[추출제외] 읽기 실패: " + ex.Message); }
            }
        }

        /// <summary>
        /// Rewrites the whole file from the list and creates its folder if absent. Failures are
        /// logged, not thrown, so the in-memory list and the file can differ afterwards.
        /// </summary>
        private void WriteTxt()
        {
            lock (_추출제외락)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(추출제외파일));
                    File.WriteAllLines(추출제외파일, 추출제외리스트.Select(x => x.종목코드 + "\t" + x.제한날짜.ToString("yyyyMMdd")), Encoding.UTF8);
                }
                catch (Exception ex) { MyLog.WriteNetLog("[추출제외] 저장 실패: " + ex.Message); }
            }
        }

        /// <summary>
        /// Copies the list under the lock, then builds the grid list outside it. List-change events
        /// are off during the rebuild, and one ResetBindings makes the grid reload once rather than
        /// once per row. Names come from jmDic and fall back to the code.
        /// </summary>
        private void RefreshExepGrid()
        {
            List<추출제외종목> 복사;
            lock (_추출제외락) 복사 = 추출제외리스트.ToList();
            _exepView.RaiseListChangedEvents = false;
            _exepView.Clear();
            foreach (var x in 복사)
            {
                jmDic.TryGetValue(x.종목코드, out JM jm);
                _exepView.Add(new ExepJmView { 종목코드 = x.종목코드, 종목명 = jm?.종목명 ?? x.종목코드, 제한날짜 = x.제한날짜 });
            }
            _exepView.RaiseListChangedEvents = true;
            _exepView.ResetBindings();
        }

        // 같은 종목은 새 제한날짜로 교체
        private void 추출제외변경(string code, DateTime? 제한날짜)
        {
            // Replace or remove: every entry for the code is dropped, then a non-null date adds
            // exactly one. So null removes the exclusion and duplicates never build up. The change
            // is then written to the file and shown in the grid.
            lock (_추출제외락)
            {
                추출제외리스트.RemoveAll(x => x.종목코드 == code);
                if (제한날짜 != null) 추출제외리스트.Add(new 추출제외종목(제한날짜.Value, code));
            }
            WriteTxt();
            RefreshExepGrid();
        }
        #endregion

        // 추출 그리드 우클릭 — 추출제외 등록(기간) + 관심그룹
        private void dgvRadar_MouseDown(object sender, MouseEventArgs e)
        {
            // Uses a bit test, so a right press still counts while another button is also down.
            if ((e.Button & MouseButtons.Right) == 0) return;
            var view = sender as GridView;
            if (view == null) return;
            var hit = view.CalcHitInfo(new Point(e.X, e.Y));
            if (!hit.InRow || hit.RowHandle < 0) return;
            // Focuses the clicked row so the grid's focus matches the menu's target.
            view.FocusedRowHandle = hit.RowHandle;
            var vi = view.GetRow(hit.RowHandle) as ViewItem;
            if (vi == null || string.IsNullOrEmpty(vi.종목코드)) return;
            var menu = new ViewMenu(view);
            // Limit dates are today plus 0, 7 and 30 days. Each menu lambda captures this
            // iteration's days and vi.
            foreach (var (cap, days) in new[] { ("오늘", 0), ("1주", 7), ("1개월", 30) })
                menu.Items.Add(new DevExpress.Utils.Menu.DXMenuItem("추출제외 (" + cap + ")", (s, a) => 추출제외변경(vi.종목코드, DateTime.Today.AddDays(days))));
            // The bookmark-change callback resets the cache time so the next style pass re-reads
            // bookmarks, then repaints the grid so gold appears at once.
            BookmarkMenuHelper.Append(menu, vi.종목코드, vi.종목명, () => { _bookmarkShcodeCacheAt = DateTime.MinValue; view.GridControl.Invalidate(); });
            menu.Show(hit.HitPoint);
        }

        // 추출제외 그리드 우클릭 — 제외 해제
        private void gridViewExceptionJm_MouseDown(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Right) == 0) return;
            var hit = gridViewExceptionJm.CalcHitInfo(new Point(e.X, e.Y));
            if (!hit.InRow || hit.RowHandle < 0) return;
            gridViewExceptionJm.FocusedRowHandle = hit.RowHandle;
            var x = gridViewExceptionJm.GetRow(hit.RowHandle) as ExepJmView;
            if (x == null) return;
            var menu = new ViewMenu(gridViewExceptionJm);
            // Passing null removes the stock from the exclusion list and the file.
            menu.Items.Add(new DevExpress.Utils.Menu.DXMenuItem("제외 해제", (s, a) => 추출제외변경(x.종목코드, null)));
            menu.Show(hit.HitPoint);
        }

        private void dgvRadar_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0) return;
            var v = dgvRadar.GetRow(e.RowHandle) as ViewItem;
            if (v == null || string.IsNullOrEmpty(v.종목코드)) return;
            // Bookmarked stocks are drawn in gold in the daily grid.
            if (GetBookmarkShcodes().Contains(v.종목코드)) e.Appearance.ForeColor = Color.Gold;
        }

        // 관심(북마크) 종목코드 — 셀 스타일마다 불리므로 5초 캐시
        private HashSet<string> GetBookmarkShcodes()
        {
            // Example: the set is built at t=0 s, calls before t=5 s return it unchanged, and the
            // first call after that rebuilds it. A cache time of MinValue always forces a rebuild.
            if ((DateTime.Now - _bookmarkShcodeCacheAt).TotalSeconds < 5) return _bookmarkShcodes;
            var set = new HashSet<string>();
            var ch = MySocket.ServerBookmarkChildren;
            // ToList copies the server list before iterating; empty codes are dropped, and a null
            // list gives an empty set.
            if (ch != null) foreach (var c in ch.ToList()) if (!string.IsNullOrEmpty(c.shcode)) set.Add(c.shcode);
            _bookmarkShcodes = set;
            _bookmarkShcodeCacheAt = DateTime.Now;
            return set;
        }

        // 새로 나온 종목을 강조 집합에 넣고(목록에서 빠진 종목은 뺌) 그리드를 다시 그림
        private void 신규강조등록(HashSet<string> 강조, List<ViewItem> 신규, BindingList<ViewItem> list, GridControl grid)
        {
            // Codes no longer in the bound list are pruned first, so no stale highlight remains;
            // then each new item's code is added.
            var 현재 = new HashSet<string>(list.Select(v => v.종목코드));
            강조.RemoveWhere(c => !현재.Contains(c));
            foreach (var v in 신규) if (!string.IsNullOrEmpty(v.종목코드)) 강조.Add(v.종목코드);
            grid.Invalidate();
        }

        // 현재 종목으로 본 종목은 강조 해제
        private void 신규강조_현재종목변경(JM jm)
        {
            if (jm == null || string.IsNullOrEmpty(jm.종목코드)) return;
            // Events can arrive off the UI thread, so the call is re-posted to it. If BeginInvoke
            // throws, for example when there is no window handle, the error is swallowed and the
            // event is dropped.
            if (InvokeRequired) { try { BeginInvoke(new Action(() => 신규강조_현재종목변경(jm))); } catch { } return; }
            // Only a grid whose set actually lost the code is repainted.
            if (_신규강조.Remove(jm.종목코드)) gridRadar.Invalidate();
            if (_신규강조Min.Remove(jm.종목코드)) gridControlRadarMin.Invalidate();
        }
    }


}
