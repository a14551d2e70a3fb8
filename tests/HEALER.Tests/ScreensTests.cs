using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using HEALER;
using XingApiLib.StandIn;
using Xunit;

// 테마·북마크 패널, 키 설정, 룰북 작업창, 계좌 선택 — 대역 서버(HEALER 서버 + 텔레그램/딥시크 HTTP)에 붙여
// 화면의 처리기를 사용자가 누르듯 부른다. 뜨는 메시지 상자는 타이머가 글을 적어 두고 (예/확인으로) 닫는다.
public class ScreensTests : IDisposable
{
    readonly StandInServer.StandIn _server;
    readonly List<string> _boxes = new List<string>();
    readonly List<string> _added;
    readonly System.Windows.Forms.Timer _boxCloser = new System.Windows.Forms.Timer { Interval = 50 };

    public ScreensTests()
    {
        _server = TestKit.StartStandIn(out string http);
        GlobalSetting.ServerHost = "127.0.0.1";
        GlobalSetting.ServerPort = _server.Healer.Port;
        GlobalSetting.TelegramApiBase = GlobalSetting.DeepSeekApiBase = http;
        GlobalValue.LoginId = "devaccount";
        // 없던 종목만 넣고 끝나면 뺀다(LS 로그인 시험의 종목마스터를 흐리지 않게)
        _added = MarketData.Stocks.Where(s => GlobalValue.AddJm(s.Code, s.Name, s.Market, "0", s.RecPrice, s.UpLimit, s.DnLimit) != null).Select(s => s.Code).ToList();
        Assert.True(MySocket.Start());
    }

