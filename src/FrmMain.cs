/*
 * Main window. The constructor connects to the server, lays out the chart, extraction, theme and
 * bookmark panels, and hooks the balance replies; on Shown it starts trading and runs account
 * selection. Automatic trading is gated by TradingOperation.장부준비완료. Check장부준비 opens that gate only
 * when the holdings and open-order replies have both succeeded and the loaded trade settings
 * belong to the selected account.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HEALER
{
    /// <summary>메인 창 — 차트·추출·테마·북마크 패널을 얹고 로그인 뒤 시작할 것들을 시작한다.</summary>
    public class FrmMain : DevExpress.XtraEditors.XtraForm
    {
        public delegate void MyDelViewrReady(bool ready);
        public event MyDelViewrReady thisReady;

        public ucChartNew uct;
        ucChoochool ucChoochool1;
        ucThema ucThema1;
        ucBookmark ucBookmark1;
        Panel pnlRight;

        // 계좌 장부 준비: 잔고·미체결 수신 + 매매설정 로드
        volatile bool _haveIn, _noneIn;

        public FrmMain()
        {
            this.Text = "HEALER";
            this.Size = new Size(1600, 900);
            this.StartPosition = FormStartPosition.CenterScreen;

            // 서버 데이터(테마·북마크·사용자) 먼저 — 패널들이 생성 시 읽는다
            if (MySocket.Start())
            {
                ClassEbest.LoadServerDayAll();
                ClassEbest.LoadServerMinbarAll();
            }

            uct = new ucChartNew(this) { Dock = DockStyle.Fill };
            ucChoochool1 = new ucChoochool { Dock = DockStyle.Left, Width = 560 };
            ucThema1 = new ucThema { Dock = DockStyle.Top, Height = 400 };
            pnlRight = new Panel { Dock = DockStyle.Right, Width = 380 };
            pnlRight.Controls.Add(ucThema1);
            // Fill 을 먼저 넣어야 좌우 도킹 후 남는 자리를 차지한다
            Controls.Add(uct);
            Controls.Add(pnlRight);
            Controls.Add(ucChoochool1);

            // The bookmark panel needs server data: add it now if that data is already loaded,
            // otherwise wait for ServerDataLoaded.
            if (GlobalCurrent.초기로딩완료)
                AddBookmark();
            else
                MySocket.ServerDataLoaded += OnServerDataLoaded;

            // Only successful replies count; a failed reply leaves its flag false and the gate
            // closed.
            ClassEbest.ReceiveT0424Have += (ok, msg) => { if (ok) { _haveIn = true; Check장부준비(); } };
            ClassEbest.ReceiveT0425None += (ok, msg) => { if (ok) { _noneIn = true; Check장부준비(); } };

            Shown += FrmMain_Shown;
            FormClosed += (s, e) => ClassEbest.Disconnect();
        }

        void OnServerDataLoaded()
        {
            // Unsubscribes first so later loads do not call back here. The event may come from
            // another thread, hence BeginInvoke.
            MySocket.ServerDataLoaded -= OnServerDataLoaded;
            if (InvokeRequired) BeginInvoke((Action)AddBookmark);
            else AddBookmark();
        }

        void AddBookmark()
        {
            if (ucBookmark1 != null) return;
            ucBookmark1 = new ucBookmark { Dock = DockStyle.Fill };
            pnlRight.Controls.Add(ucBookmark1);
            ucBookmark1.BringToFront();
            ucBookmark1.LoadBookmarkData();
        }

        void FrmMain_Shown(object sender, EventArgs e)
        {
            thisReady?.Invoke(true);
            TradingOperation.Init();
            SelectAccount();
            // 개발자 계정(추출TEST 탭과 같은 기준)이면 룰북 작업창을 연다
            if (string.Equals((GlobalValue.LoginId ?? "").Trim(), "devaccount", StringComparison.OrdinalIgnoreCase))
                new FrmRoleBookTest { Owner = this }.Show();
        }

        // 계좌 선택 → 계좌별 장부·대기주문·매매설정 재적재 + 예수금/잔고/미체결 조회
        void SelectAccount()
        {
            // Cancelling returns before anything is reset, so the previous account's state stays
            // in place.
            using (var dlg = new FrmAccountSelect())
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

            string acc = Boyoo.현재계좌번호;
            // The gate is closed and both flags are reset first, so trading stays blocked while
            // the books are cleared and refilled.
            TradingOperation.장부준비완료 = false;
            _haveIn = _noneIn = false;
            Boyoo.JM보유장부전체소거("계좌선택");
            MaemaeTime.대기주문전체소거("계좌선택");
            TradingOperation.매매설정전체소거("계좌선택");
            // Also sets 매매설정로드계좌 to this account, which is the third condition Check장부준비 tests.
            GlobalSetting.LoadTradeSetting(acc);

            // Each query is initialised before any request is sent.
            ClassEbest.InitT22200Cash();
            ClassEbest.InitT0424Have();
            ClassEbest.InitT0425None();
            ClassEbest.RequestToLS_T22200Cash();
            ClassEbest.RequestToLS_T0424Have();
            ClassEbest.RequestToLS_T0425None();
        }

        void Check장부준비()
        {
            if (_haveIn && _noneIn && TradingOperation.매매설정로드계좌 == Boyoo.현재계좌번호)
            {
                TradingOperation.장부준비완료 = true;
                MyLog.AddLogMM($"[장부] 계좌 {Boyoo.현재계좌번호} 잔고·미체결·매매설정 적재 완료 — 자동매매 게이트 개방");
            }
        }
    }
}
