/*
 * Drives the theme, bookmark, key-setting, minute-display, rule-book and account-picker screens
 * against a StandIn server whose HEALER port and HTTP base come from TestKit. Each fact first
 * calls Ui(), which installs PumpContext and starts a 50 ms timer. The timer records each message
 * box's title in _boxes and then clicks Yes/예, or the first button. Pump runs DoEvents and drains
 * the queued continuations until a condition holds. After changes, MySocket.Start is called again
 * to reread what the server stored. The rule-book fact runs inside LsFixture.Ui, so its chart and
 * t1716 replies arrive on the logged-in thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using HEALER;
using XingApiLib.StandIn;
using Xunit;

// 테마·북마크 패널, 키 설정, 룰북 작업창, 계좌 선택 — 대역 서버(HEALER 서버 + 텔레그램/딥시크 HTTP)에 붙여
// 컨트롤을 사용자가 하듯 누른다(창 메시지·PerformClick). 뜨는 메시지 상자는 타이머가 제목을 적어 두고 (예/확인으로) 닫는다.
// 룰북 작업창의 차트와 t1716 은 LS 로그인 세션(ClassEbest → LsBroker → LS 대역)으로 받는다.
[Collection("LS")]
public class ScreensTests : IDisposable
{
    /// <summary>
    /// fx holds the LS session; only the rule-book fact uses it.
    /// </summary>
    readonly LsFixture fx;
    readonly StandInServer.StandIn _server;
    /// <summary>
    /// _boxes keeps message-box titles in the order they appeared; LastBox returns the newest, or
    /// empty when there is none.
    /// </summary>
    readonly List<string> _boxes = new List<string>();
    /// <summary>
    /// The closer checks the open forms every 50 ms once Ui starts it.
    /// </summary>
    readonly System.Windows.Forms.Timer _boxCloser = new System.Windows.Forms.Timer { Interval = 50 };

    public ScreensTests(LsFixture f)
    {
        fx = f;
        _server = TestKit.StartStandIn(out string http);
        GlobalSetting.ServerHost = "127.0.0.1";
        GlobalSetting.ServerPort = _server.Healer.Port;
        GlobalSetting.TelegramApiBase = GlobalSetting.DeepSeekApiBase = http;
        GlobalValue.LoginId = "devaccount";
        // The facts read MySocket.ServerThema and the bookmark lists loaded by this Start.
        Assert.True(MySocket.Start());
    }

    public void Dispose()
    {
        _boxCloser.Dispose();
        _server.Stop();
    }

    static T F<T>(Control o, string name) where T : Control => Input.Find<T>(o, name);
    static GridView V(Control o, string grid) => (GridView)F<DevExpress.XtraGrid.GridControl>(o, grid).MainView;
    /// <summary>
    /// The DataGridView inside the GridControl is what receives clicks and key input.
    /// </summary>
    static DataGridView Dgv(GridView v) => v.GridControl.Controls.OfType<DataGridView>().First();
    /// <summary>
    /// ClickRow clicks 3 pixels into the row's first cell, with the left button unless right is
    /// set.
    /// </summary>
    static void ClickRow(GridView v, int row, bool right = false) { var g = Dgv(v); var r = g.GetCellDisplayRectangle(0, row, false); Input.Click(g, r.X + 3, r.Y + 3, right); }
    /// <summary>
    /// Rows walks row handles 0 to DataRowCount − 1 and casts each row to T; a wrong T throws
    /// InvalidCastException.
    /// </summary>
    static List<T> Rows<T>(GridView v) => Enumerable.Range(0, v.DataRowCount).Select(h => (T)v.GetRow(h)).ToList();
    string LastBox => _boxes.LastOrDefault() ?? "";

    // 행을 오른쪽 단추로 누르고, 뜬 팝업 메뉴에서 caption 으로 시작하는 항목을 누른다
    static void RightClickMenu(GridView v, int row, string caption)
    {
        ClickRow(v, row, right: true);
        var menu = Input.OpenMenu();
        // All flattens the menu recursively, so items nested in drop-downs can be matched as well
        // as top-level ones.
        IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection c) => c.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(All(i.DropDownItems)));
        All(menu.Items).First(i => i.Text.StartsWith(caption)).PerformClick();
        menu.Close();
    }

    // await 뒤 이어지는 처리기를 이 (시험) 스레드에 모았다가 Pump 가 돌린다
    sealed class PumpContext : SynchronizationContext
    {
        /// <summary>
        /// Q is static, so callbacks posted through any PumpContext are drained by the same Pump
        /// loop.
        /// </summary>
        public static readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)> Q = new System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object)>();
        /// <summary>
        /// Only Post is overridden: Send keeps the base behaviour, and posted callbacks run only
        /// when Pump drains the queue.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => Q.Enqueue((d, state));
    }

    // UI 스레드 준비: 이어지는 처리기를 이 스레드로 돌리고, 메시지 상자 닫기 타이머를 켠다
    void Ui()
    {
        // With PumpContext on the test thread, awaits started here resume only inside Pump.
        SynchronizationContext.SetSynchronizationContext(new PumpContext());
        Input.WatchMenus();
        _boxCloser.Tick += (s, e) =>
        {
            // ToList snapshots OpenForms, because clicking a button closes a form and changes the
            // collection; boxes are found by the form type name MessageBoxForm.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                // The title is recorded before the box is answered, so tests can compare LastBox
                // or count boxes.
                _boxes.Add(f.Text);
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
        // what names the awaited event in the failure message.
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
            // A single DoEvents lets the panel fill its grids after Show.
            Application.DoEvents();
            var tv = V(uc, "gridControl1");
            var jv = V(uc, "gridControl2");
            // The theme grid has one row per ServerThema entry, and the stock grid starts on the
            // first theme's stocks.
            Assert.Equal(MySocket.ServerThema.Count, tv.DataRowCount);
            Assert.Equal(new[] { "005930", "000660" }, Rows<SThemaJmInfo>(jv).Select(j => j.shcode));
            Assert.Equal("삼성전자", Rows<SThemaJmInfo>(jv)[0].jmname);

            // Focusing the row at 2차전지's index switches the stock grid to that theme's stocks.
            tv.FocusedRowHandle = MySocket.ServerThema.FindIndex(t => t.themaName == "2차전지");
            Assert.Equal(new[] { "247540", "086520" }, Rows<SThemaJmInfo>(jv).Select(j => j.shcode));
            // Clicking the second row, 086520, makes it the current stock.
            ClickRow(jv, 1);
            Assert.Equal("086520", GlobalCurrent.현재종목코드);

            // The filter box is the first TextBox inside a Panel in the theme grid control.
            var filter = tv.GridControl.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<TextBox>()).First();
            filter.Text = "전지";                                   // 필터 줄 → 테마 목록이 좁혀진다
            // After typing 전지, only 2차전지 is left, and it is the focused row.
            Assert.Equal(1, tv.RowCount);
            Assert.Equal("2차전지", ((SThemaInfo)tv.GetFocusedRow()).themaName);
            filter.Text = "";

            // 종목 우클릭 → 관심그룹 메뉴 → 다른 그룹에 추가 → 서버에 들어간다
            var grp = MySocket.ServerBookmarkParents.Last();
            RightClickMenu(jv, 0, $"[{grp.groupName}] 추가");
            // The right-clicked row is focused, so its code is the one that was added.
            string code = ((SThemaJmInfo)jv.GetFocusedRow()).shcode;
            // Start rereads the bookmarks from the server, so the check shows the add was stored
            // there.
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
            var pv = V(uc, "gridControlParent");
            var cv = V(uc, "gridControlChild");
            var txt = F<TextEdit>(uc, "txtGroupName");
            int n = pv.DataRowCount;
            txt.Text = "  ";                                   // 빈 그룹명은 받지 않는다
            // A name made only of spaces makes AddBookMarkGroup return false.
            Assert.False(uc.AddBookMarkGroup());
            txt.Text = "시험그룹";
            F<SimpleButton>(uc, "btnAddGroup").PerformClick();
            Assert.Equal(n + 1, pv.DataRowCount);
            var g = (SBookmarkParent)pv.GetFocusedRow();        // 새 그룹에 포커스
            Assert.Equal("시험그룹", g.groupName);
            txt.Text = " 시험그룹 ";                            // 있는 이름은 다시 넣지 않고 그 그룹에 포커스
            F<SimpleButton>(uc, "btnAddGroup").PerformClick();
            // Assert.Same checks that the very same group object stays focused, not a duplicate.
            Assert.Same(g, pv.GetFocusedRow());

            // 북마크추가 adds to group g directly, and the child grid lists 005930 and then 000660.
            GlobalCurrent.북마크추가(g.ID, "005930", "삼성전자");
            GlobalCurrent.북마크추가(g.ID, "000660", "SK하이닉스");
            ClickRow(cv, 0);
            Assert.Equal("005930", GlobalCurrent.현재종목코드);          // 클릭 → 현재 종목
            cv.FocusedRowHandle = 1;
            // Enter is sent to the inner DataGridView, which passes the key to the grid.
            Input.Enter(Dgv(cv));
            Assert.Equal("000660", GlobalCurrent.현재종목코드);          // Enter → 현재 종목
            GlobalCurrent.북마크삭제(g.ID, "005930");
            // After 북마크삭제, only 000660 remains in this group.
            Assert.Equal(new[] { "000660" }, Rows<BookmarkChildView>(cv).Select(c => c.shcode));
            var other = MySocket.ServerBookmarkParents.First(p => p.ID != g.ID);
            RightClickMenu(cv, 0, "관심 " + other.groupName);   // 다른 그룹으로 이동
            // Moving its last stock empties g's child grid.
            Assert.Equal(0, cv.DataRowCount);
            // Edit mode is switched on before the name cell is written.
            F<ToggleSwitch>(uc, "toggleSwitchEdit").IsOn = true;
            pv.SetRowCellValue(pv.FocusedRowHandle, "groupName", "바뀐그룹");

            Assert.True(MySocket.Start());                     // 서버에서 다시 읽어 확인
            Assert.Equal("바뀐그룹", MySocket.ServerBookmarkParents.Single(p => p.ID == g.ID).groupName);
            Assert.DoesNotContain(MySocket.ServerBookmarkChildren, c => c.bookmarkPid == g.ID);
            Assert.Contains(MySocket.ServerBookmarkChildren, c => c.bookmarkPid == other.ID && c.shcode == "000660");

            // The current account is saved here and put back after the mini-grid check.
            string acc = Boyoo.현재계좌번호;                      // 미니 그리드: Boyoo 장부의 보유·미체결
            Boyoo.현재계좌번호 = "ACC";
            JM jm = GlobalValue.jmDic["005380"];
            Boyoo.보유생성("ACC", jm, 5, 5, 200000, 1_000_000, 1_050_000, 50_000, 5);
            Boyoo.미체결생성("ACC", jm, "T9-1", "", MDMSGB.매수, 3, 0, 3, 190000, "00", 거래소.KRX);
            // The mini grids must show 005380 with 5 held and order T9-1 with 3 unfilled; Pump
            // waits because they may update later.
            Pump(() => Rows<DataRowView>(V(uc, "gridControlHaveMini")).Any(r => (string)r["종목코드"] == "005380" && (long)r["보유수량"] == 5)
                    && Rows<DataRowView>(V(uc, "gridControlNoneMini")).Any(r => (string)r["주문번호"] == "T9-1" && (long)r["미체결수량"] == 3), "미니 그리드");
            // The holding, the order and jm's own holding are cleared so they do not carry over
            // into other tests.
            Boyoo.보유제거("ACC", "005380"); Boyoo.미체결제거("ACC", "T9-1"); jm.have.보유초기화();
            Boyoo.현재계좌번호 = acc;

            // Reloading lines pv's rows up with ServerBookmarkParents, so the group's list index
            // can serve as its row handle.
            uc.LoadBookmarkData();
            pv.FocusedRowHandle = MySocket.ServerBookmarkParents.FindIndex(p => p.ID == g.ID);
            F<SimpleButton>(uc, "btnDeleteGroup").PerformClick();   // 확인 상자 → 예
            // The box closer answered 예 and recorded the title 북마크 그룹 삭제.
            Assert.Equal("북마크 그룹 삭제", LastBox);
            Assert.True(MySocket.Start());
            Assert.DoesNotContain(MySocket.ServerBookmarkParents, p => p.ID == g.ID);
            // n is the group count from before the test, so this shows the group is gone from the
            // grid.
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
            f.Show();
            F<SimpleButton>(f, "btnSaveDeep").PerformClick();
            // Saving a key made of spaces stores an empty key.
            Assert.Equal("", GlobalSetting.DeepSeekApiKey);
            F<TextEdit>(f, "txtDeepSeek").Text = "sk-standin";
            F<SimpleButton>(f, "btnSaveDeep").PerformClick();
            Assert.Equal("sk-standin", GlobalSetting.DeepSeekApiKey);

            // The spaces around the token and channel are trimmed on save, as the asserts below
            // show.
            F<TextEdit>(f, "txtToken").Text = " 7000000001:HEALER-standin-token ";
            F<TextEdit>(f, "txtChannel").Text = "@healer_test ";
            F<SimpleButton>(f, "btnSaveTelegram").PerformClick();
            Assert.Equal("7000000001:HEALER-standin-token", GlobalSetting.TelegramBotToken);
            Assert.Equal("@healer_test", GlobalSetting.TelegramChannel);
            bool send = GlobalSetting.TelegramExtractSend;
            // Toggling the checkbox flips TelegramExtractSend at once, with no save button.
            F<CheckEdit>(f, "chkTelegramExtract").Checked = !send;
            Assert.Equal(!send, GlobalSetting.TelegramExtractSend);
            // The settings file on disk carries the channel as TelegramChannel=….
            Assert.Contains("TelegramChannel=@healer_test", File.ReadAllText(GlobalSetting.SettingFile));

            // boxes is the count so far; the result of the test send shows up as one more box.
            int boxes = _boxes.Count;
            F<SimpleButton>(f, "btnTest").PerformClick();
            Pump(() => _boxes.Count > boxes, "텔레그램 결과");
            // The telegram log on the StandIn server shows that the test text arrived.
            Assert.Contains("텔레그램 알림 테스트", File.ReadAllText(_server.TelegramLog));
        }
        // 분봉 디스플레이 설정: 라벨 하나를 끄고 확인 → 저장
        var old = GlobalSetting.MinDispLabels;
        // All labels start on, so unticking one leaves a known set.
        GlobalSetting.MinDispLabels = new HashSet<string>(FrmMinDispSetting.라벨전체);
        using (var f = new FrmMinDispSetting())
        {
            f.Show();
            // Unticking 수평유지 and pressing 확인 closes the form with OK.
            f.Controls.OfType<CheckEdit>().Single(c => c.Text == "수평유지").Checked = false;
            f.Controls.OfType<SimpleButton>().Single(b => b.Text == "확인").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        Assert.True(GlobalSetting.MinDispLabels.SetEquals(FrmMinDispSetting.라벨전체.Where(l => l != "수평유지")));
        Assert.Contains(File.ReadAllLines(GlobalSetting.SettingFile), l => l.StartsWith("MinDispLabels=수평돌파") && !l.Contains("수평유지"));
        GlobalSetting.SaveMinDispLabels(old);
    }

    [Fact]
    public void RoleBook_reload_judge_answer_sheets_and_similar_cases() => fx.Ui(() =>
    {
        // ctx is the LS session's context; it is restored in finally because Ui() replaces it.
        var ctx = SynchronizationContext.Current;   // 로그인한 UI 스레드에서 (차트·t1716 응답이 여기로 온다)
        Ui();
        const string RB = @"C:\Healer\RoleBook\";
        // Old corpus and output folders are removed, so the file counts below start from zero.
        foreach (string d in new[] { ChartSimilarity.CorpusDir, RB + "판정요청", RB + "정답지_내의견", RB + "추출보정", RB + "T1716기관외인FM데이터" }) if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(@"C:\Healer\RoleBook");
        // A one-line rule book is written for btnLoadRoleBook to load.
        File.WriteAllText(@"C:\Healer\RoleBook\룰북.txt", "규칙: 수평 저항 돌파만 매수.");
        var main = new FrmMain();
        var host = new Form { Width = 1400, Height = 900 };
        // Only FrmMain's chart control, uct, is placed on the host form.
        host.Controls.Add(main.uct);
        host.Show();
        var t0 = DateTime.Now;
        // This pumps for 300 ms before the rule-book window opens.
        Pump(() => DateTime.Now - t0 > TimeSpan.FromMilliseconds(300));
        var rb = new FrmRoleBookTest { Owner = main };
        rb.Show();
        try
        {
            var log = F<DevExpress.XtraRichEdit.RichEditControl>(rb, "rEditConversationDisplay");
            F<SimpleButton>(rb, "btnLoadRoleBook").PerformClick();
            // Loading the rule book raises a box titled 룰북.
            Assert.Equal("룰북", LastBox);
            F<TextEdit>(rb, "txtDeepSeekApiKey").Text = "sk-standin";
            int boxes = _boxes.Count;
            F<SimpleButton>(rb, "btnSendDecisionRequest").PerformClick();    // 차트 없음 → 안내
            // With no chart shown yet, the request raises one notice box and creates no 판정요청
            // folder.
            Assert.Equal(boxes + 1, _boxes.Count);
            Assert.False(Directory.Exists(RB + "판정요청"));

            // 종목마다 차트를 띄워 정답지 저장(두 종목은 30봉 앞으로 넘겨 한 장 더) → 코퍼스 10장
            var bar = F<System.Windows.Forms.ScrollBar>(main.uct, "hScrollBar1");
            // Each stock is taken once, then the first two again. i counts all saves, so i ≥
            // Stocks.Count marks a repeat.
            foreach (var s in MarketData.Stocks.Concat(MarketData.Stocks.Take(2)).Select((s, i) => (s.Code, i)))
            {
                GlobalCurrent.종목선정(s.Code);
                // This waits until the chart shows the selected stock and has visible candle text.
                Pump(() => main.uct.currentJmCode == s.Code && main.uct.GetVisibleCandleText() != null, "차트 " + s.Code);
                // For a repeat, the scroll bar moves 30 back, held at a minimum of 0, so the saved
                // chart differs from the first.
                if (s.i >= MarketData.Stocks.Count) bar.Value = Math.Max(0, bar.Value - 30);
                F<MemoEdit>(rb, "memoEditCorrect").Text = "정답 " + s.i;
                F<SimpleButton>(rb, "btnSaveCorrect").PerformClick();
            }
            Assert.Equal(10, Directory.GetFiles(ChartSimilarity.CorpusDir, "*.png").Length);
            F<SimpleButton>(rb, "btnSaveJungdapjiMyOpinion").PerformClick();   // 내의견·추출보정 패킷(.txt+.png)
            F<SimpleButton>(rb, "btnSaveBojung").PerformClick();
            // Each of the two folders must hold exactly one .png and one .txt.
            foreach (string d in new[] { "정답지_내의견", "추출보정" })
                Assert.Equal(new[] { ".png", ".txt" }, Directory.GetFiles(RB + d).Select(Path.GetExtension).OrderBy(x => x));

            // t1716: 로그인한 LS 세션으로 조회 → 폴더에 저장
            F<SimpleButton>(rb, "btnGet1716").PerformClick();
            // Either a count message or a t1716 error ends the wait; only a success lets the file
            // checks below pass.
            Pump(() => log.Text.Contains("건 수신") || log.Text.Contains("[t1716] 오류"), "t1716");
            // The query writes a single file; its first line names 000660, and the file has more
            // than three lines.
            string[] t1716 = File.ReadAllLines(Directory.GetFiles(RB + "T1716기관외인FM데이터").Single());
            Assert.Contains("(000660) 외인/기관", t1716[0]);
            Assert.True(t1716.Length > 3);

            F<SimpleButton>(rb, "btnSendDecisionRequest").PerformClick();
            // With a chart and a key in place, the request writes a file whose text contains 판정:
            // 보류.
            Pump(() => Directory.Exists(@"C:\Healer\RoleBook\판정요청") && Directory.GetFiles(@"C:\Healer\RoleBook\판정요청").Length > 0, "판정요청");
            Assert.Contains("판정: 보류", File.ReadAllText(Directory.GetFiles(@"C:\Healer\RoleBook\판정요청")[0]));
            // The key typed into the window has been stored in GlobalSetting.
            Assert.Equal("sk-standin", GlobalSetting.DeepSeekApiKey);

            F<SimpleButton>(rb, "btnSimilar").PerformClick();
            Pump(() => log.Text.Contains("부합률") || log.Text.Contains("[유사판례] 실패"), "유사판례");
            Assert.Contains("부합률", log.Text);
            // The similar-cases result opens a form whose title starts with 유사판례.
            var sim = Application.OpenForms.Cast<Form>().Single(f => f.Text.StartsWith("유사판례"));
            var lv = Input.All(sim).OfType<ListView>().Single();
            lv.Items[0].Selected = true;
            boxes = _boxes.Count;
            var items = Input.Inner(lv);   // Mono 의 ListView 항목 영역
            // The first item's position is converted from ListView coordinates into the inner item
            // area's coordinates.
            var at = items.PointToClient(lv.PointToScreen(lv.Items[0].Bounds.Location));
            Input.Send(items, Input.Dbl, at.X + 3, at.Y + 3, 1); Input.Send(items, Input.Up, at.X + 3, at.Y + 3);   // 판례 파일 열기 — Mono 는 .png 를 셸로 못 열어 실패 상자
            // A new box appearing is what ends this wait.
            Pump(() => _boxes.Count > boxes, "판례 열기");
        }
        finally
        {
            // Any 유사판례 form is disposed along with the other windows, and the LS context is put
            // back even when an assert has failed.
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("유사판례")).ToList()) f.Dispose();
            rb.Dispose(); host.Dispose(); main.Dispose();
            SynchronizationContext.SetSynchronizationContext(ctx);
        }
    });

    [Fact]
    public void AccountSelect_refuses_no_account_then_writes_the_last_account_back()
    {
        Ui();
        // The account list, current account and password are saved here and restored at the end.
        var (list, acc, pw0) = (Boyoo.계좌리스트, Boyoo.현재계좌번호, Boyoo.현재계좌비밀번호);
        Boyoo.계좌리스트 = new List<string> { "55501234501", "55501234502" };
        Boyoo.현재계좌번호 = null;
        Boyoo.마지막계좌번호 = "55501234502";
        Boyoo.마지막계좌비밀번호 = "1234";
        using (var f = new FrmAccountSelect())
        {
            f.Show();
            var cbo = f.Controls.OfType<ComboBox>().Single();
            var pw = f.Controls.OfType<TextBox>().Single();
            var ok = f.Controls.OfType<Button>().Single(b => b.Text == "확인");
            Assert.Equal("55501234502", cbo.SelectedItem);                // 마지막 계좌·비밀번호 미리 채움
            Assert.Equal("1234", pw.Text);
            // With no account selected, 확인 raises one box and leaves SelectedAccount null.
            cbo.SelectedIndex = -1;
            ok.PerformClick();
            Assert.Single(_boxes);
            Assert.Null(f.SelectedAccount);

            cbo.SelectedIndex = 0;
            pw.Text = "0000";
            ok.PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        Boyoo.마지막계좌번호 = Boyoo.마지막계좌비밀번호 = "";
        // Load rereads the settings file, so the account and password picked in the form come back
        // from the saved settings.
        GlobalSetting.Load();                                           // 다음 실행처럼 설정에서 복원
        Assert.Equal("55501234501", Boyoo.마지막계좌번호);
        Assert.Equal("0000", Boyoo.마지막계좌비밀번호);
        (Boyoo.계좌리스트, Boyoo.현재계좌번호, Boyoo.현재계좌비밀번호) = (list, acc, pw0);
    }
}
