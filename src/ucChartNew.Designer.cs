using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    // Dispose(bool) 와 components 선언은 ucChartNew.ExportAndBookmarks.cs / ucChartNew.cs 에 있다.
    public partial class ucChartNew
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pnlTop1 = new PanelControl();
            this.pnlTop2 = new PanelControl();
            this.pnlTop3 = new PanelControl();
            this.txtJmCode = new TextEdit();
            this.lblJmName = new LabelControl();
            this.btnDay = new CheckButton();
            this.btnWeek = new CheckButton();
            this.btnMonth = new CheckButton();
            this.btnMin = new CheckButton();
            this.btn30s = new CheckButton();
            this.iptMin = new SpinEdit();
            this.dateEdit1 = new DateEdit();
            this.btnDataPlus = new SimpleButton();
            this.labelControl3 = new LabelControl();
            this.intInputCnt = new SpinEdit();
            this.labelControl4 = new LabelControl();
            this.intInputCntView = new SpinEdit();
            this.btnAutoViewCnt = new SimpleButton();
            this.btnLogScale = new CheckButton();
            this.btnScaleY = new CheckButton();
            this.btnYscaleDwn = new SimpleButton();
            this.btnLineDisplay = new CheckButton();
            this.btnMa5 = new CheckButton();
            this.btnMa20 = new CheckButton();
            this.btnMa60 = new CheckButton();
            this.btnMa120 = new CheckButton();
            this.btnMa240 = new CheckButton();
            this.btnMa330 = new CheckButton();
            this.btnMaQuestion = new CheckButton();
            this.spinMaQuestion2 = new TextEdit();
            this.btnBollinger = new CheckButton();
            this.chkLineanghanga = new CheckButton();
            this.cBoxJisu = new ComboBoxEdit();
            this.btnScreenShot = new SimpleButton();
            this.btnDwnLoadChartData = new SimpleButton();
            this.btnSetting = new SimpleButton();
            this.chkTopFrm = new CheckButton();
            this.chkHtsFrom = new CheckButton();
            this.chkHtsTo = new CheckButton();
            this.lblJisu = new LabelControl();
            this.flowLayoutPanel1 = new FlowLayoutPanel();
            this.splitContainerControlLineSognal = new SplitContainerControl();
            this.panelControl5 = new PanelControl();
            this.txtAddLine = new TextEdit();
            this.btnRemoveLine = new SimpleButton();
            this.panelControl6 = new PanelControl();
            this.btnDiagonal = new CheckButton();
            this.btnRemoveDiagonal = new SimpleButton();
            this.panelControl3 = new PanelControl();
            this.lineGgrid = new DevExpress.XtraGrid.GridControl();
            this.gridView2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lineGridColValue = new DevExpress.XtraGrid.Columns.GridColumn();
            this.lineGridColJoogi = new DevExpress.XtraGrid.Columns.GridColumn();
            this.panel알람Section = new Panel();
            this.panel알람Header = new Panel();
            this.lbl알람Title = new LabelControl();
            this.btn알람추가 = new SimpleButton();
            this.btn알람삭제 = new SimpleButton();
            this.btn알람수정 = new SimpleButton();
            this.lblAlarm = new MemoEdit();
            this.lblTrade = new MemoEdit();
            this.panelControl4 = new PanelControl();
            this.chkedBtnLeft = new CheckButton();
            this.chkedBtnHadan = new CheckButton();
            this.btnHadanUp = new SimpleButton();
            this.btnHadanDown = new SimpleButton();
            this.panelControl2 = new PanelControl();
            this.pnlChart = new Panel();
            this.splitChart = new SplitContainer();
            this.formsPlotPrice = new ScottPlot.WinForms.FormsPlot();
            this.formsPlotVolume = new ScottPlot.WinForms.FormsPlot();
            this.lblOhlcLegend = new Label();
            this.lblDateBox = new Label();
            this.panelControl1 = new PanelControl();
            this.hScrollBar1 = new DevExpress.XtraEditors.HScrollBar();
            this.lbxJm = new ListBoxControl();
            this.listBoxBookmark = new ListBoxControl();
            this.pnlCurrent = new PanelControl();
            this.lblCurrentDate = new LabelControl();
            this.lblCurrentOpen = new LabelControl();
            this.lblCurrentHigh = new LabelControl();
            this.lblCurrentLow = new LabelControl();
            this.lblCurrentClose = new LabelControl();
            this.lblCurrentOpenPrice = new LabelControl();
            this.lblCurrentHighPrice = new LabelControl();
            this.lblCurrentLowPrice = new LabelControl();
            this.lblCurrentClosePrice = new LabelControl();
            this.lblCurrentOpenRate = new LabelControl();
            this.lblCurrentHighRate = new LabelControl();
            this.lblCurrentLowRate = new LabelControl();
            this.lblCurrentCloseRate = new LabelControl();
            this.lblCurrentSayoo = new LabelControl();
            this.toastNotificationsManager1 = new DevExpress.XtraBars.ToastNotifications.ToastNotificationsManager(this.components);
            this.defaultToolTipController1 = new DevExpress.Utils.DefaultToolTipController(this.components);
            this.SuspendLayout();

            // ── pnlTop1: 종목 입력, 주기, 표시 개수, 지표/배율 토글, 도구 (두 줄) ──
            this.pnlTop1.Dock = DockStyle.Top;
            this.pnlTop1.Height = 54;
            this.pnlTop1.Name = "pnlTop1";
            int x = 2, y = 2;
            void Place(Control c, string name, string text, int w)
            {
                c.Name = name;
                if (text != null) c.Text = text;
                c.Location = new Point(x, y);
                c.Size = new Size(w, 24);
                x += w + 2;
                this.pnlTop1.Controls.Add(c);
            }
            Place(this.txtJmCode, "txtJmCode", null, 80);
            this.lblJmName.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblJmName.Appearance.Font = new Font("굴림", 10F, FontStyle.Bold);
            this.lblJmName.Appearance.Options.UseFont = true;
            Place(this.lblJmName, "lblJmName", "", 210);
            Place(this.btnDay, "btnDay", "일", 30);
            Place(this.btnWeek, "btnWeek", "주", 30);
            Place(this.btnMonth, "btnMonth", "월", 30);
            Place(this.btnMin, "btnMin", "분", 30);
            Place(this.btn30s, "btn30s", "30분", 40);
            this.btnDay.Checked = true;
            this.iptMin.Properties.MinValue = 1;
            this.iptMin.Properties.MaxValue = 120;
            this.iptMin.Properties.IsFloatValue = false;
            this.iptMin.Value = 1;
            Place(this.iptMin, "iptMin", null, 50);
            this.dateEdit1.Properties.MinValue = DateTime.Today.AddYears(-1);
            this.dateEdit1.Properties.MaxValue = DateTime.Today.AddDays(1).AddTicks(-1);
            Place(this.dateEdit1, "dateEdit1", null, 100);
            Place(this.btnDataPlus, "btnDataPlus", "+", 26);
            this.btnDataPlus.ToolTip = "과거 봉 더 받기";
            Place(this.labelControl3, "labelControl3", "전체", 28);
            this.intInputCnt.Properties.ReadOnly = true;
            this.intInputCnt.Properties.MaxValue = 100000;
            Place(this.intInputCnt, "intInputCnt", null, 64);
            Place(this.labelControl4, "labelControl4", "표시", 28);
            this.intInputCntView.Properties.MinValue = 1;
            this.intInputCntView.Properties.MaxValue = 100000;
            Place(this.intInputCntView, "intInputCntView", null, 64);
            Place(this.btnAutoViewCnt, "btnAutoViewCnt", "자동", 40);

            x = 2; y = 28;
            Place(this.btnLogScale, "btnLogScale", "Log", 36);
            this.btnLogScale.Checked = true;
            Place(this.btnScaleY, "btnScaleY", "전체Y", 44);
            this.btnScaleY.Checked = true;
            Place(this.btnYscaleDwn, "btnYscaleDwn", "Y↓", 30);
            Place(this.btnLineDisplay, "btnLineDisplay", "라인", 36);
            this.btnLineDisplay.Checked = true;
            Place(this.btnMa5, "btnMa5", "5", 26);
            Place(this.btnMa20, "btnMa20", "20", 28);
            Place(this.btnMa60, "btnMa60", "60", 28);
            Place(this.btnMa120, "btnMa120", "120", 32);
            Place(this.btnMa240, "btnMa240", "240", 32);
            Place(this.btnMa330, "btnMa330", "330", 32);
            this.btnMa5.Checked = this.btnMa20.Checked = this.btnMa60.Checked = true;
            Place(this.btnMaQuestion, "btnMaQuestion", "?", 22);
            Place(this.spinMaQuestion2, "spinMaQuestion2", "10", 60);
            Place(this.btnBollinger, "btnBollinger", "BB", 30);
            Place(this.chkLineanghanga, "chkLineanghanga", "상한가", 48);
            this.cBoxJisu.Properties.Items.AddRange(new object[] { "지수없음", "지수선", "지수봉" });
            this.cBoxJisu.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cBoxJisu.SelectedIndex = 0;
            Place(this.cBoxJisu, "cBoxJisu", null, 76);
            Place(this.btnScreenShot, "btnScreenShot", "캡처", 40);
            this.btnScreenShot.ToolTip = "왼쪽: 파일 저장 / 오른쪽: 클립보드 복사";
            Place(this.btnDwnLoadChartData, "btnDwnLoadChartData", "캔들", 40);
            Place(this.btnSetting, "btnSetting", "색상", 40);
            Place(this.chkTopFrm, "chkTopFrm", "Top", 36);
            Place(this.chkHtsFrom, "chkHtsFrom", "HTS→", 44);
            Place(this.chkHtsTo, "chkHtsTo", "→HTS", 44);
            // 차트 칸이 두 줄보다 좁으면 각 줄을 폭에 맞춰 접고 높이를 늘린다(Log 부터 둘째 줄)
            var tools = new Control[this.pnlTop1.Controls.Count];
            this.pnlTop1.Controls.CopyTo(tools, 0);
            this.pnlTop1.SizeChanged += (s, e) =>
            {
                x = 2; y = 2;
                foreach (Control c in tools)
                {
                    if (c == this.btnLogScale || x > 2 && x + c.Width > this.pnlTop1.ClientSize.Width) { x = 2; y += 26; }
                    c.Location = new Point(x, y);
                    x += c.Width + 2;
                }
                this.pnlTop1.Height = y + 28;
            };

            // ── pnlTop2: 종목 정보 두 줄(ucJmInfor, 생성자에서 추가) ──
            this.pnlTop2.Dock = DockStyle.Top;
            this.pnlTop2.Height = 40;
            this.pnlTop2.Name = "pnlTop2";

            // ── pnlTop3: 지수 라벨 + 최근 종목 토큰 ──
            this.pnlTop3.Dock = DockStyle.Top;
            this.pnlTop3.Height = 26;
            this.pnlTop3.Name = "pnlTop3";
            this.lblJisu.AllowHtmlString = true;
            this.lblJisu.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblJisu.Dock = DockStyle.Left;
            this.lblJisu.Width = 340;
            this.lblJisu.Name = "lblJisu";
            this.lblJisu.Text = "코스피 -  코스닥 -";
            this.flowLayoutPanel1.Dock = DockStyle.Fill;
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.WrapContents = true;
            this.pnlTop3.Controls.Add(this.flowLayoutPanel1);
            this.pnlTop3.Controls.Add(this.lblJisu);

            // ── 왼쪽 라인/사선/알람 패널 | 오른쪽 차트 ──
            this.splitContainerControlLineSognal.Dock = DockStyle.Fill;
            this.splitContainerControlLineSognal.Horizontal = true;
            this.splitContainerControlLineSognal.FixedPanel = SplitFixedPanel.Panel1;
            this.splitContainerControlLineSognal.SplitterPosition = 190;
            this.splitContainerControlLineSognal.Name = "splitContainerControlLineSognal";

            this.panelControl5.Dock = DockStyle.Top;
            this.panelControl5.Height = 28;
            this.panelControl5.Name = "panelControl5";
            this.txtAddLine.Location = new Point(2, 2);
            this.txtAddLine.Size = new Size(100, 22);
            this.txtAddLine.Name = "txtAddLine";
            this.btnRemoveLine.Location = new Point(106, 2);
            this.btnRemoveLine.Size = new Size(76, 22);
            this.btnRemoveLine.Name = "btnRemoveLine";
            this.btnRemoveLine.Text = "라인삭제";
            this.panelControl5.Controls.Add(this.txtAddLine);
            this.panelControl5.Controls.Add(this.btnRemoveLine);

            this.panelControl6.Dock = DockStyle.Top;
            this.panelControl6.Height = 28;
            this.panelControl6.Name = "panelControl6";
            this.btnDiagonal.Location = new Point(2, 2);
            this.btnDiagonal.Size = new Size(100, 22);
            this.btnDiagonal.Name = "btnDiagonal";
            this.btnDiagonal.Text = "사선그리기";
            this.btnRemoveDiagonal.Location = new Point(106, 2);
            this.btnRemoveDiagonal.Size = new Size(76, 22);
            this.btnRemoveDiagonal.Name = "btnRemoveDiagonal";
            this.btnRemoveDiagonal.Text = "사선삭제";
            this.panelControl6.Controls.Add(this.btnDiagonal);
            this.panelControl6.Controls.Add(this.btnRemoveDiagonal);

            this.panelControl3.Dock = DockStyle.Top;
            this.panelControl3.Height = 65;
            this.panelControl3.Name = "panelControl3";

            this.lineGridColValue.Caption = "라인";
            this.lineGridColValue.FieldName = "value";
            this.lineGridColValue.Name = "lineGridColValue";
            this.lineGridColValue.DisplayFormat.FormatString = "#,0";
            this.lineGridColValue.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.lineGridColValue.Visible = true;
            this.lineGridColValue.VisibleIndex = 0;
            this.lineGridColJoogi.Caption = "주기";
            this.lineGridColJoogi.FieldName = "joogi";
            this.lineGridColJoogi.Name = "lineGridColJoogi";
            this.lineGridColJoogi.Visible = true;
            this.lineGridColJoogi.VisibleIndex = 1;
            this.gridView2.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { this.lineGridColValue, this.lineGridColJoogi });
            this.gridView2.GridControl = this.lineGgrid;
            this.gridView2.Name = "gridView2";
            this.gridView2.OptionsView.ShowGroupPanel = false;
            this.gridView2.OptionsBehavior.Editable = false;
            this.gridView2.ShownEditor += new EventHandler(this.gridView2_ShownEditor);
            this.lineGgrid.Dock = DockStyle.Fill;
            this.lineGgrid.MainView = this.gridView2;
            this.lineGgrid.Name = "lineGgrid";
            this.lineGgrid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView2 });

            // 알람/매매 메모 (매매 헤더는 Setup매매설정버튼 이 맨 위에 넣는다)
            this.panel알람Section.Dock = DockStyle.Bottom;
            this.panel알람Section.Height = 250;
            this.panel알람Section.Name = "panel알람Section";
            this.panel알람Header.Dock = DockStyle.Top;
            this.panel알람Header.Height = 26;
            this.panel알람Header.Name = "panel알람Header";
            this.lbl알람Title.Location = new Point(4, 6);
            this.lbl알람Title.Name = "lbl알람Title";
            this.lbl알람Title.Text = "알람설정";
            this.btn알람추가.Location = new Point(70, 2);
            this.btn알람추가.Size = new Size(44, 22);
            this.btn알람추가.Name = "btn알람추가";
            this.btn알람추가.Text = "추가";
            this.btn알람수정.Location = new Point(70, 2);
            this.btn알람수정.Size = new Size(44, 22);
            this.btn알람수정.Name = "btn알람수정";
            this.btn알람수정.Text = "수정";
            this.btn알람삭제.Location = new Point(118, 2);
            this.btn알람삭제.Size = new Size(44, 22);
            this.btn알람삭제.Name = "btn알람삭제";
            this.btn알람삭제.Text = "삭제";
            this.panel알람Header.Controls.Add(this.lbl알람Title);
            this.panel알람Header.Controls.Add(this.btn알람추가);
            this.panel알람Header.Controls.Add(this.btn알람수정);
            this.panel알람Header.Controls.Add(this.btn알람삭제);
            this.lblAlarm.Dock = DockStyle.Top;
            this.lblAlarm.Height = 84;
            this.lblAlarm.Name = "lblAlarm";
            this.lblAlarm.Properties.ReadOnly = true;
            this.lblTrade.Dock = DockStyle.Top;
            this.lblTrade.Height = 84;
            this.lblTrade.Name = "lblTrade";
            this.lblTrade.Properties.ReadOnly = true;
            // Dock Top 은 인덱스가 큰 것부터 위에 쌓인다: 매매 메모, 알람 헤더, 알람 메모 순
            this.panel알람Section.Controls.Add(this.lblAlarm);
            this.panel알람Section.Controls.Add(this.panel알람Header);
            this.panel알람Section.Controls.Add(this.lblTrade);

            this.panelControl4.Dock = DockStyle.Bottom;
            this.panelControl4.Height = 28;
            this.panelControl4.Name = "panelControl4";
            this.chkedBtnLeft.Location = new Point(2, 2);
            this.chkedBtnLeft.Size = new Size(44, 22);
            this.chkedBtnLeft.Name = "chkedBtnLeft";
            this.chkedBtnLeft.Text = "◀패널";
            this.chkedBtnHadan.Location = new Point(48, 2);
            this.chkedBtnHadan.Size = new Size(44, 22);
            this.chkedBtnHadan.Name = "chkedBtnHadan";
            this.chkedBtnHadan.Text = "하단";
            this.btnHadanUp.Location = new Point(94, 2);
            this.btnHadanUp.Size = new Size(28, 22);
            this.btnHadanUp.Name = "btnHadanUp";
            this.btnHadanUp.Text = "▲";
            this.btnHadanDown.Location = new Point(124, 2);
            this.btnHadanDown.Size = new Size(28, 22);
            this.btnHadanDown.Name = "btnHadanDown";
            this.btnHadanDown.Text = "▼";
            this.panelControl4.Controls.AddRange(new Control[] { this.chkedBtnLeft, this.chkedBtnHadan, this.btnHadanUp, this.btnHadanDown });

            var p1 = this.splitContainerControlLineSognal.Panel1;
            p1.Controls.Add(this.lineGgrid);
            p1.Controls.Add(this.panelControl3);
            p1.Controls.Add(this.panelControl6);
            p1.Controls.Add(this.panelControl5);
            p1.Controls.Add(this.panel알람Section);
            p1.Controls.Add(this.panelControl4);

            // 차트 영역: 가격(위) / 거래량(아래) + 스크롤바
            this.panelControl2.Dock = DockStyle.Fill;
            this.panelControl2.Name = "panelControl2";
            this.pnlChart.Dock = DockStyle.Fill;
            this.pnlChart.Name = "pnlChart";
            this.splitChart.Dock = DockStyle.Fill;
            this.splitChart.Orientation = Orientation.Horizontal;
            this.splitChart.Name = "splitChart";
            this.splitChart.SplitterWidth = 3;
            this.splitChart.Size = new Size(1000, 600);
            this.splitChart.SplitterDistance = 440;
            this.splitChart.FixedPanel = FixedPanel.Panel2;
            this.formsPlotPrice.Dock = DockStyle.Fill;
            this.formsPlotPrice.Name = "formsPlotPrice";
            this.formsPlotVolume.Dock = DockStyle.Fill;
            this.formsPlotVolume.Name = "formsPlotVolume";
            this.lblOhlcLegend.AutoSize = true;
            this.lblOhlcLegend.BackColor = Color.Transparent;
            this.lblOhlcLegend.ForeColor = Color.Silver;
            this.lblOhlcLegend.Location = new Point(4, 26);
            this.lblOhlcLegend.Name = "lblOhlcLegend";
            this.lblDateBox.AutoSize = true;
            this.lblDateBox.BackColor = Color.FromArgb(51, 153, 51);
            this.lblDateBox.ForeColor = Color.White;
            this.lblDateBox.Location = new Point(4, 2);
            this.lblDateBox.Name = "lblDateBox";
            this.formsPlotPrice.Controls.Add(this.lblOhlcLegend);
            this.formsPlotVolume.Controls.Add(this.lblDateBox);
            this.splitChart.Panel1.Controls.Add(this.formsPlotPrice);
            this.splitChart.Panel2.Controls.Add(this.formsPlotVolume);
            this.pnlChart.Controls.Add(this.splitChart);
            this.panelControl1.Dock = DockStyle.Bottom;
            this.panelControl1.Height = 20;
            this.panelControl1.Name = "panelControl1";
            this.hScrollBar1.Dock = DockStyle.Fill;
            this.hScrollBar1.Name = "hScrollBar1";
            this.hScrollBar1.Enabled = false;
            this.panelControl1.Controls.Add(this.hScrollBar1);
            this.panelControl2.Controls.Add(this.pnlChart);
            this.panelControl2.Controls.Add(this.panelControl1);
            this.splitContainerControlLineSognal.Panel2.Controls.Add(this.panelControl2);

            // 검색 목록, 북마크 목록, 옛 OHLC 상자 — 떠 있는 숨은 컨트롤
            this.lbxJm.Location = new Point(2, 28);
            this.lbxJm.Size = new Size(240, 300);
            this.lbxJm.Name = "lbxJm";
            this.lbxJm.Visible = false;
            this.listBoxBookmark.Location = new Point(200, 110);
            this.listBoxBookmark.Size = new Size(160, 160);
            this.listBoxBookmark.Name = "listBoxBookmark";
            this.listBoxBookmark.Visible = false;
            this.pnlCurrent.Location = new Point(200, 110);
            this.pnlCurrent.Size = new Size(186, 84);
            this.pnlCurrent.Name = "pnlCurrent";
            this.pnlCurrent.Visible = false;
            LabelControl[] cur = { this.lblCurrentDate, this.lblCurrentOpen, this.lblCurrentHigh, this.lblCurrentLow, this.lblCurrentClose,
                this.lblCurrentOpenPrice, this.lblCurrentHighPrice, this.lblCurrentLowPrice, this.lblCurrentClosePrice,
                this.lblCurrentOpenRate, this.lblCurrentHighRate, this.lblCurrentLowRate, this.lblCurrentCloseRate, this.lblCurrentSayoo };
            for (int i = 0; i < cur.Length; i++)
            {
                cur[i].Location = new Point(4 + (i == 0 || i == 13 ? 0 : (i - 1) / 4 * 50), i == 0 ? 2 : i == 13 ? 66 : 18 + (i - 1) % 4 * 12);
                this.pnlCurrent.Controls.Add(cur[i]);
            }
            this.lblCurrentOpen.Text = "시"; this.lblCurrentHigh.Text = "고"; this.lblCurrentLow.Text = "저"; this.lblCurrentClose.Text = "종";

            // 토스트: [0] 파일 저장 완료, [1] 클립보드 복사 완료
            this.toastNotificationsManager1.ApplicationId = "HEALER";
            this.toastNotificationsManager1.Notifications.AddRange(new DevExpress.XtraBars.ToastNotifications.IToastNotificationProperties[] {
                new DevExpress.XtraBars.ToastNotifications.ToastNotification("chart-save", null, "차트 이미지", "차트 이미지를 파일로 저장했습니다.", "", DevExpress.XtraBars.ToastNotifications.ToastNotificationTemplate.Text01),
                new DevExpress.XtraBars.ToastNotifications.ToastNotification("chart-copy", null, "차트 이미지", "차트 이미지를 클립보드에 복사했습니다.", "", DevExpress.XtraBars.ToastNotifications.ToastNotificationTemplate.Text01) });

            // ── 이벤트 ──
            this.txtJmCode.TextChanged += new EventHandler(this.txtJmCode_TextChanged);
            this.txtJmCode.Click += new EventHandler(this.txtJmCode_Click);
            this.txtJmCode.KeyDown += new KeyEventHandler(this.txtJmCode_KeyDown);
            this.lbxJm.MouseClick += new MouseEventHandler(this.lbxJm_MouseClick);
            this.btnDay.CheckedChanged += new EventHandler(this.PeriodButton_CheckedChanged);
            this.btnWeek.CheckedChanged += new EventHandler(this.PeriodButton_CheckedChanged);
            this.btnMonth.CheckedChanged += new EventHandler(this.PeriodButton_CheckedChanged);
            this.btnMin.CheckedChanged += new EventHandler(this.PeriodButton_CheckedChanged);
            this.btn30s.CheckedChanged += new EventHandler(this.PeriodButton_CheckedChanged);
            this.iptMin.Click += new EventHandler(this.iptMin_Click);
            this.iptMin.EditValueChanged += new EventHandler(this.iptMin_EditValueChanged);
            this.btnDataPlus.Click += new EventHandler(this.btnDataPlus_Click);
            this.intInputCntView.EditValueChanged += new EventHandler(this.intInputCntView_EditValueChanged);
            this.btnAutoViewCnt.Click += new EventHandler(this.btnAutoViewCnt_Click);
            this.btnLogScale.CheckedChanged += new EventHandler(this.btnLogScale_CheckedChanged);
            this.btnScaleY.CheckedChanged += new EventHandler(this.btnScaleY_CheckedChanged);
            this.btnYscaleDwn.Click += new EventHandler(this.btnYscaleDwn_Click);
            this.btnLineDisplay.CheckedChanged += new EventHandler(this.btnLineDisplay_CheckedChanged);
            foreach (CheckButton b in new[] { this.btnMa5, this.btnMa20, this.btnMa60, this.btnMa120, this.btnMa240, this.btnMa330, this.btnMaQuestion, this.btnBollinger, this.chkLineanghanga })
                b.CheckedChanged += new EventHandler(this.Indicator_CheckedChanged);
            this.spinMaQuestion2.EditValueChanged += new EventHandler(this.spinMaQuestion2_EditValueChanged);
            this.cBoxJisu.SelectedIndexChanged += new EventHandler(this.cBoxJisu_SelectedIndexChanged);
            this.btnScreenShot.MouseDown += new MouseEventHandler(this.btnScreenShot_MouseDown);
            this.btnDwnLoadChartData.Click += new EventHandler(this.btnDwnLoadChartData_Click);
            this.btnSetting.Click += new EventHandler(this.btnSetting_Click);
            this.chkTopFrm.CheckedChanged += new EventHandler(this.chkTopFrm_CheckedChanged);
            this.chkHtsFrom.CheckedChanged += new EventHandler(this.chkHtsFrom_CheckedChanged);
            this.chkHtsTo.CheckedChanged += new EventHandler(this.chkHtsTo_CheckedChanged);
            this.txtAddLine.KeyDown += new KeyEventHandler(this.txtAddLine_KeyDown);
            this.txtAddLine.Click += new EventHandler(this.txtAddLine_Click);
            this.btnRemoveLine.Click += new EventHandler(this.btnRemoveLine_Click);
            this.btnRemoveDiagonal.Click += new EventHandler(this.btnRemoveDiagonal_Click);
            this.chkedBtnLeft.CheckedChanged += new EventHandler(this.chkedBtnLeft_CheckedChanged);
            this.chkedBtnHadan.CheckedChanged += new EventHandler(this.chkedBtnHadan_CheckedChanged);
            this.btnHadanUp.Click += new EventHandler(this.btnHadanUp_Click);
            this.btnHadanDown.Click += new EventHandler(this.btnHadanDown_Click);
            this.hScrollBar1.ValueChanged += new EventHandler(this.hScrollBar1_ValueChanged);

            // ── ucChartNew ── (Fill 먼저, Top 은 나중에 넣은 것이 위)
            this.Controls.Add(this.splitContainerControlLineSognal);
            this.Controls.Add(this.pnlTop3);
            this.Controls.Add(this.pnlTop2);
            this.Controls.Add(this.pnlTop1);
            this.Controls.Add(this.lbxJm);
            this.Controls.Add(this.listBoxBookmark);
            this.Controls.Add(this.pnlCurrent);
            this.lbxJm.BringToFront();
            this.Name = "ucChartNew";
            this.Size = new Size(1200, 760);
            this.ResumeLayout(false);
        }
    }
}
