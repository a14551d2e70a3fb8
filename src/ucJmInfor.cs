/*
 * Shows the current item's price line and its volume, limit and margin line as one HTML label. The
 * CurrentJmcodeChanged handler stores the JM in _jm, moving onto the UI thread first when needed.
 * A one-second timer then redraws from that same object, so values that change inside the JM reach
 * the screen without a new event. Dispose unsubscribes from the static event and stops the timer,
 * so the static event and the timer stop calling a disposed control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace HEALER
{
    /// <summary>차트 상단(pnlTop2)의 현재 종목 정보 두 줄 — 현재가·등락률 / 거래량·거래대금·시총·상/하한가·증거금율.
    /// GlobalCurrent.CurrentJmcodeChanged 로 종목을 받고, 1초마다 같은 JM 의 값을 다시 읽는다.</summary>
    public class ucJmInfor : XtraUserControl
    {
        private readonly LabelControl lblInfo;
        private readonly Timer tiRefresh = new Timer { Interval = 1000 };
        private JM _jm;
        private string _lastText = "";

        public ucJmInfor()
        {
            lblInfo = new LabelControl { Dock = DockStyle.Fill, AutoSizeMode = LabelAutoSizeMode.None, AllowHtmlString = true };
            lblInfo.Appearance.Font = new Font("굴림", 9.5F);
            lblInfo.Appearance.Options.UseFont = true;
            lblInfo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            Controls.Add(lblInfo);
            Height = 38;
            GlobalCurrent.CurrentJmcodeChanged += OnCurrentJmcodeChanged;
            tiRefresh.Tick += (s, e) => ShowInfo();
            tiRefresh.Start();
        }

        private void OnCurrentJmcodeChanged(JM jm)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                // The event can arrive on another thread, so the call is queued again on the UI
                // thread. If BeginInvoke throws, for example because the window handle does not
                // exist yet, the exception is swallowed and that change is lost.
                try { BeginInvoke(new Action(() => OnCurrentJmcodeChanged(jm))); }
                catch { }
                return;
            }
            _jm = jm;
            ShowInfo();
        }

        private void ShowInfo()
        {
            JM jm = _jm;
            // Until the first JM arrives, every timer tick returns here and the label keeps its
            // empty text.
            if (jm == null) return;
            double rate = jm.등락률;
            // Red marks a rise, blue a fall and white an unchanged price; the same colour wraps
            // both the price and the rate.
            string color = rate > 0 ? "#FF5050" : rate < 0 ? "#5AA0FF" : "#FFFFFF";
            // Example: 현재가 12345 and rate 1.5 give "12,345 +1.50%". 시가총액 250000000000 is divided
            // by 100000000 to give 2500, shown as "2,500억". A zero rate prints "0.00" with no
            // sign.
            string text = string.Format("<b>{0}</b> {1}{2}  <color={3}>{4:#,0} {5:+0.00;-0.00;0.00}%</color><br>거래량 {6:#,0}  대금 {7:#,0}  시총 {8:#,0}억  상 {9:#,0} 하 {10:#,0}  증거금 {11}%",
                jm.종목명, jm.종목코드, jm.isNxt ? " NXT" : "", color, jm.현재가, rate, jm.거래량,
                jm.거래대금, jm.시가총액 / 100000000.0, jm.상한가, jm.하한가, jm.위탁증거금율);
            // The timer fires every second even when nothing has changed. Comparing the whole
            // composed string skips reassigning the label's text on those ticks.
            if (text == _lastText) return;
            _lastText = text;
            lblInfo.Text = text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                GlobalCurrent.CurrentJmcodeChanged -= OnCurrentJmcodeChanged;
                tiRefresh.Stop();
                tiRefresh.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
