/*
 * Declares the state and constructor of a DevExpress user control that plots a stock's price and
 * volume with ScottPlot, with a code search box, period buttons, horizontal lines, diagonals and
 * trading and alarm settings. The constructor works in a fixed order. It builds the designer
 * controls first, then the edit panels and buttons, and binds the line table to its grid. It then
 * subscribes to static data, setting and alarm events and creates three WinForms timers, two of
 * which start at once. ScottPlot's own mouse input is turned off on both plots, so every pan, zoom
 * and crosshair action goes through the mouse handlers attached here. A color change arriving on a
 * non-UI thread is re-posted to the UI thread. Below the constructor, fields hold the loaded
 * series, the visible window, an index-chart mode that keeps separate KOSPI and KOSDAQ data, lines
 * and diagonals, and the code-search list fed by txtJmCode_TextChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DevExpress.Utils.Extensions;
using DevExpress.XtraBars.ToastNotifications;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using ScottPlot;
using ScottPlot.Plottables;
using ScottPlot.AxisRules;

namespace HEALER
{
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// The parameterless constructor only builds the designer controls. It attaches no events,
        /// starts no timers and leaves fmain null, so a control made this way shows controls but
        /// never receives data.
        /// </summary>
        public

        ucChartNew()
        {
            this.InitializeComponent();
        }

        public ucChartNew(FrmMain _fmain)
        {
            // This must run first, because every later statement touches controls that
            // InitializeComponent creates.
            this.InitializeComponent();
            panelControl3.Visible = false;
            // The height is fixed at 65 px while the panel is hidden. MoveDiagAdjustPanel later
            // re-parents this same panel between the KOSPI and KOSDAQ sides.
            panelControl3.Size = new Size(panelControl3.Width, 65);
            Setup매매설정버튼();
            Setup매매EditPanel();
            Setup알람설정버튼();
            Setup알람EditPanel();
            CreateDiagonalAdjustButtons();
            fmain = _fmain;
            // This replaces the empty DataTable from the property initializer. The grid is bound
            // to this exact instance, so rows changed in the table show in lineGgrid without
            // rebinding.
            lineTable = MySocket.GetLineTable();
            lineGgrid.DataSource = lineTable;
            // These are static events, so each one keeps a reference to this control until it is
            // detached. The Disposed handler below detaches the GlobalCurrent date and line events
            // and the two AlarmOperation events; Dispose(bool) (ucChartNew.ExportAndBookmarks.cs) detaches the rest.
            _fmain.thisReady += _fmain_thisReady1;
            ClassEbest.EbestChartReceive8412 += ClassEbest_EbestChartReceive8412;
            ClassEbest.EbestChartReceive8410 += ClassEbest_EbestChartReceive8410;
            GlobalCurrent.CurrentJmcodeChanged += ClassCurrent_CurrentJmcodeChanged;
            GlobalCurrent.FmDateSelected += OnFmDateSelected;
            GlobalCurrent.추출차트라인변경 += OnChoochoolChartLineChanged;
            GlobalCurrent.분봉추출라인변경 += OnMinChoochoolLineChanged;
            AlarmOperation.알람변경됨 += On알람외부변경;
            AlarmOperation.알람삭제됨 += On알람외부변경;
            // The lambda captures this control. Because it is attached to the control's own
            // Disposed event, it creates no outside reference that would keep the control alive.
            this.Disposed += (s, e) =>
            {
                GlobalCurrent.FmDateSelected -= OnFmDateSelected;
                GlobalCurrent.추출차트라인변경 -= OnChoochoolChartLineChanged;
                GlobalCurrent.분봉추출라인변경 -= OnMinChoochoolLineChanged;
                AlarmOperation.알람변경됨 -= On알람외부변경;
                AlarmOperation.알람삭제됨 -= On알람외부변경;
            };
            ClassEbest.EbestJisuUpdated += OnJisuUpdated;
            // OnJisuUpdated is attached on the line before this call, so anything ReplayJisu
            // raises through EbestJisuUpdated already reaches this control.
            ClassEbest.ReplayJisu();
            ClassEbest.EbestJisuMinuteUpdated += OnJisuMinuteReceived;
            MySocket.OnLineNotify += OnLineNotifyReceived;
            GlobalSetting.ColorsChanged += GlobalSetting_ColorsChanged;

            // A WinForms timer ticks on the UI thread, so RealChartTimer_Tick can touch the plots
            // and fields directly without Invoke. It runs every 300 ms for the life of the
            // control.
            _realChartTimer = new System.Windows.Forms.Timer() { Interval = 300 };
            _realChartTimer.Tick += RealChartTimer_Tick;
            _realChartTimer.Start();

            // A second UI-thread timer ticks once per second and starts at once.
            _tokenTimer = new System.Windows.Forms.Timer() { Interval = 1000 };
            _tokenTimer.Tick += TokenTimer_Tick;
            _tokenTimer.Start();

            // 차트 요청 재시도 (RequestChart 가 막힐 때만 켜진다)
            _chartRetryTimer = new System.Windows.Forms.Timer() { Interval = 250 };
            // This timer is one-shot: the handler stops it before calling
            // RequestChart(_chartRetryNext), so each Start yields at most one retry. It is created
            // stopped.
            _chartRetryTimer.Tick += (s, ev) => { _chartRetryTimer.Stop(); RequestChart(_chartRetryNext); };

            // The info panel is created in code, not in the designer, and fills pnlTop2.
            ucJmInfor jmInfor = new ucJmInfor();
            pnlTop2.Controls.Add(jmInfor);
            jmInfor.Dock = DockStyle.Fill;

            상승사유리스트 = new List<SReasonInfo>();
            SetBookmark();
            txtJmCode.Focus();
            // The date and _dateEditAutoDate are set before EditValueChanged is attached, so this
            // initial assignment does not run dateEdit1_EditValueChanged. DateTime.Today holds
            // only the date part, while the editor gets the current time.
            dateEdit1.DateTime = DateTime.Now;
            _dateEditAutoDate = DateTime.Today;
            dateEdit1.EditValueChanged += dateEdit1_EditValueChanged;

            // With ScottPlot's built-in pan and zoom disabled, the handlers attached below are the
            // only way the mouse changes either plot.
            formsPlotPrice.UserInputProcessor.IsEnabled = false;
            formsPlotVolume.UserInputProcessor.IsEnabled = false;
            formsPlotPrice.MouseMove += FormsPlotPrice_MouseMove;
            formsPlotPrice.MouseDown += FormsPlotPrice_MouseDown;
            formsPlotPrice.MouseUp += FormsPlotPrice_MouseUp;
            formsPlotPrice.MouseWheel += FormsPlotPrice_MouseWheel;
            formsPlotPrice.MouseEnter += FormsPlotPrice_MouseEnter;
            formsPlotPrice.MouseLeave += FormsPlotPrice_MouseLeave;
            formsPlotPrice.DoubleClick += FormsPlotPrice_DoubleClick;
            // The volume plot shares the price plot's wheel, enter and leave handlers, so the
            // wheel behaves the same over either plot. Move, down and up keep separate handlers.
            formsPlotVolume.MouseWheel += FormsPlotPrice_MouseWheel;
            formsPlotVolume.MouseMove += FormsPlotVolume_MouseMove;
            formsPlotVolume.MouseDown += FormsPlotVolume_MouseDown;
            formsPlotVolume.MouseUp += FormsPlotVolume_MouseUp;
            formsPlotVolume.MouseEnter += FormsPlotPrice_MouseEnter;
            formsPlotVolume.MouseLeave += FormsPlotPrice_MouseLeave;

            pnlCurrent.Visible = false;
            lblJisu.Click += (s, ev) => BtnJisuChart_Click(s, ev);
            lblJisu.Cursor = Cursors.Hand;
            // The index label is overwritten with a notice for this broker type, or when the index
            // resource file is absent. Otherwise it keeps its designer text. Only the missing-file
            // case is logged.
            if (Broker.Current is YujinBroker)
            {
                lblJisu.Text = "유진 지수TR(sttick) 미구현입니다.";
            }
            else if (!File.Exists("C:\\LS_SEC\\xingAPI\\Res\\t8429.res"))
            {
                lblJisu.Text = "T8429파일이 없습니다.";
                MyLog.AddLogMM("[지수] C:\\LS_SEC\\xingAPI\\Res\\t8429.res 없음 — 지수 표시 불가(6/29 신설 res, 수동 배치 후 재시작 필요)");
            }

            // A double-click on the volume plot enters index minute mode only in index chart mode,
            // when not already in minute mode, and when no diagonal is being drawn. The "as" cast
            // gives null for a non-mouse event, and that null is passed on.
            formsPlotVolume.DoubleClick += (s, ev) =>
            {
                if (_jisuChartMode && !_jisuMinuteMode && !사선그리는중)
                    TryEnterJisuMinute(formsPlotVolume, ev as MouseEventArgs);
            };
            // btnDay gets this extra handler; it leaves index minute mode only when both index
            // flags are set, and does nothing for a stock chart.
            btnDay.Click += (s, ev) =>
            {
                if (_jisuChartMode && _jisuMinuteMode)
                    ExitJisuMinuteMode();
            };
            // In index chart mode btnMin always requests minute data for dateEdit1's date, even
            // when minute mode is already on, so pressing it again reloads.
            btnMin.Click += (s, ev) =>
            {
                if (_jisuChartMode)
                    RequestJisuMinute(dateEdit1.DateTime);
            };
            // Leaving the control drops any half-started diagonal, so mouse input elsewhere cannot
            // finish one.
            this.Leave += (s, ev) => CancelDiagonalMode();

            // These backgrounds show through as the grid color. GlobalSetting_ColorsChanged
            // reapplies them when colors change.
            splitChart.BackColor = GlobalSetting.ColorChartGrid;
            splitContainerControlLineSognal.BackColor = GlobalSetting.ColorChartGrid;
        }

        FrmMain fmain;
        ucTradingEdit _tradingEdit;          // 매매설정 EditPanel
        ucAlarmEdit _alarmEdit;              // 알람설정 EditPanel

        private JM curJm { get; set; }
        private bool onlyJoogi { get; set; }
        private bool onlyToday { get; set; }
        private List<SReasonInfo> 상승사유리스트 { get; set; }
        private bool 휠사용중 { get; set; }
        /// <summary>
        /// This default is replaced in the constructor by the table from MySocket.GetLineTable().
        /// </summary>
        private DataTable lineTable { get; set; } = new DataTable();

        private DataTable chartDt { get; set; } = TableHelper.CreateChartTable();
        /// <summary>
        /// A placeholder code held until a real code is chosen.
        /// </summary>
        public string currentJmCode { get; set; } = "000000";
        private double sanghanga = 0;

        private string chart_cts_date;
        private string chart_cts_time;
        string joogiStr = "일";
        int joogiInt = 2;   // 1:분,  2:일,   3:주,  4:월
        int joogiMin = 1;   // 분봉 간격(분): 1, 5, 10, 30, 60 …

        double chart_Max = 0;
        double chart_Min = 0;
        double chart_MaxJdVol = 0;
        private bool logScaleCheck { get; set; } = true;
        private bool allScaleCheck { get; set; } = true;

        private bool isDispLine { get; set; } = true;
        private bool isDispDiagonal { get; set; } = true;

        /// <summary>
        /// -1 is outside the 1–4 period codes used by joogiInt, so it cannot equal any real period.
        /// </summary>
        private int _chartExpectJoogi = -1;

        private DateTime? _pendingFmDate;
        private string _pendingFmCode;

        // 일봉 기본 조회 건수
        private const string DEFAULT_DAILY_CNT = "1000";
        private const string FM_DAILY_CNT = "2000";

        private DateTime _dateEditAutoDate;

        private bool _dateAutoRolling = false;

        private System.Windows.Forms.Timer _chartRetryTimer;
        /// <summary>
        /// This is the argument the retry timer passes back to RequestChart when it fires.
        /// </summary>
        private bool _chartRetryNext;
        private string _pendingChartCode;
        private bool sjCheck;

        private string[] scatterlabel;

        private bool _jisuChartMode = false;
        private bool _jisuDiagOnKosdaq = false;
        private bool _jisuChartPending = false;

        private bool _jisuMinuteMode = false;
        private DateTime _jisuMinuteDate = DateTime.MinValue;
        private DateTime[] _jminKospiDates, _jminKosdaqDates;
        private double[] _jminKospiOpen, _jminKospiHigh, _jminKospiLow, _jminKospiClose;
        private double[] _jminKosdaqOpen, _jminKosdaqHigh, _jminKosdaqLow, _jminKosdaqClose;
        private bool _jminKospiReady = false, _jminKosdaqReady = false;

        private bool _isAppendingData = false;
        private int _prevTotalCnt;
        private int _prevScrollVal;
        private int _fullCapacity;

        private DateTime[] FullTime;
        private double[] FullOpen;
        private double[] FullHigh;
        private double[] FullLow;
        private double[] FullClose;
        private double[] FullVol;
        private double[] FullValue;

        private DateTime[] viewTime;
        private System.Windows.Forms.Timer _realChartTimer;
        private System.Windows.Forms.Timer _tokenTimer;
        private bool _realChartPending = false;
        private int _dataVersion = 0;
        private double _realMinuteHigh = 0;
        private string _realMinuteCode;
        private Stopwatch _swChart = new Stopwatch();
        private Dictionary<DateTime, string> sjDic = new Dictionary<DateTime, string>();
        private double[] viewHi;
        private double[] viewLo;
        private double[] viewOp;
        private double[] viewCl;
        private double[] viewVo;
        private double[] viewSj;
        bool hasFinishedInitial = false;

        private int _viewStartIndex;
        private int _viewEndIndex;
        private int _viewExtraPoints;
        private double _currentYMin;
        private double _currentYMax;

        /// <summary>
        /// The four values are the lowest single bits of sj64, listed high to low. A flag word of
        /// 0x0000_0006, for example, contains 0x4 (액면분할) and 0x2 (배당락).
        /// </summary>
        List<int> ohlcSjArray = new List<int>() { 8, 4, 2, 1 }; // 1:권리락, 2:배당락, 4:액면분할, 8:액면병합

        /// <summary>
        /// These are the six single bits 0x1 through 0x20, the same values as the first six keys of
        /// sjReasonDic.
        /// </summary>
        List<long> fineList = new List<long>() { 0x0000_0001, 0x0000_0002, 0x0000_0004, 0x0000_0008, 0x0000_0010, 0x0000_0020 };
        /// <summary>
        /// There are 21 single-bit masks in descending order, exactly the key set of sjReasonDic. A
        /// flag word such as 0x0000_0202 is matched bit by bit against them: 0x200 (거래정지) and 0x002
        /// (배당락).
        /// </summary>
        long[] sj64 =
        {
            0x8000_0000, //21, 불성실공시종목
            0x0800_0000, //20, 뮤추얼펀드
            0x0100_0000, //19, 정리매매종목
            0x0080_0000, //18, ETF종목
            0x0020_0000, //17, 증거금100%
            0x0008_0000, //16, 종가범위연장
            0x0004_0000, //15, 시가범위연장
            0x0002_0000, //14, 권리중간배당락
            0x0001_0000, //13, 중간배당락
            0x0000_8000, //12, CB발동예고
            0x0000_4000, //11, 우선주
            0x0000_1000, //10, 기준가조정
            0x0000_0200, //09, 거래정지
            0x0000_0100, //08, 투자경고
            0x0000_0080, //07, 관리
            0x0000_0020, //06, 기업분할
            0x0000_0010, //05, 주식병합
            0x0000_0008, //04, 액면병합
            0x0000_0004, //03, 액면분할
            0x0000_0002, //02, 배당락
            0x0000_0001  //01, 권리락
            };
        /// <summary>
        /// Each key is one bit, so looking up a combined flag word directly finds nothing. The word
        /// has to be split into single bits, for example with sj64, before its reasons can be read.
        /// </summary>
        Dictionary<long, string> sjReasonDic = new Dictionary<long, string>()
        {
            {0x0000_0001, "권리락"},
            {0x0000_0002, "배당락"},
            {0x0000_0004, "액면분할"},
            {0x0000_0008, "액면병합"},
            {0x0000_0010, "주식병합"},
            {0x0000_0020, "기업분할"},
            {0x0000_0080, "관리"},
            {0x0000_0100, "투자경고"},
            {0x0000_0200, "거래정지"},
            {0x0000_1000, "기준가조정"},
            {0x0000_4000, "우선주"},
            {0x0000_8000, "CB발동예고"},
            {0x0001_0000, "중간배당락"},
            {0x0002_0000, "권리중간배당락"},
            {0x0004_0000, "시가범위연장"},
            {0x0008_0000, "종가범위연장"},
            {0x0020_0000, "증거금100%"},
            {0x0080_0000, "ETF종목"},
            {0x0100_0000, "정리매매종목"},
            {0x0800_0000, "뮤추얼펀드"},
            {0x8000_0000, "불성실공시종목"}

        };

        /// <summary>
        /// All three cache keys start at -1. _dataVersion starts at 0, and -1 is assumed to be
        /// outside real start and duration values, so the first comparison never matches.
        /// </summary>
        private int _lastSliceStart = -1;
        private int _lastSliceDuration = -1;
        private int _lastSliceDataVersion = -1;

        private DateTime _realMinuteCandleStart = DateTime.MinValue;
        /// <summary>
        /// The low starts at double.MaxValue and _realMinuteHigh at 0, so the first positive price
        /// becomes both the new low and the new high.
        /// </summary>
        private double _realMinuteLow = double.MaxValue;

        private string[] _jisuPend;   // {kospi, kosdaq}

        int extraPoints = 20;
        /// <summary>
        /// The label for a month is monStr[month - 1]; for example, month 12 maps to "12".
        /// </summary>
        string[] monStr = new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12" };

        int yUnitValue = 1000;
        /// <summary>
        /// Every factor is 1, so multiplying by any entry leaves a value unchanged.
        /// </summary>
        private readonly double[] yScaleDownFactors = { 1, 1, 1, 1, 1 };
        private DiagonalItem 선택된사선 = null;
        private int 사선시작X = 0, 사선시작Y = 0, 사선끝X = 0, 사선끝Y = 0;
        private bool _chartDragging = false;
        private int _dragStartX;
        private int _dragStartScrollVal;
        /// <summary>
        /// int.MinValue can never be a valid array index, so it marks a failed date search without
        /// clashing with 0 or -1.
        /// </summary>
        private const int FIND_DATE_FAIL = int.MinValue;
        /// <summary>
        /// These bound the custom moving-average input: a period of at most 500 and at most 3
        /// custom averages.
        /// </summary>
        private const int MA_CUSTOM_MAX_PERIOD = 500;
        private const int MA_CUSTOM_MAX_COUNT = 3;
        private List<double> 마크리스트 = new List<double>();
        private int _lastCrosshairX = -1, _lastCrosshairY = -1;

        private List<DiagonalItem> diagonalList = new List<DiagonalItem>();
        private int currentYpixel { get; set; } = -1;
        private int hLineThickness { get; set; } = 1;
        private int diagonalThickness { get; set; } = 1;
        private int _jisuTotalCnt = 0;
        // ─── 지수 분봉 ───
        private const string KOSPI_CODE = "JS0001";
        private const string KOSDAQ_CODE = "JS1001";
        private List<DiagonalItem> _jisuDiagKospi = new List<DiagonalItem>();
        private List<DiagonalItem> _jisuDiagKosdaq = new List<DiagonalItem>();
        private JM _savedJm;            // 지수 진입 시 보존한 개별종목 JM (종료 시 복원)
        private string _savedJmCode;    // 지수 진입 시 보존한 코드
        private JM _jisuJmKospi;
        private JM _jisuJmKosdaq;
        private DataTable _jisuLineTableKospi;
        private DataTable _jisuLineTableKosdaq;
        private RichTextBox _jisuReportBox;
        private int _savedSplitterPos = -1;   // 지수 진입 시 보존한 splitterPosition (원복용)

        private Panel _pnlKosdaqLine;         // 코스닥 선그리기 패널
        private Panel _pnlKosdaqDiag;         // 코스닥 사선 패널
        private TextEdit _txtAddLineKosdaq;
        private SimpleButton _btnRemoveLineKosdaq;
        private GridControl _lineGridKosdaq;
        private GridView _lineGridViewKosdaq;
        private LabelControl _lblKospiHeader;
        private CheckButton _btnDiagonalKosdaq;
        private SimpleButton _btnRemoveDiagonalKosdaq;

        private SplitFixedPanel _savedFixedPanel;

        private DateTime[] _jisuViewDatesKospi;
        private DateTime[] _jisuViewDatesKosdaq;

        private int _maxVisibleCount;

        private SimpleButton btn매매추가;
        private SimpleButton btn매매삭제;
        private SimpleButton btn매매수정;
        private Panel panel매매Header;

        private int 캔들너비 = 5; // 캔들 너비
        private int 라인영역px = 4*4; // 제로 라인 기준 상하픽셀
        /// <summary>
        /// -1 marks a pixel size that has not been computed yet, since a real area is never
        /// negative.
        /// </summary>
        private double _cachedLineAreaPx = -1;
        private double _drawnOpen, _drawnHigh, _drawnLow, _drawnClose;
        private readonly object _jisuPendLock = new object();
        /// <summary>
        /// -1 cannot equal a real count, so the first comparison always differs.
        /// </summary>
        private int _drawnCount = -1;
        /// <summary>
        /// NaN compares unequal to every value, including itself, so an equality check against
        /// these never matches before a real value is stored.
        /// </summary>
        private double _lastPullVol = double.NaN;
        private double _lastPullPrice = double.NaN;

        private bool _bookmarkMenuOpen = false;
        private bool _bookmarkMenuEverClosed = false;
        private int _bookmarkMenuClosedTick = 0;
        private readonly List<(int, string)> _bookmarkAnnotationItems = new List<(int, string)>();

        private Crosshair _crosshairPrice;
        private Crosshair _crosshairVolume;
        private InfoOverlay _infoOverlay;

        private System.Windows.Forms.Control _savedFocusControl = null;

        /// <summary>
        /// These are designer-generated fields. InitializeComponent creates them, so none may be
        /// used before it has run.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column2;
        private System.Windows.Forms.DataGridViewTextBoxColumn Colid;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column8;
        private System.Windows.Forms.DataGridViewTextBoxColumn ColThemaJm;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column5;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column6;
        private System.Windows.Forms.DataGridViewTextBoxColumn Column7;
        private DevExpress.XtraEditors.HScrollBar hScrollBar1;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private System.Windows.Forms.SplitContainer splitChart;
        private ScottPlot.WinForms.FormsPlot formsPlotPrice;
        private ScottPlot.WinForms.FormsPlot formsPlotVolume;
        private System.Windows.Forms.Label lblOhlcLegend;
        private System.Windows.Forms.Label lblDateBox;
        private DevExpress.XtraEditors.PanelControl panelControl2;
        private DevExpress.XtraEditors.CheckButton btnDay;
        private DevExpress.XtraEditors.CheckButton btnMin;
        private DevExpress.XtraEditors.CheckButton btnMonth;
        private DevExpress.XtraEditors.CheckButton btnWeek;
        private DevExpress.XtraEditors.CheckButton btn30s;
        private DevExpress.XtraEditors.CheckButton btnLineDisplay;
        private DevExpress.XtraEditors.CheckButton btnScaleY;
        private DevExpress.XtraEditors.CheckButton btnLogScale;
        private DevExpress.XtraEditors.TextEdit txtJmCode;
        private DevExpress.XtraEditors.DateEdit dateEdit1;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.SimpleButton btnDataPlus;
        private DevExpress.XtraEditors.SpinEdit intInputCntView;
        private DevExpress.XtraEditors.CheckButton btnMa5;
        private DevExpress.XtraEditors.SpinEdit intInputCnt;
        private DevExpress.XtraEditors.SpinEdit iptMin;
        private DevExpress.XtraEditors.CheckButton btnMa60;
        private DevExpress.XtraEditors.CheckButton btnMa20;
        private DevExpress.XtraEditors.LabelControl lblJmName;
        private DevExpress.Utils.DefaultToolTipController defaultToolTipController1;
        private DevExpress.XtraEditors.ListBoxControl lbxJm;
        private DevExpress.XtraGrid.GridControl lineGgrid;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView2;
        private DevExpress.XtraEditors.SplitContainerControl splitContainerControlLineSognal;
        private DevExpress.XtraGrid.Columns.GridColumn lineGridColValue;
        private DevExpress.XtraGrid.Columns.GridColumn lineGridColJoogi;
        private System.Windows.Forms.Panel pnlChart;
        private DevExpress.XtraBars.ToastNotifications.ToastNotificationsManager toastNotificationsManager1;
        private DevExpress.XtraEditors.MemoEdit lblTrade;
        private System.Windows.Forms.Panel panel알람Section;
        private System.Windows.Forms.Panel panel알람Header;
        private DevExpress.XtraEditors.LabelControl lbl알람Title;
        private DevExpress.XtraEditors.MemoEdit lblAlarm;
        private DevExpress.XtraEditors.SimpleButton btn알람추가;
        private DevExpress.XtraEditors.SimpleButton btn알람삭제;
        private DevExpress.XtraEditors.SimpleButton btn알람수정;
        private DevExpress.XtraEditors.CheckButton btnMa120;
        private DevExpress.XtraEditors.CheckButton btnMa240;
        private DevExpress.XtraEditors.CheckButton btnBollinger;
        private DevExpress.XtraEditors.PanelControl pnlCurrent;
        private DevExpress.XtraEditors.LabelControl lblCurrentClose;
        private DevExpress.XtraEditors.LabelControl lblCurrentLow;
        private DevExpress.XtraEditors.LabelControl lblCurrentHigh;
        private DevExpress.XtraEditors.LabelControl lblCurrentOpen;
        private DevExpress.XtraEditors.LabelControl lblCurrentDate;
        private DevExpress.XtraEditors.LabelControl lblCurrentSayoo;
        private DevExpress.XtraEditors.LabelControl lblCurrentOpenRate;
        private DevExpress.XtraEditors.LabelControl lblCurrentOpenPrice;
        private DevExpress.XtraEditors.LabelControl lblCurrentCloseRate;
        private DevExpress.XtraEditors.LabelControl lblCurrentLowRate;
        private DevExpress.XtraEditors.LabelControl lblCurrentHighRate;
        private DevExpress.XtraEditors.LabelControl lblCurrentClosePrice;
        private DevExpress.XtraEditors.LabelControl lblCurrentLowPrice;
        private DevExpress.XtraEditors.LabelControl lblCurrentHighPrice;
        private DevExpress.XtraEditors.ListBoxControl listBoxBookmark;
        private DevExpress.XtraEditors.CheckButton btnMa330;
        private DevExpress.XtraEditors.CheckButton btnMaQuestion;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private DevExpress.XtraEditors.CheckButton chkLineanghanga;
        private DevExpress.XtraEditors.CheckButton chkHtsFrom;
        private DevExpress.XtraEditors.CheckButton chkHtsTo;
        private DevExpress.XtraEditors.CheckButton chkTopFrm;
        private DevExpress.XtraEditors.SimpleButton btnScreenShot;
        private DevExpress.XtraEditors.CheckButton btnDiagonal;
        private DevExpress.XtraEditors.PanelControl panelControl3;
        private DevExpress.XtraEditors.CheckButton chkedBtnHadan;
        private DevExpress.XtraEditors.PanelControl panelControl4;
        private DevExpress.XtraEditors.SimpleButton btnAutoViewCnt;
        private DevExpress.XtraEditors.SimpleButton btnDwnLoadChartData;
        private DevExpress.XtraEditors.PanelControl pnlTop3;
        private DevExpress.XtraEditors.LabelControl lblJisu;
        private DevExpress.XtraEditors.SimpleButton btnSetting;
        private DevExpress.XtraEditors.PanelControl pnlTop1;
        private DevExpress.XtraEditors.PanelControl pnlTop2;
        private DevExpress.XtraEditors.CheckButton chkedBtnLeft;
        private DevExpress.XtraEditors.SimpleButton btnHadanDown;
        private DevExpress.XtraEditors.SimpleButton btnHadanUp;
        private DevExpress.XtraEditors.TextEdit txtAddLine;
        private DevExpress.XtraEditors.ComboBoxEdit cBoxJisu;
        private DevExpress.XtraEditors.PanelControl panelControl5;
        private DevExpress.XtraEditors.SimpleButton btnRemoveDiagonal;
        private DevExpress.XtraEditors.PanelControl panelControl6;
        private DevExpress.XtraEditors.SimpleButton btnRemoveLine;
        private DevExpress.XtraEditors.TextEdit spinMaQuestion2;
        private DevExpress.XtraEditors.SimpleButton btnYscaleDwn;

        /// <summary>
        /// This unchecks the stock diagonal button and, when it exists, the KOSDAQ one, which is
        /// built only for index mode and therefore may be null. It then clears 사선그리는중 directly, so
        /// the flag ends false whatever the buttons' CheckedChanged handlers do.
        /// </summary>
        private void CancelDiagonalMode()
        {
            if (btnDiagonal.Checked)
                btnDiagonal.Checked = false;
            if (_btnDiagonalKosdaq != null && _btnDiagonalKosdaq.Checked)
                _btnDiagonalKosdaq.Checked = false;
            사선그리는중 = false;
        }

        /// <summary>
        /// This can be raised from another thread and after the control is gone. It returns early
        /// when disposed and re-posts itself to the UI thread when InvokeRequired is true.
        /// </summary>
        private void GlobalSetting_ColorsChanged()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                // BeginInvoke throws if the handle is not created or is destroyed in the meantime.
                // The exception is swallowed, so that color change is simply not applied to this
                // control.
                try { BeginInvoke(new Action(GlobalSetting_ColorsChanged)); }
                catch { }
                return;
            }
            // Each step has its own try, so a failure setting one background still lets the other
            // background and the redraw run. The redraw uses the index drawer in index mode and
            // DrawChart otherwise.
            try { splitChart.BackColor = GlobalSetting.ColorChartGrid; }
            catch { }
            try { splitContainerControlLineSognal.BackColor = GlobalSetting.ColorChartGrid; }
            catch { }
            try { if (_jisuChartMode) DrawJisuFullChart(); else DrawChart(); }
            catch { }
        }

        // 사선 조정 패널을 코스피/코스닥 쪽으로 이동
        private void MoveDiagAdjustPanel(bool toKosdaq)
        {
            // This runs only in index mode and only after the KOSDAQ panels exist; otherwise the
            // panel stays where it is.
            if (!_jisuChartMode || _pnlKosdaqLine == null) return;

            var kospiPanel = splitContainerControlLineSognal.Panel1;
            // The panel is detached from its current parent first. It then re-docks at Top in
            // whichever container it joins.
            panelControl3.Parent?.Controls.Remove(panelControl3);
            panelControl3.Dock = DockStyle.Top;
            if (toKosdaq)
            {
                _pnlKosdaqLine.Controls.Add(panelControl3);
                // SetChildIndex gives the panel the z-order slot of _pnlKosdaqDiag, which decides
                // where a Top-docked control lands among its siblings. If that sibling is absent,
                // IndexOf returns -1 and SetChildIndex moves the panel to the end.
                _pnlKosdaqLine.Controls.SetChildIndex(panelControl3, _pnlKosdaqLine.Controls.IndexOf(_pnlKosdaqDiag));
                return;
            }
            kospiPanel.Controls.Add(panelControl3);
            // On the KOSPI side the panel takes the z-order slot of panelControl6 inside
            // splitContainerControlLineSognal.Panel1.
            kospiPanel.Controls.SetChildIndex(panelControl3, kospiPanel.Controls.IndexOf(panelControl6));
        }

        private void txtJmCode_TextChanged(object sender, EventArgs e)
        {
            // Text changes made in code, while the editor is inactive, are ignored, so setting
            // txtJmCode programmatically never opens the list.
            if (!txtJmCode.IsEditorActive) return;

            string keyword = txtJmCode.Text.Trim();
            // An empty or all-space entry returns before the list is touched, leaving it as it
            // was: neither hidden nor cleared.
            if (keyword.Length == 0) return;

            if (!lbxJm.Visible)
                lbxJm.Visible = true;

            // BeginUpdate and EndUpdate wrap the clear-and-refill, so the list repaints once
            // rather than once per added item.
            lbxJm.BeginUpdate();
            lbxJm.Items.Clear();
            DataRow[] rows = GlobalCurrent.종목타이핑검색(keyword);
            if (rows != null)
            {
                foreach (DataRow row in rows)
                {
                    // Rows whose gb is DBNull are skipped. Each remaining item reads as the code,
                    // one space, then the name.
                    if (row["gb"] != DBNull.Value)
                        lbxJm.Items.Add(row["code"].ToString() + " " + row["name"].ToString());
                }
                // The first match is preselected. If nothing matched, the list stays visible but
                // empty.
                if (lbxJm.Items.Count != 0)
                    lbxJm.SelectedIndex = 0;
            }
            lbxJm.EndUpdate();
        }
    }
}
