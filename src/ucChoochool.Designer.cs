// 추출 레이더(ucChoochool) 화면 구성: 위 = 일봉 추출 조작줄, 가운데 = 탭(오늘 · 예비 · 분봉 · 추출제외),
// 아래 = 명분 메모, 맨 아래 = 추출TEST 패널(devaccount 만 보임). Dispose(bool) 는 src/ucChoochool.Review.cs.
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraBars.Navigation;

namespace HEALER
{
    partial class ucChoochool
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();
            gridRadar = new GridControl(); dgvRadar = new GridView();
            colRadar_라벨 = new GridColumn(); colRadar_저항선 = new GridColumn(); colRadar_시총 = new GridColumn(); colRadar_종목명 = new GridColumn(); gridColumn13 = new GridColumn(); colRadar_검수 = new GridColumn();
            gridControl2 = new GridControl(); dgvRadar2 = new GridView();
            colRadar2_라벨 = new GridColumn(); colRadar2_저항선 = new GridColumn(); colRadar2_거리 = new GridColumn(); colRadar2_종목명 = new GridColumn(); gridColumn14 = new GridColumn();
            gridControlRadarMin = new GridControl(); dgvRadarMin = new GridView();
            colRadarMin_라벨 = new GridColumn(); colRadarMin_저항선 = new GridColumn(); colRadarMin_종목명 = new GridColumn(); gridColumn19 = new GridColumn();
            gridRadar_Test = new GridControl(); dgvRadar_Test = new GridView();
            colRadar_Test_날자 = new GridColumn(); colRadar_Test_라벨 = new GridColumn(); colRadar_Test_저항선 = new GridColumn(); colRadar_Test_거리 = new GridColumn(); colRadar_Test_종목명 = new GridColumn(); gridColumn15 = new GridColumn();
            gridControlExceptionJm = new GridControl(); gridViewExceptionJm = new GridView();
            colExep_종목코드 = new GridColumn(); colExep_종목명 = new GridColumn(); colExep_제한날짜 = new GridColumn();
            // gridRadar
            Grid(gridRadar, dgvRadar, "gridRadar", "dgvRadar");
            Col(dgvRadar, colRadar_라벨, "라벨", "라벨", 70, null);
            Col(dgvRadar, colRadar_저항선, "저항선", "저항선", 70, "#,0");
            Col(dgvRadar, colRadar_시총, "시총", "시총(억)", 70, "#,0");
            Col(dgvRadar, colRadar_종목명, "종목명", "종목명", 90, null);
            Col(dgvRadar, gridColumn13, "부합", "부합", 50, "0.0");
            Col(dgvRadar, colRadar_검수, "검수", "검수", 60, null);
            // gridControl2
            Grid(gridControl2, dgvRadar2, "gridControl2", "dgvRadar2");
            Col(dgvRadar2, colRadar2_라벨, "라벨", "라벨", 90, null);
            Col(dgvRadar2, colRadar2_저항선, "저항선", "저항선", 70, "#,0");
            Col(dgvRadar2, colRadar2_거리, "거리", "거리%", 55, "+0.0;-0.0;0.0");
            Col(dgvRadar2, colRadar2_종목명, "종목명", "종목명", 90, null);
            Col(dgvRadar2, gridColumn14, "부합", "부합", 50, "0.0");
            // gridControlRadarMin
            Grid(gridControlRadarMin, dgvRadarMin, "gridControlRadarMin", "dgvRadarMin");
            Col(dgvRadarMin, colRadarMin_라벨, "라벨", "라벨", 70, null);
            Col(dgvRadarMin, colRadarMin_저항선, "저항선", "저항선", 70, "#,0");
            Col(dgvRadarMin, colRadarMin_종목명, "종목명", "종목명", 90, null);
            Col(dgvRadarMin, gridColumn19, "부합", "부합", 50, "0.0");
            // gridRadar_Test
            Grid(gridRadar_Test, dgvRadar_Test, "gridRadar_Test", "dgvRadar_Test");
            Col(dgvRadar_Test, colRadar_Test_날자, "날자", "날자", 75, "yyyy-MM-dd");
            Col(dgvRadar_Test, colRadar_Test_라벨, "라벨", "라벨", 80, null);
            Col(dgvRadar_Test, colRadar_Test_저항선, "저항선", "저항선", 70, "#,0");
            Col(dgvRadar_Test, colRadar_Test_거리, "거리", "거리%", 55, "+0.0;-0.0;0.0");
            Col(dgvRadar_Test, colRadar_Test_종목명, "종목명", "종목명", 90, null);
            Col(dgvRadar_Test, gridColumn15, "부합", "부합", 50, "0.0");
            // gridControlExceptionJm
            Grid(gridControlExceptionJm, gridViewExceptionJm, "gridControlExceptionJm", "gridViewExceptionJm");
            Col(gridViewExceptionJm, colExep_종목코드, "종목코드", "코드", 60, null);
            Col(gridViewExceptionJm, colExep_종목명, "종목명", "종목명", 90, null);
            Col(gridViewExceptionJm, colExep_제한날짜, "제한날짜", "제한날짜", 80, "yyyy-MM-dd");
            btnStart = new SimpleButton(); btnStartYesterday = new SimpleButton(); btnUpDown = new SimpleButton(); btnMinAutoExtract = new SimpleButton();
            btnSetting = new SimpleButton(); btnStart_Min = new SimpleButton(); btnUpDown_Min = new SimpleButton(); btnMinAutoExtract_Min = new SimpleButton();
            btnSetDispMin = new SimpleButton(); btnStart_Test = new SimpleButton(); btnUpDown_Test = new SimpleButton(); btnPre_Test = new SimpleButton();
            btnNext_Test = new SimpleButton();
            chkTimer = new CheckEdit(); chkSound = new CheckEdit(); chkChooChoolLine = new CheckEdit(); chkLlmReview = new CheckEdit();
            chkResistanceLine = new CheckEdit(); chkSichong = new CheckEdit(); chkCoincidence = new CheckEdit(); chkInspection = new CheckEdit();
            chkTimer_Min = new CheckEdit(); chkSound_Min = new CheckEdit(); chkChooChoolLine_Min = new CheckEdit(); chkResistanceLine_Min = new CheckEdit();
            chkDistance_Min = new CheckEdit(); chkCoincidence_Min = new CheckEdit(); chkInspection_Min = new CheckEdit();
            spinIDX = new SpinEdit(); spinSichongLimit = new SpinEdit(); spinSichongLimit_Min = new SpinEdit(); spinGuraedaegumLimit_Min = new SpinEdit();
            spinSichongLimit_Test = new SpinEdit(); spinIDX_Test = new SpinEdit();
            txtMinAutoExtract = new TextEdit(); txtMinAutoExtract_Min = new TextEdit(); txtDate_Test = new TextEdit();
            lblTotal = new LabelControl(); lblCount = new LabelControl(); lblMinAutoExtract = new LabelControl(); lblCount_MIn = new LabelControl();
            lblMinAutoExtract_Min = new LabelControl(); lblTotal_Test = new LabelControl(); lblCount_Test = new LabelControl();
            panelTop = new Panel { Name = "panelTop", Dock = DockStyle.Top, Height = 84 };
            Put(panelTop, btnStart, "btnStart", 4, 4, 72, "오늘 추출");
            Put(panelTop, btnStartYesterday, "btnStartYesterday", 80, 4, 72, "어제 추출");
            Put(panelTop, spinIDX, "spinIDX", 156, 4, 60);
            Put(panelTop, lblTotal, "lblTotal", 220, 4, 50, "/ 0");
            Put(panelTop, lblCount, "lblCount", 274, 4, 60, "0");
            Put(panelTop, btnUpDown, "btnUpDown", 338, 4, 40, "이상");
            Put(panelTop, spinSichongLimit, "spinSichongLimit", 382, 4, 70);
            Put(panelTop, btnSetting, "btnSetting", 456, 4, 44, "설정");
            Put(panelTop, chkTimer, "chkTimer", 4, 30, 50, "자동");
            Put(panelTop, txtMinAutoExtract, "txtMinAutoExtract", 58, 30, 40);
            Put(panelTop, btnMinAutoExtract, "btnMinAutoExtract", 102, 30, 40, "적용");
            Put(panelTop, lblMinAutoExtract, "lblMinAutoExtract", 146, 30, 60, "분 마다");
            Put(panelTop, chkSound, "chkSound", 210, 30, 50, "소리");
            Put(panelTop, chkChooChoolLine, "chkChooChoolLine", 264, 30, 50, "라인");
            Put(panelTop, chkLlmReview, "chkLlmReview", 318, 30, 72, "LLM검수");
            Put(panelTop, chkResistanceLine, "chkResistanceLine", 4, 56, 62, "저항선");
            Put(panelTop, chkSichong, "chkSichong", 70, 56, 50, "시총");
            Put(panelTop, chkCoincidence, "chkCoincidence", 124, 56, 50, "부합");
            Put(panelTop, chkInspection, "chkInspection", 178, 56, 50, "검수");
            panelTopMin = new Panel { Name = "panelTopMin", Dock = DockStyle.Top, Height = 84 };
            Put(panelTopMin, btnStart_Min, "btnStart_Min", 4, 4, 60, "추출");
            Put(panelTopMin, lblCount_MIn, "lblCount_MIn", 68, 4, 60, "0");
            Put(panelTopMin, btnUpDown_Min, "btnUpDown_Min", 132, 4, 40, "이상");
            Put(panelTopMin, spinSichongLimit_Min, "spinSichongLimit_Min", 176, 4, 70);
            Put(panelTopMin, spinGuraedaegumLimit_Min, "spinGuraedaegumLimit_Min", 250, 4, 60);
            Put(panelTopMin, btnSetDispMin, "btnSetDispMin", 314, 4, 44, "표시");
            Put(panelTopMin, chkTimer_Min, "chkTimer_Min", 4, 30, 50, "자동");
            Put(panelTopMin, txtMinAutoExtract_Min, "txtMinAutoExtract_Min", 58, 30, 40);
            Put(panelTopMin, btnMinAutoExtract_Min, "btnMinAutoExtract_Min", 102, 30, 40, "적용");
            Put(panelTopMin, lblMinAutoExtract_Min, "lblMinAutoExtract_Min", 146, 30, 60, "분 마다");
            Put(panelTopMin, chkSound_Min, "chkSound_Min", 210, 30, 50, "소리");
            Put(panelTopMin, chkChooChoolLine_Min, "chkChooChoolLine_Min", 264, 30, 50, "라인");
            Put(panelTopMin, chkResistanceLine_Min, "chkResistanceLine_Min", 4, 56, 62, "저항선");
            Put(panelTopMin, chkDistance_Min, "chkDistance_Min", 70, 56, 50, "거리");
            Put(panelTopMin, chkCoincidence_Min, "chkCoincidence_Min", 124, 56, 50, "부합");
            Put(panelTopMin, chkInspection_Min, "chkInspection_Min", 178, 56, 50, "검수");
            panelTopTest = new Panel { Name = "panelTopTest", Dock = DockStyle.Top, Height = 58 };
            Put(panelTopTest, txtDate_Test, "txtDate_Test", 4, 4, 70);
            Put(panelTopTest, btnPre_Test, "btnPre_Test", 78, 4, 28, "◀");
            Put(panelTopTest, btnNext_Test, "btnNext_Test", 110, 4, 28, "▶");
            Put(panelTopTest, btnStart_Test, "btnStart_Test", 142, 4, 56, "추출");
            Put(panelTopTest, btnUpDown_Test, "btnUpDown_Test", 202, 4, 40, "이상");
            Put(panelTopTest, spinSichongLimit_Test, "spinSichongLimit_Test", 246, 4, 70);
            Put(panelTopTest, spinIDX_Test, "spinIDX_Test", 4, 30, 60);
            Put(panelTopTest, lblTotal_Test, "lblTotal_Test", 68, 30, 50, "/ 0");
            Put(panelTopTest, lblCount_Test, "lblCount_Test", 122, 30, 80, "0");
            spinIDX.Properties.ReadOnly = true; spinIDX_Test.Properties.ReadOnly = true;
            spinSichongLimit.Properties.MaxValue = 1000000M;
            spinSichongLimit_Min.Properties.MaxValue = 1000000M;
            spinGuraedaegumLimit_Min.Properties.MaxValue = 1000000M;
            spinSichongLimit_Test.Properties.MaxValue = 1000000M;
            foreach (var sp in new[] { spinIDX, spinIDX_Test, spinSichongLimit, spinSichongLimit_Min, spinSichongLimit_Test }) sp.Properties.IsFloatValue = false;
            memoEditMyungbun = new MemoEdit { Name = "memoEditMyungbun", Dock = DockStyle.Bottom, Height = 220 };
            memoEditMyungbun.Properties.ReadOnly = true;
            // 탭: 오늘 · 예비 N · 분봉 · 추출제외
            tabPane1 = new TabPane { Name = "tabPane1", Dock = DockStyle.Fill };
            tabNavigationPage1 = new TabNavigationPage { Name = "tabNavigationPage1", Caption = "오늘" };
            tabNavigationPage3 = new TabNavigationPage { Name = "tabNavigationPage3", Caption = "예비" };
            tabNavigationPage2 = new TabNavigationPage { Name = "tabNavigationPage2", Caption = "분봉" };
            tabNavigationPage4 = new TabNavigationPage { Name = "tabNavigationPage4", Caption = "추출제외" };
            tabNavigationPage1.Controls.Add(gridRadar);
            tabNavigationPage3.Controls.Add(gridControl2);
            tabNavigationPage2.Controls.Add(gridControlRadarMin); tabNavigationPage2.Controls.Add(panelTopMin);
            tabNavigationPage4.Controls.Add(gridControlExceptionJm);
            foreach (var pg in new[] { tabNavigationPage1, tabNavigationPage3, tabNavigationPage2, tabNavigationPage4 }) { tabPane1.Controls.Add(pg); tabPane1.Pages.Add(pg); }
            tabPane1.SelectedPage = tabNavigationPage1;
            sidePanelTest = new SidePanel { Name = "sidePanelTest", Dock = DockStyle.Bottom, Height = 260 };
            sidePanelTest.Controls.Add(gridRadar_Test); sidePanelTest.Controls.Add(panelTopTest);
            Controls.Add(tabPane1); Controls.Add(memoEditMyungbun); Controls.Add(panelTop); Controls.Add(sidePanelTest);
            Name = "ucChoochool";
            Size = new Size(560, 760);
            ResumeLayout(false);
        }

        private static void Grid(GridControl g, GridView v, string name, string viewName)
        {
            g.Name = name; g.Dock = DockStyle.Fill; g.MainView = v; g.ViewCollection.Add(v);
            v.GridControl = g; v.Name = viewName;
            v.OptionsBehavior.Editable = false; v.OptionsView.ShowGroupPanel = false; v.OptionsView.ShowIndicator = false;
        }

        // 칼럼 — fmt 가 yyyy 를 품으면 날짜, 아니면 숫자 서식
        private static void Col(GridView v, GridColumn c, string field, string caption, int width, string fmt)
        {
            c.FieldName = field; c.Caption = caption; c.Name = v.Name + "_" + field; c.Width = width;
            if (fmt != null)
            {
                c.DisplayFormat.FormatType = fmt.Contains("yyyy") ? DevExpress.Utils.FormatType.DateTime : DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = fmt;
            }
            v.Columns.Add(c);
            c.Visible = true;
        }

        private static void Put(Control parent, Control c, string name, int x, int y, int width, string text = null)
        {
            c.Name = name; c.Location = new Point(x, y); c.Size = new Size(width, 22);
            if (text != null) c.Text = text;
            parent.Controls.Add(c);
        }

        private GridControl gridRadar;
        private GridView dgvRadar;
        private GridControl gridControl2;
        private GridView dgvRadar2;
        private GridControl gridControlRadarMin;
        private GridView dgvRadarMin;
        private GridControl gridRadar_Test;
        private GridView dgvRadar_Test;
        private GridControl gridControlExceptionJm;
        private GridView gridViewExceptionJm;
        private GridColumn colRadar_라벨, colRadar_저항선, colRadar_시총, colRadar_종목명, gridColumn13, colRadar_검수;
        private GridColumn colRadar2_라벨, colRadar2_저항선, colRadar2_거리, colRadar2_종목명, gridColumn14, colRadarMin_라벨;
        private GridColumn colRadarMin_저항선, colRadarMin_종목명, gridColumn19, colRadar_Test_날자, colRadar_Test_라벨, colRadar_Test_저항선;
        private GridColumn colRadar_Test_거리, colRadar_Test_종목명, gridColumn15, colExep_종목코드, colExep_종목명, colExep_제한날짜;
        private SimpleButton btnStart, btnStartYesterday, btnUpDown, btnMinAutoExtract, btnSetting;
        private SimpleButton btnStart_Min, btnUpDown_Min, btnMinAutoExtract_Min, btnSetDispMin, btnStart_Test;
        private SimpleButton btnUpDown_Test, btnPre_Test, btnNext_Test;
        private CheckEdit chkTimer, chkSound, chkChooChoolLine, chkLlmReview, chkResistanceLine;
        private CheckEdit chkSichong, chkCoincidence, chkInspection, chkTimer_Min, chkSound_Min;
        private CheckEdit chkChooChoolLine_Min, chkResistanceLine_Min, chkDistance_Min, chkCoincidence_Min, chkInspection_Min;
        private SpinEdit spinIDX, spinSichongLimit, spinSichongLimit_Min, spinGuraedaegumLimit_Min, spinSichongLimit_Test;
        private SpinEdit spinIDX_Test;
        private TextEdit txtMinAutoExtract, txtMinAutoExtract_Min, txtDate_Test;
        private LabelControl lblTotal, lblCount, lblMinAutoExtract, lblCount_MIn, lblMinAutoExtract_Min;
        private LabelControl lblTotal_Test, lblCount_Test;
        private MemoEdit memoEditMyungbun;
        private TabPane tabPane1;
        private TabNavigationPage tabNavigationPage1, tabNavigationPage3, tabNavigationPage2, tabNavigationPage4;
        private SidePanel sidePanelTest;
        private Panel panelTop, panelTopMin, panelTopTest;
    }
}
