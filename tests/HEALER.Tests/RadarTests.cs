/*
 * Drives the ucChoochool radar, hosted on a Form, through daily, minute, review-gated,
 * timer-driven and past-date extraction. The same formula-built bars fill jmDic, and each test
 * checks the grids, labels, telegram log, report files and snapshot HTTP answers. The constructor
 * starts a StandIn server for telegram output, sets every extraction flag to off, clears jmDic and
 * deletes the exclusion file. Dispose restores the console, closes the host form (on the LS UI
 * thread when a fixture was made) and stops the server. Until pumps window messages until a
 * condition holds or its time runs out, then asserts the condition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using HEALER;
using Xunit;

// 화면·전역 상태(jmDic, GlobalSetting, 스냅샷 서버)를 함께 쓰므로 테스트는 차례로 돈다
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 추출 레이더(ucChoochool): FrmMain 처럼 new ucChoochool() 을 폼에 얹고, jmDic 은 식으로 만든 봉으로 채운다.
[Collection("radar")]
public class RadarTests : IDisposable
{
    // SnapshotServer 는 빈 포트에서 (기본 39181 은 같은 기계의 다른 실행이 쥐고 있을 수 있다) — 첫 ucChoochool 보다 먼저 정한다
    static readonly string Snap;
    /// <summary>
    /// Snap is the base URL that every snapshot query below is built on.
    /// </summary>
    static RadarTests() { int p = TestKit.FreePort(); Environment.SetEnvironmentVariable("HEALER_SNAP_PORT", p.ToString()); Snap = "http://127.0.0.1:" + p; }
    /// <summary>
    /// A single HttpClient is shared by every test in the class.
    /// </summary>
    static readonly HttpClient Http = new HttpClient();
    readonly StandInServer.StandIn _standIn;
    readonly string _tgLog;
    /// <summary>
    /// Each Radar() call replaces _host, and Dispose closes only the most recent one.
    /// </summary>
    Form _host;

    public RadarTests()
    {
        _standIn = TestKit.StartStandIn(out string http);   // 텔레그램 대역
        _tgLog = _standIn.TelegramLog;
        GlobalSetting.TelegramApiBase = http;
        GlobalSetting.TelegramBotToken = "7000000001:HEALER-standin-token";
        GlobalSetting.TelegramChannel = "@radar";
        GlobalSetting.TelegramExtractSend = true;
        GlobalSetting.SichongLimitEok = 1000;
        // Review, both automatic extractions and the login id start off in every test; the tests
        // that need them turn them on themselves.
        GlobalSetting.LlmReviewChecked = false;
        GlobalSetting.TelegramExtractAuto = GlobalSetting.MinExtractAuto = false;
        GlobalValue.LoginId = "";
        GlobalValue.jmDic.Clear();
        // Deleting the exclusion file gives each test an empty exclusion list. The minute test
        // writes to this file, and a newly built screen reads it back.
        string exep = Path.Combine(@"C:\Healer", "추출제외종목.txt");
        if (File.Exists(exep)) File.Delete(exep);
    }

    /// <summary>
    /// _out keeps the original console writer, because the auto-extraction test redirects Console
    /// to capture spoken lines.
    /// </summary>
    readonly TextWriter _out = Console.Out;
    /// <summary>
    /// _ls is set only by the auto-extraction test; when it is set, Dispose runs its cleanup on
    /// that fixture's UI thread.
    /// </summary>
    LsFixture _ls;
    // LS 세션의 UI 스레드는 여기서 끝낸다(늦게 닿은 ExitThread 가 다음 시험의 창을 닫지 않게)
    public void Dispose() { Console.SetOut(_out); if (_ls != null) _ls.Ui(() => { _host.Dispose(); Application.ExitThread(); }); else _host?.Dispose(); _standIn.Stop(); }

    // 랠리 80→110 뒤 110 근처 고점 반복, 어제는 골짜기(≈91), 오늘 112 종가로 돌파 (PatternTests 의 수평돌파 꼴)
    static List<(DateTime t, double o, double h, double l, double c)> Bars(Func<int, DateTime> at)
    {
        var l = new List<(DateTime, double, double, double, double)>();
        for (int i = 0; i < 72; i++)
        {
            // mid rises from 80 to 109 for i < 30, then swings 100 ± 9 with a period of 15,
            // peaking near 109 around i = 34, 49 and 64; at i = 71 it is about 91.
            double m = i < 30 ? 80 + i : 100 + 9 * Math.Sin(i * 2 * Math.PI / 15);
            l.Add((at(i), m * 0.995, m * 1.01, m * 0.99, m * 1.005));
        }
        // Index 72 is today; the tuple order is time, open, high, low, close.
        l.Add((at(72), 108, 113, 106.9, 112));
        return l;
    }

    static JM Stock(string code, string name, bool pattern, double 거래대금 = 5000)
    {
        // A market cap of 2e12 keeps the stock above the 1000억 limits the tests set, unless a test
        // lowers it.
        var jm = new JM(code, name, "1", "0", 100, 130, 70) { 시가총액 = 2e12, 거래대금 = 거래대금 };
        // Daily bars are dated one calendar day apart, so index 72 falls on today and index 0 on
        // 72 days earlier.
        var b = Bars(i => DateTime.Today.AddDays(i - 72));
        // With pattern false, every bar is flat at 100 with zero volume.
        jm.serverDayList = b.Select(x => pattern ? new BongDay(x.t, x.o, x.h, x.l, x.c, 1e7, 0) : new BongDay(x.t, 100, 100, 100, 100, 0, 0)).ToList();
        // The same 73 bars are injected as minute bars, one a minute from 09:00 today, so minute
        // extraction sees the same breakout shape.
        jm.Inject서버분봉(Bars(i => DateTime.Today.AddHours(9).AddMinutes(i)).Select(x => new JM.MinBar { 시각 = x.t, 시가 = x.o, 고가 = x.h, 저가 = x.l, 종가 = x.c, 거래량 = 100 }).ToList());
        GlobalValue.jmDic[code] = jm;
        return jm;
    }

    ucChoochool Radar()
    {
        // Input.WatchMenus is called before each screen is built; RowMenu relies on Input.OpenMenu
        // to get the right-click popup.
        Input.WatchMenus();
        var uc = new ucChoochool { Dock = DockStyle.Fill };
        _host = new Form { Width = 900, Height = 800 };
        _host.Controls.Add(uc);
        _host.Show();
        return uc;
    }

    /// <summary>
    /// Find searches every descendant and [0] takes the first match; a missing name throws
    /// IndexOutOfRangeException.
    /// </summary>
    static Control C(Control uc, string name) => uc.Controls.Find(name, true)[0];
    static DevExpress.XtraGrid.GridControl G(Control uc, string grid) => (DevExpress.XtraGrid.GridControl)C(uc, grid);
    /// <summary>
    /// Rows copies the grid's bound DataSource into a new list, so each call sees the current
    /// binding.
    /// </summary>
    static List<ucChoochool.ViewItem> Rows(Control uc, string grid) => ((IEnumerable<ucChoochool.ViewItem>)G(uc, grid).DataSource).ToList();
    static List<ucChoochool.ExepJmView> Exep(Control uc) => ((IEnumerable<ucChoochool.ExepJmView>)G(uc, "gridControlExceptionJm").DataSource).ToList();
    // 그리드의 row 행을 오른쪽 단추로 눌러 뜬 메뉴에서 caption 으로 시작하는 항목을 누른다
    static void RowMenu(Control uc, string grid, int row, string caption)
    {
        // The first DataGridView inside the GridControl is the surface that receives the mouse
        // click.
        var g = G(uc, grid).Controls.OfType<DataGridView>().First();
        // The click lands 3 pixels inside the row's first cell, so the row must be on screen.
        var r = g.GetCellDisplayRectangle(0, row, false);
        Input.Click(g, r.X + 3, r.Y + 3, right: true);
        // Only the first item whose text starts with caption is clicked; First throws if none
        // matches.
        Input.OpenMenu().Items.OfType<ToolStripItem>().First(i => i.Text.StartsWith(caption)).PerformClick();
    }
    /// <summary>
    /// A missing log file reads as empty text, so checks against it fail until the first message is
    /// written.
    /// </summary>
    static string Tg(string path) => File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";

    static void Until(Func<bool> ok, int ms = 20000)
    {
        var sw = Stopwatch.StartNew();
        // DoEvents keeps timers, invokes and grid updates on this thread running while it waits,
        // checking every 20 ms.
        while (!ok() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
        // The condition is checked once more after the loop, so a timeout fails the assertion
        // instead of passing unnoticed.
        Assert.True(ok());
    }

    [Fact]
    public void DailyExtraction_TodayThenYesterday_GridsReportFilesSnapshotAndZeroSignalWarning()
    {
        JM jm = Stock("900010", "레이더갑", true);
        Stock("900002", "정지주", false);      // 거래정지 평봉 — 건너뜀
        Stock("900003", "소형주", true).시가총액 = 5e10;   // 시총 500억 < 제한 1000억 — 건너뜀
        var uc = Radar();

        ((Button)C(uc, "btnStart")).PerformClick();
        // Rows are required as well as the button text, because the button already reads 오늘 추출
        // when idle.
        Until(() => C(uc, "btnStart").Text == "오늘 추출" && Rows(uc, "gridRadar").Count > 0);
        // Single confirms that both the flat stock and the small-cap stock were skipped.
        var main = Rows(uc, "gridRadar").Single();
        Assert.Equal("900010", main.종목코드);
        Assert.EndsWith("돌파", main.라벨);                                               // 수평돌파/이중돌파
        Assert.Equal("1", C(uc, "lblCount").Text);
        Assert.Equal("900010", GlobalCurrent.추출차트라인?.종목코드);                       // 차트 라인
        Until(() => C(uc, "memoEditMyungbun").Text.Contains("레이더갑"));                   // 명분
        Until(() => Tg(_tgLog).Contains(main.라벨 + " · 레이더갑"));                           // 텔레그램 보고
        // Reports go into a per-day folder named with today's date in yyMMdd form.
        string day = Path.Combine(@"C:\Healer-라이브추출", DateTime.Now.ToString("yyMMdd"));
        Assert.Contains(Directory.GetFiles(day, "추출_오늘_*.txt"), f => File.ReadAllText(f).Contains("레이더갑 · " + main.라벨));
        // The snapshot endpoint may not answer at first, so any exception counts as not yet.
        Until(() => { try { return Http.GetStringAsync(Snap + "/extraction").Result.Contains("\"code\":\"900010\""); } catch { return false; } });
        foreach (var r in new[] { "jm", "bars", "reasons", "finance", "themes", "myungbun" })    // 스냅샷의 다른 경로
            Assert.Contains("\"code\":\"900010\"", Http.GetStringAsync(Snap + "/" + r + "?code=900010").Result);
        string bars = Http.GetStringAsync(Snap + "/bars?code=900010&days=500").Result;      // 일봉 = 그 종목의 서버 일봉
        // The closes in the bars JSON must equal SnapshotServer.N of each server daily close, in
        // the same order.
        Assert.Equal(jm.serverDayList.Select(b => SnapshotServer.N(b.종가)), Regex.Matches(bars, "\"close\":([0-9.]+)").Cast<Match>().Select(m => m.Groups[1].Value));
        // An unknown code on /jm answers 404 Not Found.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, Http.GetAsync(Snap + "/jm?code=999999").Result.StatusCode);
        Until(() => C(uc, "memoEditMyungbun").Text.Contains("═══ 시장 대세 ═══"));               // 대세 보드(명분 아래)
        Assert.Contains("   1 레이더갑 +", C(uc, "memoEditMyungbun").Text);

        // 어제 기준: 어제 봉은 골짜기 → 신호 0건 → 결과 확정 보류(그리드 유지) + 경고, 예비에 '수평'
        ((Button)C(uc, "btnStartYesterday")).PerformClick();
        // The yesterday run is over once the warning has been logged and its button text is back.
        Until(() => Tg(_tgLog).Contains("추출 이상 (어제)") && C(uc, "btnStartYesterday").Text == "어제 추출");
        Assert.Contains("스크린통과 1", Tg(_tgLog));
        // gridRadar still holds exactly the one row from the today run.
        Assert.Single(Rows(uc, "gridRadar"));
        Assert.Contains(Rows(uc, "gridControl2"), v => v.종목코드 == "900010" && v.라벨 == "수평");
    }

    [Fact]
    public void MinuteExtraction_FiltersLabelSetAndExclusionList()
    {
        Stock("900011", "분봉갑", true);
        Stock("900012", "거래적음", true, 거래대금: 10);   // 거래대금 필터
        Stock("900013", "제외종목", true);
        GlobalSetting.MinSichongLimitEok = 1000;
        GlobalSetting.MinGuraedaegumLimitEok = 10;       // ×100 = 1000
        GlobalSetting.MinDispLabels = new HashSet<string> { "수평돌파" };
        var uc = Radar();
        ((DevExpress.XtraBars.Navigation.TabPane)C(uc, "tabPane1")).SelectedPage = (DevExpress.XtraBars.Navigation.TabNavigationPage)C(uc, "tabNavigationPage2");
        ((Button)C(uc, "btnStart_Min")).PerformClick();
        // Count > 1 waits for both expected rows; 900012 is left out because its 거래대금 of 10 is
        // below the limit of 1000.
        Until(() => C(uc, "btnStart_Min").Text == "추출" && Rows(uc, "gridControlRadarMin").Count > 1);
        // Rows are sorted before comparing, so grid order is not part of the check.
        Assert.Equal(new[] { "900011 수평돌파", "900013 수평돌파" }, Rows(uc, "gridControlRadarMin").Select(v => v.종목코드 + " " + v.라벨).OrderBy(x => x));
        // 행 우클릭 → 추출제외(1주) → 제외 목록, 다음 회차에서 빠진다
        RowMenu(uc, "gridControlRadarMin", Rows(uc, "gridControlRadarMin").FindIndex(v => v.종목코드 == "900013"), "추출제외 (1주)");
        // The right-click item puts 900013 into the exclusion grid straight away.
        Assert.Contains(Exep(uc), x => x.종목명 == "제외종목");
        ((Button)C(uc, "btnStart_Min")).PerformClick();
        // The next round leaves one row, because the excluded stock is skipped.
        Until(() => C(uc, "btnStart_Min").Text == "추출" && Rows(uc, "gridControlRadarMin").Count == 1);
        Assert.Equal("900011", Rows(uc, "gridControlRadarMin").Single().종목코드);

        // 표시 라벨에서 빼면 다음 회차에 사라지고, 제외 목록은 파일로 남아 새 화면이 다시 읽는다
        GlobalSetting.MinDispLabels = new HashSet<string> { "수평걸침" };
        ((Button)C(uc, "btnStart_Min")).PerformClick();
        // With only 수평걸침 allowed, the 수평돌파 row no longer qualifies and the grid empties.
        Until(() => C(uc, "btnStart_Min").Text == "추출" && Rows(uc, "gridControlRadarMin").Count == 0);
        _host.Dispose();
        var uc2 = Radar();
        // Only 제외종목 was excluded, so the reread list has one entry.
        Assert.Single(Exep(uc2));
        RowMenu(uc2, "gridControlExceptionJm", 0, "제외 해제");
        // 제외 해제 removes the entry from the list immediately.
        Assert.Empty(Exep(uc2));
    }

    [Fact]
    public void ReviewGate_PendingVerdictBadVerdictAndTimeout()
    {
        Stock("900021", "검수갑", true);
        Stock("900022", "검수을", true);
        // With review on, extracted rows wait for a verdict; the 10-second timeout is what the
        // last step of this test waits out.
        GlobalSetting.LlmReviewChecked = true;
        GlobalSetting.LlmReviewTimeoutSec = 10;
        var uc = Radar();

        ((Button)C(uc, "btnStart")).PerformClick();
        // The run counts as done when lblCount shows 0 검수2, which happens before any verdict is
        // posted.
        Until(() => C(uc, "btnStart").Text == "오늘 추출" && C(uc, "lblCount").Text == "0 검수2");
        string pending = Http.GetStringAsync(Snap + "/pending").Result;
        // The round id is the 17 characters that follow the round_id key in the /pending JSON.
        string rid = pending.Split(new[] { "\"round_id\":\"" }, StringSplitOptions.None)[1].Substring(0, 17);
        Assert.Contains("\"code\":\"900021\"", pending);

        // Post sends round_id, code and the 통과 verdict as application/json, with no Origin header.
        HttpResponseMessage Post(string code, string verdict) => Http.PostAsync(Snap + "/review",
            new StringContent("{\"round_id\":\"" + rid + "\",\"code\":\"" + code + "\",\"통과\":\"" + verdict + "\"}", Encoding.UTF8, "application/json")).Result;
        // 브라우저 페이지가 보낸 교차 출처 POST(Origin 헤더)는 판정으로 받지 않는다 — 900022 는 아래에서 무검수로 풀린다
        var page = new HttpRequestMessage(HttpMethod.Post, Snap + "/review") { Content = new StringContent("{\"round_id\":\"" + rid + "\",\"code\":\"900022\",\"통과\":\"합격\"}", Encoding.UTF8, "text/plain") };
        page.Headers.Add("Origin", "http://page.example");
        Assert.Equal(403, (int)Http.SendAsync(page).Result.StatusCode);
        var ok = Post("900021", "합격");
        Assert.True(ok.IsSuccessStatusCode);
        Until(() => Rows(uc, "gridRadar").Any(v => v.종목코드 == "900021" && v.검수 == "합격"));
        var bad = Post("900022", "보류");
        // Only 합격 or 불합격 is accepted; 보류 is refused with a message that names both.
        Assert.False(bad.IsSuccessStatusCode);
        Assert.Contains("'합격' 또는 '불합격'", bad.Content.ReadAsStringAsync().Result);

        // 10초 넘게 판정이 없으면 남은 대기분은 무검수로 풀리고 검수 체크가 꺼진다
        Until(() => Rows(uc, "gridRadar").Any(v => v.종목코드 == "900022" && v.검수 == "무검수"), 30000);
        // The timeout also clears the review checkbox on the screen.
        Assert.False(((CheckBox)C(uc, "chkLlmReview")).Checked);
        Assert.Contains("LLM검수 해제", Tg(_tgLog));
    }

    [Fact]
    public void AutoExtraction_OnTimer_ReportsAndSpeaksOnlyNew_RowSelectsChartAndRationale()
    {
        _ls = new LsFixture();                                    // 첫 체결은 LS 세션의 실시간 체결(005930)로, 종목마스터의 나머지는 뺀다
        // ToList copies the keys first, so jmDic is not changed while it is being enumerated.
        foreach (string k in GlobalValue.jmDic.Keys.Where(k => k != "005930").ToList()) GlobalValue.jmDic.TryRemove(k, out _);
        Stock("900031", "자동갑", true);
        GlobalSetting.TelegramExtractAuto = GlobalSetting.MinExtractAuto = true;
        GlobalSetting.MinSichongLimitEok = 1000;
        GlobalSetting.MinGuraedaegumLimitEok = 10;
        GlobalSetting.MinDispLabels = new HashSet<string> { "수평돌파" };
        ucChoochool uc = null;
        // Both sound checkboxes are ticked so that spoken lines reach the console as [TTS Console]
        // entries.
        _ls.Ui(() => { uc = Radar(); ((CheckBox)C(uc, "chkSound")).Checked = ((CheckBox)C(uc, "chkSound_Min")).Checked = true; });   // 타이머는 그 스레드의 메시지 루프에서
        var tts = new StringWriter();
        // A synchronized writer collects the console output that the spoken-line checks read.
        Console.SetOut(TextWriter.Synchronized(tts));
        var on = Stopwatch.StartNew();                            // 10초 타이머의 첫 틱(켜짐 전환, 첫 체결 전이라 추출 없음)이 지나가게
        // This waits just past 10.5 s, inside a 12 s limit, so the timer's first tick is over.
        Until(() => on.ElapsedMilliseconds > 10500, 12000);
        Assert.Equal("오늘 추출", C(uc, "btnStart").Text);
        // Clicks go through _ls.Ui because the screen lives on the LS fixture's UI thread.
        _ls.Ui(() => ((Button)C(uc, "btnStart")).PerformClick());   // 수동 추출이 자동갑을 이력에 남김
        Until(() => C(uc, "btnStart").Text == "오늘 추출" && Tg(_tgLog).Contains("자동갑"));
        Stock("900032", "자동을", true);
        // sent is the number of pieces the log splits into before the automatic round. If the log
        // ends with a newline, index sent − 1 is that empty tail, and it becomes the first new
        // line; for example, 3 lines give sent = 4 and the new line lands at index 3.
        int sent = Tg(_tgLog).Split('\n').Length;
        // 첫 체결(LS 세션의 실시간 체결) 1분 뒤: 10초 타이머가 일봉·분봉 자동 추출
        XingApiLib.StandIn.LsServer.Trade("005930", XingApiLib.StandIn.MarketData.Daily("005930").Last().Close);
        // The 95 s limit covers the one-minute wait after the trade, plus timer ticks and both
        // extraction runs.
        Until(() => C(uc, "btnStart").Text == "오늘 추출" && C(uc, "btnStart_Min").Text == "추출"
                    && Rows(uc, "gridRadar").Count == 2 && Rows(uc, "gridControlRadarMin").Count == 2 && Tg(_tgLog).Split('\n').Length > sent, 95000);
        // auto is the first line written after the manual round.
        string auto = Tg(_tgLog).Split('\n')[sent - 1];
        Assert.Contains("· 자동을 ·", auto);
        // 자동갑 was already reported by the manual round, so the automatic report names only the new
        // stock.
        Assert.DoesNotContain("자동갑", auto);
        string lbl(string code) => Rows(uc, "gridRadar").Single(v => v.종목코드 == code).라벨;
        // This waits for the minute round's speech before reading all the spoken lines.
        Until(() => tts.ToString().Contains("분봉, "));
        var spoken = tts.ToString().Split('\n').Select(x => x.Trim()).ToList();
        // 자동갑's spoken line comes from the manual round, since sound was already on then.
        Assert.Contains("[TTS Console] 자동갑 " + lbl("900031"), spoken);
        Assert.Contains("[TTS Console] 자동을 " + lbl("900032"), spoken);   // 자동 회차는 신규만

        // 행 선택 → 현재 종목, 차트 라인, 명분
        var gv = (DevExpress.XtraGrid.Views.Grid.GridView)G(uc, "gridRadar").MainView;
        // Focus moves to whichever of the first two rows is not focused, so setting it is a real
        // change.
        int h = gv.FocusedRowHandle == 0 ? 1 : 0;
        var vi = (ucChoochool.ViewItem)gv.GetRow(h);
        // Focus is set on the UI thread; the asserts after it read the globals that this selection
        // updates.
        _ls.Ui(() => gv.FocusedRowHandle = h);
        Assert.Equal(vi.종목코드, GlobalCurrent.현재종목코드);
        Assert.Equal(vi.종목코드, GlobalCurrent.추출차트라인?.종목코드);
        // This waits until the rationale memo names the chosen stock and no longer shows the
        // in-progress text.
        Until(() => C(uc, "memoEditMyungbun").Text.StartsWith("[" + vi.종목명 + "]") && !C(uc, "memoEditMyungbun").Text.Contains("명분 생성 중"));
    }

    [Fact]
    public void PastDateScan_DevAccount_ScansAndStepsTradingDays()
    {
        Stock("005930", "삼성전자", true);                        // 거래일 달력의 기준 종목
        // Logging in as devaccount is what makes the past-date side panel visible.
        GlobalValue.LoginId = "devaccount";
        var uc = Radar();
        Assert.True(C(uc, "sidePanelTest").Visible);
        var date = C(uc, "txtDate_Test");
        string today = DateTime.Today.ToString("yyMMdd"), yday = DateTime.Today.AddDays(-1).ToString("yyMMdd");
        // Scan clicks the test start button, then waits until the button reads 추출 again and at
        // least one row is present.
        void Scan() { ((Button)C(uc, "btnStart_Test")).PerformClick(); Until(() => C(uc, "btnStart_Test").Text == "추출" && Rows(uc, "gridRadar_Test").Count > 0); }

        date.Text = today;
        Scan();
        Assert.EndsWith("돌파", Rows(uc, "gridRadar_Test").Single().라벨);
        // 1+0 here and 0+1 yesterday match one 돌파 row and then one 수평 candidate row.
        Assert.Equal("1+0", C(uc, "lblCount_Test").Text);
        ((Button)C(uc, "btnPre_Test")).PerformClick();
        // Because the bars are dated on every calendar day, the previous trading day is simply
        // yesterday.
        Assert.Equal(yday, date.Text);
        Scan();
        Assert.Equal("수평", Rows(uc, "gridRadar_Test").Single().라벨);   // 어제는 예비
        Assert.Equal("0+1", C(uc, "lblCount_Test").Text);
        ((Button)C(uc, "btnNext_Test")).PerformClick();
        Assert.Equal(today, date.Text);
    }
}