    public void Dispose()
    {
        _boxCloser.Dispose();
        _server.Stop();
        foreach (string c in _added) GlobalValue.jmDic.TryRemove(c, out _);
    }

    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    static object Call(object o, string name, params object[] a) => o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, a);
    static List<T> Rows<T>(GridView v) => Enumerable.Range(0, v.DataRowCount).Select(h => (T)v.GetRow(h)).ToList();
    string LastBox => _boxes.LastOrDefault() ?? "";

    // await 뒤 이어지는 처리기를 이 (시험) 스레드에 모았다가 Pump 가 돌린다
    sealed class PumpContext : SynchronizationContext
    {
        public static readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> Q = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) => Q.Enqueue((d, state));
    }

    // UI 스레드 준비: 이어지는 처리기를 이 스레드로 돌리고, 메시지 상자 닫기 타이머를 켠다
    void Ui()
    {
        SynchronizationContext.SetSynchronizationContext(new PumpContext());
        _boxCloser.Tick += (s, e) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                _boxes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f) ?? f.Text);
                var b = f.Controls.OfType<Button>().ToList();
                (b.FirstOrDefault(x => x.Text.Contains("Yes") || x.Text.Contains("예")) ?? b.First()).PerformClick();
            }
        };
        _boxCloser.Start();
    }

    static void Pump(Func<bool> until, string what = "", int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            while (PumpContext.Q.TryDequeue(out var w)) w.Item1(w.Item2);
            Thread.Sleep(5);
        }
        Assert.True(until(), "시간 안에 오지 않음: " + what);
    }

    [Fact]
    public void Thema_themes_then_a_themes_stocks_and_a_click_selects_the_stock()
    {
        Ui();
        using (var uc = new ucThema())
        {
            var tv = F<GridView>(uc, "gridViewThema");
            var jv = F<GridView>(uc, "gridViewThemaJm");
            Assert.Equal(MySocket.ServerThema.Count, tv.DataRowCount);
            Assert.Equal(new[] { "005930", "000660" }, Rows<SThemaJmInfo>(jv).Select(j => j.shcode));
            Assert.Equal("삼성전자", Rows<SThemaJmInfo>(jv)[0].jmname);

            tv.FocusedRowHandle = MySocket.ServerThema.FindIndex(t => t.themaName == "2차전지");
            Assert.Equal(new[] { "247540", "086520" }, Rows<SThemaJmInfo>(jv).Select(j => j.shcode));
            Call(uc, "gridViewThemaJm_RowCellClick", jv, new RowCellClickEventArgs(MouseButtons.Left, 1, 0, 0, 1, null, null));
            Assert.Equal("086520", GlobalCurrent.현재종목코드);
        }
    }

    [Fact]
    public void Bookmark_group_add_rename_delete_and_stock_add_remove_reach_the_server()
    {
        Ui();
        using (var uc = new ucBookmark())
        {
            uc.LoadBookmarkData();
            var pv = F<GridView>(uc, "gridViewParent");
            var cv = F<GridView>(uc, "gridViewChild");
            var txt = F<TextEdit>(uc, "txtGroupName");
            int n = pv.DataRowCount;
            txt.Text = "  ";                                   // 빈 그룹명은 받지 않는다
            Assert.False(uc.AddBookMarkGroup());
            txt.Text = "시험그룹";
            Call(uc, "btnAddGroup_Click", null, EventArgs.Empty);
            Assert.Equal(n + 1, pv.DataRowCount);
            var g = (SBookmarkParent)pv.GetFocusedRow();        // 새 그룹에 포커스
            Assert.Equal("시험그룹", g.groupName);

            GlobalCurrent.북마크추가(g.ID, "005930", "삼성전자");
            GlobalCurrent.북마크추가(g.ID, "000660", "SK하이닉스");
            GlobalCurrent.북마크삭제(g.ID, "005930");
            Assert.Equal(new[] { "000660" }, Rows<BookmarkChildView>(cv).Select(c => c.shcode));
            F<ToggleSwitch>(uc, "toggleSwitchEdit").IsOn = true;
            pv.SetRowCellValue(pv.FocusedRowHandle, "groupName", "바뀐그룹");

            Assert.True(MySocket.Start());                     // 서버에서 다시 읽어 확인
            Assert.Equal("바뀐그룹", MySocket.ServerBookmarkParents.Single(p => p.ID == g.ID).groupName);
            Assert.Equal(new[] { "000660" }, MySocket.ServerBookmarkChildren.Where(c => c.bookmarkPid == g.ID).Select(c => c.shcode));

            uc.LoadBookmarkData();
            pv.FocusedRowHandle = MySocket.ServerBookmarkParents.FindIndex(p => p.ID == g.ID);
            Call(uc, "btnDeleteGroup_Click", null, EventArgs.Empty);   // 확인 상자 → 예
            Assert.Contains("바뀐그룹", LastBox);
            Assert.True(MySocket.Start());
            Assert.DoesNotContain(MySocket.ServerBookmarkParents, p => p.ID == g.ID);
            Assert.Equal(n, pv.DataRowCount);
        }
    }

    [Fact]
    public void KeySetting_saves_key_token_channel_and_the_test_send_is_answered()
    {
        Ui();
        using (var f = new FrmKeySetting())
        {
            F<TextEdit>(f, "txtDeepSeek").Text = "  ";          // 빈 키 → 비활성 안내
            Call(f, "BtnSaveDeep_Click", null, EventArgs.Empty);
            Assert.Contains("비웠습니다", LastBox);
            Assert.Equal("", GlobalSetting.DeepSeekApiKey);
            F<TextEdit>(f, "txtDeepSeek").Text = "sk-standin";
            Call(f, "BtnSaveDeep_Click", null, EventArgs.Empty);
            Assert.Equal("sk-standin", GlobalSetting.DeepSeekApiKey);

            F<TextEdit>(f, "txtToken").Text = " 7000000001:HEALER-standin-token ";
            F<TextEdit>(f, "txtChannel").Text = "@healer_test ";
            Call(f, "BtnSaveTelegram_Click", null, EventArgs.Empty);
            Assert.Equal("7000000001:HEALER-standin-token", GlobalSetting.TelegramBotToken);
            Assert.Equal("@healer_test", GlobalSetting.TelegramChannel);
            bool send = GlobalSetting.TelegramExtractSend;
            F<CheckEdit>(f, "chkTelegramExtract").Checked = !send;
            Assert.Equal(!send, GlobalSetting.TelegramExtractSend);
            Assert.Contains("TelegramChannel=@healer_test", File.ReadAllText(GlobalSetting.SettingFile));

            int boxes = _boxes.Count;
            Call(f, "BtnTest_Click", null, EventArgs.Empty);
            Pump(() => _boxes.Count > boxes, "텔레그램 결과");
            Assert.Contains("전송 성공", LastBox);
            Assert.Contains("텔레그램 알림 테스트", File.ReadAllText(_server.TelegramLog));
        }
    }

    // 시험용 브로커 — 데이터셋 일봉을 한 번에 돌려준다(룰북 작업창이 읽을 차트용)
    class DayBroker : Broker
    {
        public override string BrokerName => "시험";
        public override void RequestDailyChart(string code, 차트주기 p, int cnt, bool isNext, ChartCursor cur)
        {
            DataTable t = TableHelper.CreateChartTable();
            foreach (var b in isNext ? new List<Bar>() : MarketData.Daily(code))
            {
                DataRow r = t.NewRow();
                r["date"] = b.Date; r["open"] = b.Open; r["high"] = b.High; r["low"] = b.Low; r["close"] = b.Close;
                r["jdiff_vol"] = (double)b.Volume; r["value"] = b.Value;
                t.Rows.Add(r);
            }
            RaiseDailyChart(new ChartItems { Shcode = code, Period = p, IsNext = isNext, Table = t });
        }
        public override void RequestMinuteChart(string code, int ncnt, bool isToday, DateTime date, int cnt, bool isNext, ChartCursor cur) { }
        public override void SubscribeReal(string shcode) { }
        public override void RequestCash() { }
        public override void RequestHave() { }
        public override void RequestNone() { }
        public override void SendOrder(ORDER ord) { }
    }

    [Fact]
    public void RoleBook_reload_judge_answer_sheets_and_similar_cases()
    {
        Ui();
        Broker old = Broker.Current;
        Broker.Current = new DayBroker();
        ClassEbest.WireBrokerEventBridge();
        foreach (string d in new[] { ChartSimilarity.CorpusDir, @"C:\Healer\RoleBook\판정요청" }) if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(@"C:\Healer\RoleBook");
        File.WriteAllText(@"C:\Healer\RoleBook\룰북.txt", "규칙: 수평 저항 돌파만 매수.");
        var main = new FrmMain();
        var host = new Form { Width = 1400, Height = 900 };
        host.Controls.Add(main.uct);
        host.Show();
        var t0 = DateTime.Now;
        Pump(() => DateTime.Now - t0 > TimeSpan.FromMilliseconds(300));
        var rb = new FrmRoleBookTest { Owner = main };
        rb.Show();
        try
        {
            var log = F<DevExpress.XtraRichEdit.RichEditControl>(rb, "rEditConversationDisplay");
            F<SimpleButton>(rb, "btnLoadRoleBook").PerformClick();
            Assert.Contains("룰북 로드 완료", LastBox);
            F<TextEdit>(rb, "txtDeepSeekApiKey").Text = "sk-standin";
            F<SimpleButton>(rb, "btnSendDecisionRequest").PerformClick();    // 차트 없음 → 안내
            Assert.Contains("캔들이 없습니다", LastBox);

            // 종목마다 차트를 띄워 정답지 저장(두 종목은 30봉 앞으로 넘겨 한 장 더) → 코퍼스 10장
            var bar = F<System.Windows.Forms.ScrollBar>(main.uct, "hScrollBar1");
            foreach (var s in MarketData.Stocks.Concat(MarketData.Stocks.Take(2)).Select((s, i) => (s.Code, i)))
            {
                GlobalCurrent.종목선정(s.Code);
                Pump(() => main.uct.currentJmCode == s.Code && F<bool>(main.uct, "hasFinishedInitial") && main.uct.GetVisibleCandleText() != null, "차트 " + s.Code);
                if (s.i >= MarketData.Stocks.Count) bar.Value = Math.Max(0, bar.Value - 30);
                F<MemoEdit>(rb, "memoEditCorrect").Text = "정답 " + s.i;
                F<SimpleButton>(rb, "btnSaveCorrect").PerformClick();
                Assert.Contains("정답지 저장 완료", LastBox);
            }
            Assert.Equal(10, Directory.GetFiles(ChartSimilarity.CorpusDir, "*.png").Length);

            F<SimpleButton>(rb, "btnSendDecisionRequest").PerformClick();
            Pump(() => Directory.Exists(@"C:\Healer\RoleBook\판정요청") && Directory.GetFiles(@"C:\Healer\RoleBook\판정요청").Length > 0, "판정요청");
            Assert.Contains("판정: 보류", File.ReadAllText(Directory.GetFiles(@"C:\Healer\RoleBook\판정요청")[0]));
            Assert.Equal("sk-standin", GlobalSetting.DeepSeekApiKey);

            F<SimpleButton>(rb, "btnSimilar").PerformClick();
            Pump(() => log.Text.Contains("부합률") || log.Text.Contains("[유사판례] 실패"), "유사판례");
            Assert.Contains("부합률", log.Text);
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text.StartsWith("유사판례"));
        }
        finally
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("유사판례")).ToList()) f.Dispose();
            rb.Dispose(); host.Dispose(); main.Dispose();
            Broker.Current = old;
            ClassEbest.WireBrokerEventBridge();
        }
    }

    [Fact]
    public void AccountSelect_refuses_no_account_then_writes_the_last_account_back()
    {
        Ui();
        var (list, acc, pw0) = (Boyoo.계좌리스트, Boyoo.현재계좌번호, Boyoo.현재계좌비밀번호);
        Boyoo.계좌리스트 = new List<string> { "55501234501", "55501234502" };
        Boyoo.현재계좌번호 = null;
        Boyoo.마지막계좌번호 = "55501234502";
        Boyoo.마지막계좌비밀번호 = "1234";
        using (var f = new FrmAccountSelect())
        {
            var cbo = F<ComboBox>(f, "cboAccount");
            var pw = F<TextBox>(f, "txtPassword");
            Assert.Equal("55501234502", cbo.SelectedItem);                // 마지막 계좌·비밀번호 미리 채움
            Assert.Equal("1234", pw.Text);
            cbo.SelectedIndex = -1;
            Call(f, "BtnOk_Click", null, EventArgs.Empty);
            Assert.Contains("계좌를 선택", LastBox);
            Assert.Null(f.SelectedAccount);

            cbo.SelectedIndex = 0;
            pw.Text = "0000";
            Call(f, "BtnOk_Click", null, EventArgs.Empty);
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        Boyoo.마지막계좌번호 = Boyoo.마지막계좌비밀번호 = "";
        GlobalSetting.Load();                                           // 다음 실행처럼 설정에서 복원
        Assert.Equal("55501234501", Boyoo.마지막계좌번호);
        Assert.Equal("0000", Boyoo.마지막계좌비밀번호);
        (Boyoo.계좌리스트, Boyoo.현재계좌번호, Boyoo.현재계좌비밀번호) = (list, acc, pw0);
    }
}
