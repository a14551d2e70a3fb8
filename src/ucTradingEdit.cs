/*
 * Edits one item's 매매설정: a reservation buy (breakout price, amount, credit flag), five take-profit
 * stages and four stop-loss conditions. ShowFor loads the stored setting for a code into the
 * controls, or zeros when none exists, and then shows the popup. Save writes every control back,
 * registers a new 매매설정 only when none existed, persists it with GlobalSetting.SaveTradeSetting and
 * then notifies TradingOperation. The X button and a completed save both hide the control and
 * raise Cancelled or Completed; delete only raises 삭제Clicked. The static 요약 turns any setting into
 * a three-line text summary.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    /// <summary>종목 매매설정(예약매수 / 5단계 익절 / 손절) 편집 팝업 — ucAlarmEdit 과 같은 방식.
    /// 표시할 때마다 그 종목의 저장된 설정(없으면 빈 값)으로 다시 채운다.</summary>
    public class ucTradingEdit : XtraUserControl
    {
        /// <summary>
        /// Sets both array sizes and the row count built in InitializeComponent. The ShowFor, Save
        /// and 요약 code, however, reads fields 1 to 5 by name, so changing this constant alone does
        /// not add stages.
        /// </summary>
        const int 익절단계 = 5;

        private IContainer components;
        private LabelControl lbl제목;
        private CheckEdit chk예약매수, chk신용매수, chk익절, chk손절;
        internal SpinEdit spin예약매수호가, spin예약매수금액;
        internal SpinEdit[] spin익절수익률 = new SpinEdit[익절단계];
        internal SpinEdit[] spin익절비율 = new SpinEdit[익절단계 - 1];   // 5단계는 잔량 전부
        internal SpinEdit spin손절호가, spin손절손실률, spin손절5일선, spin손절일간;
        private SimpleButton btn저장, btn삭제, btn닫기;

        public event EventHandler Completed;     // 저장 후 닫기
        public event EventHandler Cancelled;     // X/닫기
        public event Action<string> 삭제Clicked; // 삭제 요청 신호(종목코드 전달) — 실제 삭제는 구독자가 수행

        /// <summary>
        /// The code last passed to ShowFor (null becomes ""). Save and the delete event both use
        /// it.
        /// </summary>
        string _종목코드 = "";

        public ucTradingEdit()
        {
            InitializeComponent();
            btn닫기.Click += (s, e) => { Visible = false; Cancelled?.Invoke(this, EventArgs.Empty); };
            btn저장.Click += (s, e) => Save();
            btn삭제.Click += (s, e) => 삭제Clicked?.Invoke(_종목코드);
            // Entering a number box selects its whole text, so typing replaces the value. This
            // covers every SpinEdit, because NewSpin adds each one directly to this control's
            // Controls.
            foreach (Control ctrl in this.Controls)
                if (ctrl is SpinEdit sp) sp.Enter += (_, __) => sp.SelectAll();
        }

        /// <summary>종목코드 기준으로 화면값을 다시 채운다. 설정이 없으면 빈 값.</summary>
        public void ShowFor(string 종목코드)
        {
            _종목코드 = 종목코드 ?? "";
            // An unknown code still opens the popup with only the code as its title. Save,
            // however, returns without doing anything for such a code.
            string name = GlobalValue.jmDic.TryGetValue(_종목코드, out var jm) ? jm.종목명 : "";
            lbl제목.Text = string.IsNullOrEmpty(name) ? _종목코드 : _종목코드 + " " + name;
            매매설정 m = TradingOperation.매매설정찾기(_종목코드);
            chk예약매수.Checked = m != null && m.예약매수스위치;
            chk신용매수.Checked = m != null && m.신용매수스위치;
            spin예약매수호가.Value = (decimal)(m?.예약매수호가 ?? 0);
            spin예약매수금액.Value = m?.예약매수금액 ?? 0;
            chk익절.Checked = m != null && m.익절스위치;
            // With no setting, zero-filled arrays of the right length let the loops below clear
            // every stage the same way.
            double[] 수익률 = m == null ? new double[익절단계] : new[] { m.익절실행수익률1, m.익절실행수익률2, m.익절실행수익률3, m.익절실행수익률4, m.익절실행수익률5 };
            double[] 비율 = m == null ? new double[익절단계 - 1] : new[] { m.익절실행비율1, m.익절실행비율2, m.익절실행비율3, m.익절실행비율4 };
            for (int i = 0; i < 익절단계; i++) spin익절수익률[i].Value = (decimal)수익률[i];
            for (int i = 0; i < 익절단계 - 1; i++) spin익절비율[i].Value = (decimal)비율[i];
            chk손절.Checked = m != null && m.손절스위치;
            spin손절호가.Value = (decimal)(m?.손절_호가 ?? 0);
            spin손절손실률.Value = (decimal)(m?.손절_손실률 ?? 0);
            spin손절5일선.Value = (decimal)(m?.손절_5일선하락율 ?? 0);
            spin손절일간.Value = (decimal)(m?.손절_일간하락율 ?? 0);
            Visible = true;
            BringToFront();
            spin예약매수호가.Focus();
        }

        void Save()
        {
            btn저장.Focus();   // 편집 중인 숫자칸 커밋
            // An unknown code leaves the popup open and raises no event.
            if (!GlobalValue.jmDic.TryGetValue(_종목코드, out JM jm)) return;
            매매설정 m = TradingOperation.매매설정찾기(_종목코드);
            bool isNew = m == null;
            // A new setting is built from the JM. Only a new one is passed to 매매설정추가; an existing
            // one is changed through the reference 매매설정찾기 returned.
            if (isNew) m = new 매매설정(jm);
            m.예약매수스위치 = chk예약매수.Checked;
            m.신용매수스위치 = chk신용매수.Checked;
            m.예약매수호가 = (double)spin예약매수호가.Value;
            m.예약매수금액 = (long)spin예약매수금액.Value;
            m.익절스위치 = chk익절.Checked;
            m.익절실행수익률1 = (double)spin익절수익률[0].Value; m.익절실행비율1 = (double)spin익절비율[0].Value;
            m.익절실행수익률2 = (double)spin익절수익률[1].Value; m.익절실행비율2 = (double)spin익절비율[1].Value;
            m.익절실행수익률3 = (double)spin익절수익률[2].Value; m.익절실행비율3 = (double)spin익절비율[2].Value;
            m.익절실행수익률4 = (double)spin익절수익률[3].Value; m.익절실행비율4 = (double)spin익절비율[3].Value;
            m.익절실행수익률5 = (double)spin익절수익률[4].Value;
            m.손절스위치 = chk손절.Checked;
            m.손절_호가 = (double)spin손절호가.Value;
            m.손절_손실률 = (double)spin손절손실률.Value;
            m.손절_5일선하락율 = (double)spin손절5일선.Value;
            m.손절_일간하락율 = (double)spin손절일간.Value;
            if (isNew) TradingOperation.매매설정추가(m);
            // The settings are saved before On매매설정변경됨 runs, so any listener that reloads from
            // storage sees the new values.
            GlobalSetting.SaveTradeSetting();
            TradingOperation.On매매설정변경됨(_종목코드);
            Visible = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>차트 메모(lblTrade)에 보이는 한 종목 매매설정 요약.</summary>
        public static string 요약(매매설정 m)
        {
            // This text is shown as-is in the chart memo when the item has no setting.
            if (m == null) return "설정된 매매 없음";
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("[예약매수] {0} {1:N0} 돌파 {2:N0}원{3}", m.예약매수스위치 ? "ON" : "OFF", m.예약매수호가, m.예약매수금액, m.신용매수스위치 ? " 신용" : ""));
            sb.Append("[익절] " + (m.익절스위치 ? "ON" : "OFF"));
            double[] 수익률 = { m.익절실행수익률1, m.익절실행수익률2, m.익절실행수익률3, m.익절실행수익률4, m.익절실행수익률5 };
            // The fifth ratio of 100 is never printed; stage 5 always prints "잔량" instead.
            double[] 비율 = { m.익절실행비율1, m.익절실행비율2, m.익절실행비율3, m.익절실행비율4, 100 };
            // Only stages whose rate is above zero are listed. Example: rates {3,5,0,0,10} with
            // ratios {30,50,…} give "[익절] ON 3%:30% 5%:50% 10%:잔량".
            for (int i = 0; i < 익절단계; i++)
                if (수익률[i] > 0) sb.Append(string.Format(" {0}%:{1}%", 수익률[i], i == 익절단계 - 1 ? "잔량" : 비율[i].ToString()));
            sb.AppendLine();
            sb.Append(string.Format("[손절] {0}", m.손절스위치 ? "ON" : "OFF"));
            if (m.손절_호가 > 0) sb.Append(string.Format(" {0:N0}↓", m.손절_호가));
            // The loss and drop rates print whenever they are nonzero, including negatives, while
            // the stop price prints only when it is positive.
            if (m.손절_손실률 != 0) sb.Append(string.Format(" 손실{0}%", m.손절_손실률));
            if (m.손절_5일선하락율 != 0) sb.Append(string.Format(" 5일선{0}%", m.손절_5일선하락율));
            if (m.손절_일간하락율 != 0) sb.Append(string.Format(" 일간{0}%", m.손절_일간하락율));
            return sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Decimal boxes show two places and accept values down to -100; integer boxes (prices,
        /// amounts) start at 0. Both accept values up to 100,000,000,000.
        /// </summary>
        private SpinEdit NewSpin(string name, int x, int y, int w, bool isFloat)
        {
            var sp = new SpinEdit { Name = name, Location = new Point(x, y), Size = new Size(w, 22) };
            sp.Properties.IsFloatValue = isFloat;
            sp.Properties.DisplayFormat.FormatString = isFloat ? "n2" : "n0";
            sp.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            sp.Properties.MinValue = isFloat ? -100 : 0;
            sp.Properties.MaxValue = 100000000000m;
            Controls.Add(sp);
            return sp;
        }

        private LabelControl NewLabel(string text, int x, int y)
        {
            var lb = new LabelControl { Text = text, Location = new Point(x, y + 4) };
            Controls.Add(lb);
            return lb;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            lbl제목 = new LabelControl { Name = "lbl제목", Location = new Point(10, 8), Size = new Size(200, 20) };
            lbl제목.Appearance.Font = new Font("굴림", 10F, FontStyle.Bold);
            lbl제목.Appearance.Options.UseFont = true;
            Controls.Add(lbl제목);

            chk예약매수 = new CheckEdit { Name = "chk예약매수", Location = new Point(10, 32), Size = new Size(90, 20) };
            chk예약매수.Properties.Caption = "예약매수";
            chk신용매수 = new CheckEdit { Name = "chk신용매수", Location = new Point(110, 32), Size = new Size(80, 20) };
            chk신용매수.Properties.Caption = "신용";
            Controls.Add(chk예약매수); Controls.Add(chk신용매수);
            NewLabel("돌파가", 10, 56); spin예약매수호가 = NewSpin("spin예약매수호가", 60, 56, 90, false);
            NewLabel("금액", 156, 56); spin예약매수금액 = NewSpin("spin예약매수금액", 186, 56, 110, false);

            chk익절 = new CheckEdit { Name = "chk익절", Location = new Point(10, 86), Size = new Size(200, 20) };
            chk익절.Properties.Caption = "익절 (수익률% / 매도비율%)";
            Controls.Add(chk익절);
            for (int i = 0; i < 익절단계; i++)
            {
                int y = 110 + i * 26;
                NewLabel((i + 1) + "단계", 10, y);
                spin익절수익률[i] = NewSpin("spin익절수익률" + (i + 1), 60, y, 90, true);
                if (i < 익절단계 - 1) spin익절비율[i] = NewSpin("spin익절비율" + (i + 1), 156, y, 90, true);
                else NewLabel("잔량 전부", 160, y);
            }

            chk손절 = new CheckEdit { Name = "chk손절", Location = new Point(10, 244), Size = new Size(120, 20) };
            chk손절.Properties.Caption = "손절";
            Controls.Add(chk손절);
            NewLabel("손절가", 10, 268); spin손절호가 = NewSpin("spin손절호가", 60, 268, 90, false);
            NewLabel("손실%", 156, 268); spin손절손실률 = NewSpin("spin손절손실률", 206, 268, 90, true);
            NewLabel("5일선%", 10, 294); spin손절5일선 = NewSpin("spin손절5일선", 60, 294, 90, true);
            NewLabel("일간%", 156, 294); spin손절일간 = NewSpin("spin손절일간", 206, 294, 90, true);

            btn저장 = new SimpleButton { Name = "btn저장", Text = "저장", Location = new Point(10, 328), Size = new Size(90, 26) };
            btn삭제 = new SimpleButton { Name = "btn삭제", Text = "삭제", Location = new Point(106, 328), Size = new Size(90, 26) };
            btn닫기 = new SimpleButton { Name = "btn닫기", Text = "X", Location = new Point(272, 4), Size = new Size(26, 22) };
            Controls.Add(btn저장); Controls.Add(btn삭제); Controls.Add(btn닫기);

            this.BorderStyle = BorderStyle.FixedSingle;
            this.Name = "ucTradingEdit";
            this.Size = new Size(306, 364);
            this.ResumeLayout(false);
        }
    }
}
