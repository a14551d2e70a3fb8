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

    // 행을 오른쪽 단추로 누르고, 뜬 팝업 메뉴에서 caption 으로 시작하는 항목을 누른다
    static void RightClickMenu(object uc, string handler, GridView v, int row, string caption)
    {
        var dgv = v.GridControl.Controls.OfType<DataGridView>().First();
        var r = dgv.GetCellDisplayRectangle(0, row, false);
        Call(uc, handler, v, new MouseEventArgs(MouseButtons.Right, 1, dgv.Left + r.X + 3, dgv.Top + r.Y + 3, 0));
        var menu = ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
            .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
        IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection c) => c.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(All(i.DropDownItems)));
        All(menu.Items).First(i => i.Text.StartsWith(caption)).PerformClick();
        menu.Close();
    }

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
        using (var host = new Form { Width = 500, Height = 700 })
        using (var uc = new ucThema { Dock = DockStyle.Fill })
        using (var bm = new ucBookmark())                           // FrmMain 처럼 곁의 북마크 패널이 추가를 받는다
        {
            bm.LoadBookmarkData();
            host.Controls.Add(uc);
            host.Show();
            Application.DoEvents();
            var tv = F<GridView>(uc, "gridViewThema");
            var jv = F<GridView>(uc, "gridViewThemaJm");
            Assert.Equal(MySocket.ServerThema.Count, tv.DataRowCount);
            Assert.Equal(new[] { "005930", "000660" }, Rows<SThemaJmInfo>(jv).Select(j => j.shcode));
            Assert.Equal("삼성전자", Rows<SThemaJmInfo>(jv)[0].jmname);

            tv.FocusedRowHandle = MySocket.ServerThema.FindIndex(t => t.themaName == "2차전지");
            Assert.Equal(new[] { "247540", "086520" }, Rows<SThemaJmInfo>(jv).Select(j => j.shcode));
            Call(uc, "gridViewThemaJm_RowCellClick", jv, new RowCellClickEventArgs(MouseButtons.Left, 1, 0, 0, 1, null, null));
            Assert.Equal("086520", GlobalCurrent.현재종목코드);

            var filter = tv.GridControl.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<TextBox>()).First();
            filter.Text = "전지";                                   // 필터 줄 → 테마 목록이 좁혀진다
            Assert.Equal(1, tv.RowCount);
            Assert.Equal("2차전지", ((SThemaInfo)tv.GetFocusedRow()).themaName);
            filter.Text = "";

            // 종목 우클릭 → 관심그룹 메뉴 → 다른 그룹에 추가 → 서버에 들어간다
            var grp = MySocket.ServerBookmarkParents.Last();
            RightClickMenu(uc, "GridViewThemaJm_MouseDown", jv, 0, $"[{grp.groupName}] 추가");
            string code = ((SThemaJmInfo)jv.GetFocusedRow()).shcode;
            Assert.True(MySocket.Start());
            Assert.Contains(MySocket.ServerBookmarkChildren, c => c.bookmarkPid == grp.ID && c.shcode == code);
        }
    }

    [Fact]
    public void Bookmark_group_add_rename_delete_and_stock_add_remove_reach_the_server()
    {
        Ui();
        using (var host = new Form { Width = 500, Height = 900 })
        using (var uc = new ucBookmark { Dock = DockStyle.Fill })
        {
            host.Controls.Add(uc);
            host.Show();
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
            Call(uc, "gridViewChild_RowCellClick", cv, new RowCellClickEventArgs(MouseButtons.Left, 1, 0, 0, 0, null, null));
            Assert.Equal("005930", GlobalCurrent.현재종목코드);          // 클릭 → 현재 종목
            cv.FocusedRowHandle = 1;
            Call(uc, "gridViewChild_KeyDown", cv, new KeyEventArgs(Keys.Enter));
            Assert.Equal("000660", GlobalCurrent.현재종목코드);          // Enter → 현재 종목
            GlobalCurrent.북마크삭제(g.ID, "005930");
            Assert.Equal(new[] { "000660" }, Rows<BookmarkChildView>(cv).Select(c => c.shcode));
            var other = MySocket.ServerBookmarkParents.First(p => p.ID != g.ID);
            RightClickMenu(uc, "gridViewChild_MouseDown", cv, 0, "관심 " + other.groupName);   // 다른 그룹으로 이동
            Assert.Equal(0, cv.DataRowCount);
            F<ToggleSwitch>(uc, "toggleSwitchEdit").IsOn = true;
            pv.SetRowCellValue(pv.FocusedRowHandle, "groupName", "바뀐그룹");

            Assert.True(MySocket.Start());                     // 서버에서 다시 읽어 확인
            Assert.Equal("바뀐그룹", MySocket.ServerBookmarkParents.Single(p => p.ID == g.ID).groupName);
            Assert.DoesNotContain(MySocket.ServerBookmarkChildren, c => c.bookmarkPid == g.ID);
            Assert.Contains(MySocket.ServerBookmarkChildren, c => c.bookmarkPid == other.ID && c.shcode == "000660");

            string acc = Boyoo.현재계좌번호;                      // 미니 그리드: Boyoo 장부의 보유·미체결
            Boyoo.현재계좌번호 = "ACC";
            JM jm = GlobalValue.jmDic["005380"];
            Boyoo.보유생성("ACC", jm, 5, 5, 200000, 1_000_000, 1_050_000, 50_000, 5);
            Boyoo.미체결생성("ACC", jm, "T9-1", "", MDMSGB.매수, 3, 0, 3, 190000, "00", 거래소.KRX);
            Call(uc, "Ti_Tick", null, EventArgs.Empty);
            Assert.Contains(Rows<DataRowView>(F<GridView>(uc, "gridViewHaveMini")), r => (string)r["종목코드"] == "005380" && (long)r["보유수량"] == 5);
            Assert.Contains(Rows<DataRowView>(F<GridView>(uc, "gridViewNoneMini")), r => (string)r["주문번호"] == "T9-1" && (long)r["미체결수량"] == 3);
            Boyoo.보유제거("ACC", "005380"); Boyoo.미체결제거("ACC", "T9-1"); jm.have.보유초기화();
            Boyoo.현재계좌번호 = acc;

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
        // 분봉 디스플레이 설정: 라벨 하나를 끄고 확인 → 저장
        var old = GlobalSetting.MinDispLabels;
        GlobalSetting.MinDispLabels = new HashSet<string>(FrmMinDispSetting.라벨전체);
        using (var f = new FrmMinDispSetting())
        {
            f.Show();
            f.Controls.OfType<CheckEdit>().Single(c => c.Text == "수평유지").Checked = false;
            f.Controls.OfType<SimpleButton>().Single(b => b.Text == "확인").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        Assert.Equal(FrmMinDispSetting.라벨전체.Where(l => l != "수평유지"), GlobalSetting.MinDispLabels);
        Assert.Contains(File.ReadAllLines(GlobalSetting.SettingFile), l => l.StartsWith("MinDispLabels=수평돌파") && !l.Contains("수평유지"));
        GlobalSetting.SaveMinDispLabels(old);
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
        var oldClient = ClassEbest.client;
        Broker.Current = new DayBroker();
        ClassEbest.WireBrokerEventBridge();
        const string RB = @"C:\Healer\RoleBook\";
        foreach (string d in new[] { ChartSimilarity.CorpusDir, RB + "판정요청", RB + "정답지_내의견", RB + "추출보정", RB + "T1716기관외인FM데이터" }) if (Directory.Exists(d)) Directory.Delete(d, true);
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
            F<SimpleButton>(rb, "btnSaveJungdapjiMyOpinion").PerformClick();   // 내의견·추출보정 패킷(.txt+.png)
            F<SimpleButton>(rb, "btnSaveBojung").PerformClick();
            foreach (string d in new[] { "정답지_내의견", "추출보정" })
                Assert.Equal(new[] { ".png", ".txt" }, Directory.GetFiles(RB + d).Select(Path.GetExtension).OrderBy(x => x));

            // t1716: 대역 LS 서버에 로그인한 세션으로 조회 → 폴더에 저장
            Directory.CreateDirectory(ClassEbest.RES_PATH);
            File.Copy(Path.Combine(TestKit.RepoDir(Path.Combine("stubs", "res")), "t1716.res"), ClassEbest.RES_PATH + "t1716.res", true);
            var ls = new XingApiLib.XingApiClient();
            Assert.True(ls.Connect("demo.ls-sec.co.kr", 20001, 1000) && ls.Login("screens", "pw", "", 0, false));
            ls.OnReceiveData += (s, e) => XingApiLib.RawQuery.DispatchResponse(e.Packet, e.RawData);   // ClassEbest.InitQueries 의 응답 길
            ls.OnMessage += (s, e) => XingApiLib.RawQuery.DispatchMessage(e.RequestID, e.MsgCode, e.Message, e.IsError);
            ClassEbest.client = ls;
            F<SimpleButton>(rb, "btnGet1716").PerformClick();
            Pump(() => log.Text.Contains("건 수신") || log.Text.Contains("[t1716] 오류"), "t1716");
            string[] t1716 = File.ReadAllLines(Directory.GetFiles(RB + "T1716기관외인FM데이터").Single());
            Assert.Contains("(000660) 외인/기관", t1716[0]);
            Assert.True(t1716.Length > 3);

            F<SimpleButton>(rb, "btnSendDecisionRequest").PerformClick();
            Pump(() => Directory.Exists(@"C:\Healer\RoleBook\판정요청") && Directory.GetFiles(@"C:\Healer\RoleBook\판정요청").Length > 0, "판정요청");
            Assert.Contains("판정: 보류", File.ReadAllText(Directory.GetFiles(@"C:\Healer\RoleBook\판정요청")[0]));
            Assert.Equal("sk-standin", GlobalSetting.DeepSeekApiKey);

            F<SimpleButton>(rb, "btnSimilar").PerformClick();
            Pump(() => log.Text.Contains("부합률") || log.Text.Contains("[유사판례] 실패"), "유사판례");
            Assert.Contains("부합률", log.Text);
            var sim = Application.OpenForms.Cast<Form>().Single(f => f.Text.StartsWith("유사판례"));
            F<ListView>(sim, "_lv").Items[0].Selected = true;
            Call(sim, "Lv_DoubleClick", null, EventArgs.Empty);   // 판례 파일 열기 — Mono 는 .png 를 셸로 못 열어 실패 상자
            Assert.Contains("열기 실패", LastBox);                  // (없는 파일이면 "찾을 수 없습니다")
        }
        finally
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("유사판례")).ToList()) f.Dispose();
            rb.Dispose(); host.Dispose(); main.Dispose();
            Broker.Current = old;
            ClassEbest.client = oldClient;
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
