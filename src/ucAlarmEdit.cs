/*
 * Shows a popup editor for one stock's price alarms: four price spin boxes and four direction
 * combos, each pair mapped to slot i of an AlarmSetting. ShowFor loads the stored rule from
 * AlarmOperation, or blank fields if there is none. Save builds a fresh AlarmSetting from the
 * controls and hands it to AlarmOperation.알람저장, which keeps fire state only for unchanged slots
 * and drops the rule when every price is 0. Delete only raises an event with the stock code, and
 * the subscriber does the removal.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    /// <summary>종목 알람(최대 AlarmSetting.MAX=4개) 설정 팝업.
    /// 같은 인스턴스를 다른 종목으로 다시 띄울 수 있으므로,
    /// 표시 전 상태는 반드시 "해당 종목의 저장된 룰(없으면 빈 값)"로 초기화하여 보여 준다
    /// — 이전 종목 값을 보여 주고 저장하면 결과적으로 이전 종목 값으로 재등록된다.</summary>
    public class ucAlarmEdit : XtraUserControl
    {
        readonly SpinEdit[] spin가격;
        readonly ComboBoxEdit[] cbo방향;

        private IContainer components;
        private LabelControl lbl제목;
        private CheckEdit chk사용;
        private LabelControl lblHead;
        internal SpinEdit spin가격1;
        internal ComboBoxEdit cbo방향1;
        internal SpinEdit spin가격2;
        internal ComboBoxEdit cbo방향2;
        internal SpinEdit spin가격3;
        internal ComboBoxEdit cbo방향3;
        internal SpinEdit spin가격4;
        internal ComboBoxEdit cbo방향4;
        private SimpleButton btn저장;
        private SimpleButton btn삭제;
        private SimpleButton btn닫기;

        public event EventHandler Completed;     // 저장 후 닫기(그리드 갱신용)
        public event EventHandler Cancelled;     // X/닫기(그리드 갱신 불필요)
        public event Action<string> 삭제Clicked; // 삭제 요청 신호(종목코드 전달).

        /// <summary>
        /// Empty before the first ShowFor and after Clear, and Save then does nothing.
        /// </summary>
        string _종목코드 = "";

        public ucAlarmEdit()
        {
            InitializeComponent();

            // These arrays must be built after InitializeComponent, because the fields are null
            // before it. Array order sets which AlarmSetting slot each row edits.
            spin가격 = new SpinEdit[] { spin가격1, spin가격2, spin가격3, spin가격4 };
            cbo방향 = new ComboBoxEdit[] { cbo방향1, cbo방향2, cbo방향3, cbo방향4 };

            btn닫기.Click += (s, e) => { Visible = false; Cancelled?.Invoke(this, EventArgs.Empty); };
            btn저장.Click += (s, e) => Save();
            btn삭제.Click += (s, e) => 삭제Clicked?.Invoke(_종목코드);   // 실제 삭제는 구독자가 수행.

            // 포커스가 온 SpinEdit의 기존 숫자를 전체 선택한다.
            foreach (Control ctrl in this.Controls)
                if (ctrl is SpinEdit sp) sp.Enter += (_, __) => sp.SelectAll();
        }

        /// <summary>종목코드 기준으로 화면값을 다시 채웁니다.
        /// 저장된 알림설정이 없으면 완전히 빈 입력칸만 보여 줍니다.</summary>
        public void ShowFor(string 종목코드)
        {
            _종목코드 = 종목코드 ?? "";
            string name = GlobalValue.jmDic.TryGetValue(_종목코드, out var jm) ? jm.종목명 : "";
            lbl제목.Text = string.IsNullOrEmpty(name) ? _종목코드 : _종목코드 + " " + name;
            var 설정 = AlarmOperation.알람찾기(_종목코드);
            chk사용.Checked = 설정 == null || 설정.사용;
            for (int i = 0; i < AlarmSetting.MAX; i++)
            {
                // A missing rule or a non-positive price shows as 0, the same value Save reads
                // back as an empty slot.
                double storedPrice = 설정 != null && 설정.가격[i] > 0 ? 설정.가격[i] : 0;
                spin가격[i].Value = (decimal)storedPrice;
                // Index 0 is "이상" (upward cross) and 1 is "이하". A missing rule defaults to upward.
                cbo방향[i].SelectedIndex = (설정 == null || 설정.이상[i]) ? 0 : 1;
            }
            Visible = true;
            BringToFront();
            if (spin가격[0] != null)
            {
                spin가격[0].Focus();
                spin가격[0].SelectAll();
            }
        }

        void Save()
        {
            btn저장.Focus();   // 현재 편집 중인 숫자칸의 커밋을 유도(엔터 없이 저장 눌러도 반영되게)
            // The focus change above has already happened, and the popup stays visible on this
            // early return.
            if (string.IsNullOrEmpty(_종목코드)) return;
            string name = GlobalValue.jmDic.TryGetValue(_종목코드, out var jm) ? jm.종목명 : "";
            var s = new AlarmSetting(_종목코드, name);
            for (int i = 0; i < AlarmSetting.MAX; i++)
            {
                double price = (double)spin가격[i].Value;   // SpinEdit 현재값(엔터 미입력 방어)
                s.가격[i] = price > 0 ? price : 0;   // 0 이하는 빈 칸으로 취급(가격 0원 알림은 무의미)
                // With no selection (-1), the slot falls back to upward, matching ShowFor's
                // default.
                s.이상[i] = !(cbo방향[i].SelectedIndex == 1);   // 1=이하(→ 이상=false), 0/-1=이상
            }
            s.사용 = chk사용.Checked;
            // If all four prices are 0, this removes the stored rule instead of saving one. For
            // example, rows 30,500/0/0/0 keep slot 0 only.
            AlarmOperation.알람저장(s);              // 메모리 + 알람변경됨 이벤트(셀값 표시는 리스너가 처리).
            GlobalSetting.SaveAlarmSetting();          // 파일 저장
            Visible = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>대상 종목코드를 비우고 팝업을 숨깁니다.</summary>
        public void Clear()
        {
            _종목코드 = "";
            Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lbl제목 = new LabelControl();
            this.chk사용 = new CheckEdit();
            this.lblHead = new LabelControl();
            this.spin가격1 = new SpinEdit();
            this.cbo방향1 = new ComboBoxEdit();
            this.spin가격2 = new SpinEdit();
            this.cbo방향2 = new ComboBoxEdit();
            this.spin가격3 = new SpinEdit();
            this.cbo방향3 = new ComboBoxEdit();
            this.spin가격4 = new SpinEdit();
            this.cbo방향4 = new ComboBoxEdit();
            this.btn저장 = new SimpleButton();
            this.btn삭제 = new SimpleButton();
            this.btn닫기 = new SimpleButton();
            ((ISupportInitialize)(this.chk사용.Properties)).BeginInit();
            ((ISupportInitialize)(this.spin가격1.Properties)).BeginInit();
            ((ISupportInitialize)(this.cbo방향1.Properties)).BeginInit();
            ((ISupportInitialize)(this.spin가격2.Properties)).BeginInit();
            ((ISupportInitialize)(this.cbo방향2.Properties)).BeginInit();
            ((ISupportInitialize)(this.spin가격3.Properties)).BeginInit();
            ((ISupportInitialize)(this.cbo방향3.Properties)).BeginInit();
            ((ISupportInitialize)(this.spin가격4.Properties)).BeginInit();
            ((ISupportInitialize)(this.cbo방향4.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // lbl제목
            // 
            this.lbl제목.Appearance.Font = new Font("굴림", 10F, FontStyle.Bold);
            this.lbl제목.Appearance.Options.UseFont = true;
            this.lbl제목.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            this.lbl제목.Location = new Point(10, 8);
            this.lbl제목.Name = "lbl제목";
            this.lbl제목.Size = new Size(180, 20);
            // 
            // chk사용
            // 
            this.chk사용.Location = new Point(10, 32);
            this.chk사용.Name = "chk사용";
            this.chk사용.Properties.Caption = "알람 사용";
            this.chk사용.Size = new Size(120, 18);
            // 
            // lblHead
            // 
            this.lblHead.Appearance.ForeColor = Color.Gray;
            this.lblHead.Appearance.Options.UseForeColor = true;
            this.lblHead.Location = new Point(10, 56);
            this.lblHead.Name = "lblHead";
            this.lblHead.Text = "  가격                  방향";
            // 
            // spin가격1
            // 
            this.spin가격1.Location = new Point(10, 74);
            this.spin가격1.Name = "spin가격1";
            this.spin가격1.Properties.DisplayFormat.FormatString = "n0";
            this.spin가격1.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격1.Properties.EditFormat.FormatString = "n0";
            this.spin가격1.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격1.Properties.Increment = new decimal(new int[] { 100, 0, 0, 0 });
            this.spin가격1.Properties.IsFloatValue = false;
            this.spin가격1.Properties.Mask.EditMask = "N0";
            this.spin가격1.Properties.MaxValue = new decimal(new int[] { 1000000000, 0, 0, 0 });
            this.spin가격1.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spin가격1.Size = new Size(118, 22);
            // 
            // cbo방향1
            // 
            this.cbo방향1.Location = new Point(134, 74);
            this.cbo방향1.Name = "cbo방향1";
            this.cbo방향1.Properties.Items.AddRange(new object[] { "이상", "이하" });
            this.cbo방향1.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbo방향1.SelectedIndex = 0;
            this.cbo방향1.Size = new Size(76, 22);
            // 
            // spin가격2
            // 
            this.spin가격2.Location = new Point(10, 100);
            this.spin가격2.Name = "spin가격2";
            this.spin가격2.Properties.DisplayFormat.FormatString = "n0";
            this.spin가격2.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격2.Properties.EditFormat.FormatString = "n0";
            this.spin가격2.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격2.Properties.Increment = new decimal(new int[] { 100, 0, 0, 0 });
            this.spin가격2.Properties.IsFloatValue = false;
            this.spin가격2.Properties.Mask.EditMask = "N0";
            this.spin가격2.Properties.MaxValue = new decimal(new int[] { 1000000000, 0, 0, 0 });
            this.spin가격2.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spin가격2.Size = new Size(118, 22);
            // 
            // cbo방향2
            // 
            this.cbo방향2.Location = new Point(134, 100);
            this.cbo방향2.Name = "cbo방향2";
            this.cbo방향2.Properties.Items.AddRange(new object[] { "이상", "이하" });
            this.cbo방향2.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbo방향2.SelectedIndex = 0;
            this.cbo방향2.Size = new Size(76, 22);
            // 
            // spin가격3
            // 
            this.spin가격3.Location = new Point(10, 126);
            this.spin가격3.Name = "spin가격3";
            this.spin가격3.Properties.DisplayFormat.FormatString = "n0";
            this.spin가격3.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격3.Properties.EditFormat.FormatString = "n0";
            this.spin가격3.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격3.Properties.Increment = new decimal(new int[] { 100, 0, 0, 0 });
            this.spin가격3.Properties.IsFloatValue = false;
            this.spin가격3.Properties.Mask.EditMask = "N0";
            this.spin가격3.Properties.MaxValue = new decimal(new int[] { 1000000000, 0, 0, 0 });
            this.spin가격3.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spin가격3.Size = new Size(118, 22);
            // 
            // cbo방향3
            // 
            this.cbo방향3.Location = new Point(134, 126);
            this.cbo방향3.Name = "cbo방향3";
            this.cbo방향3.Properties.Items.AddRange(new object[] { "이상", "이하" });
            this.cbo방향3.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbo방향3.SelectedIndex = 0;
            this.cbo방향3.Size = new Size(76, 22);
            // 
            // spin가격4
            // 
            this.spin가격4.Location = new Point(10, 152);
            this.spin가격4.Name = "spin가격4";
            this.spin가격4.Properties.DisplayFormat.FormatString = "n0";
            this.spin가격4.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격4.Properties.EditFormat.FormatString = "n0";
            this.spin가격4.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spin가격4.Properties.Increment = new decimal(new int[] { 100, 0, 0, 0 });
            this.spin가격4.Properties.IsFloatValue = false;
            this.spin가격4.Properties.Mask.EditMask = "N0";
            this.spin가격4.Properties.MaxValue = new decimal(new int[] { 1000000000, 0, 0, 0 });
            this.spin가격4.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spin가격4.Size = new Size(118, 22);
            // 
            // cbo방향4
            // 
            this.cbo방향4.Location = new Point(134, 152);
            this.cbo방향4.Name = "cbo방향4";
            this.cbo방향4.Properties.Items.AddRange(new object[] { "이상", "이하" });
            this.cbo방향4.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cbo방향4.SelectedIndex = 0;
            this.cbo방향4.Size = new Size(76, 22);
            // 
            // btn저장
            // 
            this.btn저장.Location = new Point(10, 186);
            this.btn저장.Name = "btn저장";
            this.btn저장.Size = new Size(96, 28);
            this.btn저장.Text = "저장";
            // 
            // btn삭제
            // 
            this.btn삭제.Location = new Point(114, 186);
            this.btn삭제.Name = "btn삭제";
            this.btn삭제.Size = new Size(96, 28);
            this.btn삭제.Text = "삭제";
            // 
            // btn닫기
            // 
            this.btn닫기.Appearance.ForeColor = Color.Gray;
            this.btn닫기.Appearance.Options.UseForeColor = true;
            this.btn닫기.Location = new Point(196, 3);
            this.btn닫기.Name = "btn닫기";
            this.btn닫기.Size = new Size(22, 20);
            this.btn닫기.Text = "X";
            this.btn닫기.ToolTip = "닫기";
            // 
            // ucAlarmEdit
            // 
            this.BackColor = Color.FromArgb(50, 50, 50);
            this.Controls.Add(this.btn닫기);
            this.Controls.Add(this.lbl제목);
            this.Controls.Add(this.chk사용);
            this.Controls.Add(this.lblHead);
            this.Controls.Add(this.spin가격1);
            this.Controls.Add(this.cbo방향1);
            this.Controls.Add(this.spin가격2);
            this.Controls.Add(this.cbo방향2);
            this.Controls.Add(this.spin가격3);
            this.Controls.Add(this.cbo방향3);
            this.Controls.Add(this.spin가격4);
            this.Controls.Add(this.cbo방향4);
            this.Controls.Add(this.btn저장);
            this.Controls.Add(this.btn삭제);
            this.Name = "ucAlarmEdit";
            this.Size = new Size(222, 222);
            ((ISupportInitialize)(this.chk사용.Properties)).EndInit();
            ((ISupportInitialize)(this.spin가격1.Properties)).EndInit();
            ((ISupportInitialize)(this.cbo방향1.Properties)).EndInit();
            ((ISupportInitialize)(this.spin가격2.Properties)).EndInit();
            ((ISupportInitialize)(this.cbo방향2.Properties)).EndInit();
            ((ISupportInitialize)(this.spin가격3.Properties)).EndInit();
            ((ISupportInitialize)(this.cbo방향3.Properties)).EndInit();
            ((ISupportInitialize)(this.spin가격4.Properties)).EndInit();
            ((ISupportInitialize)(this.cbo방향4.Properties)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
