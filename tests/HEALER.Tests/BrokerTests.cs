using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HEALER;
using XingApiLib.StandIn;
using Xunit;

// 한 번 로그인(LS 대역 서버)해 두고 ClassEbest 를 프로그램이 부르는 대로 부른다.
// 응답은 로그인한 UI 스레드(메시지 루프)로 돌아온다 — 실제 xingAPI 처럼.
public class LsFixture : IDisposable
{
    /// <summary>
    /// Every EbestLogined result is recorded here in order. The event fires on the UI thread while
    /// tests read the list from theirs, so both sides lock the list.
    /// </summary>
    public readonly List<bool> Logins = new List<bool>();
    /// <summary>
    /// -1 means the value has not been captured yet. Only the first successful login sets it, so
    /// later relogins leave it unchanged. Login_fills_master_and_accounts compares it with the
    /// stock master size.
    /// </summary>
    public int JmCountAtLogin = -1;
    public string Acct;
    /// <summary>
    /// This is assigned on the UI thread and read only after ready.Wait(). If it is still null,
    /// creating the synchronization context failed.
    /// </summary>
    SynchronizationContext _ui;
    readonly Thread _thread;

    public LsFixture()
    {
        // Stub resource files are copied over any existing ones. The path is built by plain
        // concatenation, so RES_PATH is expected to end with a directory separator.
        Directory.CreateDirectory(ClassEbest.RES_PATH);
        foreach (string f in Directory.GetFiles(TestKit.RepoDir(Path.Combine("stubs", "res"))))
            File.Copy(f, ClassEbest.RES_PATH + Path.GetFileName(f), true);

        // ready is set in the finally block, so the constructor wakes up whether context setup
        // succeeded or threw.
        var ready = new ManualResetEventSlim();
        (_thread = new Thread(() =>
        {
            // 창 체계를 세우다 난 예외도 남기고 기다리는 쪽을 풀어 준다(테스트 호스트에서 이 스레드의 예외는 소리 없이 사라진다)
            try { SynchronizationContext.SetSynchronizationContext(_ui = new WindowsFormsSynchronizationContext()); }
            catch (Exception e) { lock (Errors) Errors.Add(e); return; }
            finally { ready.Set(); }
            // UI 스레드의 예외(그리기·타이머)는 테스트 호스트에서 이 스레드를 조용히 끝내 Ui() 가 영원히 기다린다 — 모아 두고 시험을 떨어뜨린다
            Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); };
            // Each exception that escapes Application.Run is recorded and the loop is restarted,
            // so Ui() calls keep being served. Run returns normally only after Dispose posts
            // ExitThread.
            while (true) try { Application.Run(); return; } catch (Exception e) { lock (Errors) Errors.Add(e); }
        }) { IsBackground = true }).Start();
        ready.Wait();
        // If the context was never created, the fixture fails here with the collected errors
        // instead of hitting a null _ui later.
        lock (Errors) Assert.True(_ui != null, "UI 스레드: " + string.Join("\n", Errors));

        // The handler is subscribed before login is requested so the first result cannot be
        // missed.
        ClassEbest.EbestLogined += ok => { lock (Logins) { Logins.Add(ok); if (ok && JmCountAtLogin < 0) JmCountAtLogin = GlobalValue.jmDic.Count; } };
        Ui(() => ClassEbest.TryEbestLogin(false, "tester", "pw", ""));
        // Exactly one result is expected from the initial login. Lost_session_relogs_in_silently
        // later counts further results from this point.
        Wait(() => Logins.Count == 1);
        // This stores the same arguments that were passed to TryEbestLogin above.
        LsAutoRelogin.Remember(false, "tester", "pw", "");
        // The first account returned by login becomes the current account. The login test expects
        // two accounts in the list.
        Acct = Boyoo.현재계좌번호 = Boyoo.계좌리스트[0];
        Boyoo.현재계좌비밀번호 = "0000";
        // These run on the UI thread, after the current account and its password are set on the
        // lines above.
        Ui(() => { ClassEbest.InitT22200Cash(); ClassEbest.InitT0424Have(); ClassEbest.InitT0425None(); });
    }

    public readonly List<Exception> Errors = new List<Exception>();
    /// <summary>
    /// Send blocks until the action has finished on the UI thread. Errors is never cleared, so once
    /// any UI exception is recorded, every later Ui() call fails too.
    /// </summary>
    public void Ui(Action a) { _ui.Send(_ => a(), null); lock (Errors) Assert.True(Errors.Count == 0, "UI 스레드 예외: " + string.Join("\n", Errors)); }

    /// <summary>
    /// The condition is polled every 20 ms until the deadline (default 15 s), then checked once
    /// more inside the assertion. A condition that turns true right at the timeout still passes.
    /// </summary>
    public static void Wait(Func<bool> cond, int ms = 15000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!cond() && DateTime.Now < until) Thread.Sleep(20);
        Assert.True(cond(), "시간 안에 오지 않음");
    }

    // 남은 창(다른 스레드의 알림 팝업도)을 닫고 UI 스레드가 끝나기를 기다린다 — 창 루프가 도는 스레드를 남긴 채 도메인을 내리지 않게
    public void Dispose()
    {
        // Close is posted to each form's own thread with BeginInvoke, so forms owned by other
        // threads close correctly. InvalidOperationException covers a form whose handle is already
        // gone.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) try { f.BeginInvoke((Action)f.Close); } catch (InvalidOperationException) { }   // 그새 닫힌 창
        // ExitThread ends Application.Run on the UI thread. Join waits up to 10 s, then the loop
        // allows up to 100 × 50 ms = 5 s for forms on other threads to close.
        _ui.Post(_ => Application.ExitThread(), null);
        _thread.Join(10000);
        for (int i = 0; i < 100 && Application.OpenForms.Count > 0; i++) Thread.Sleep(50);
    }
}

/// <summary>
/// This ties LsFixture to the "LS" collection name used by BrokerTests and ChartTests.
/// </summary>
[CollectionDefinition("LS")] public class LsCollection : ICollectionFixture<LsFixture> { }

[Collection("LS")]
public class BrokerTests
{
    readonly LsFixture fx;
    public BrokerTests(LsFixture f) { fx = f; }
    static void Wait(Func<bool> c, int ms = 15000) => LsFixture.Wait(c, ms);

    [Fact]
    public void Login_fills_master_and_accounts()
    {
        Assert.True(fx.Logins[0]);
        Assert.Equal(MarketData.Stocks.Count, fx.JmCountAtLogin);   // EbestLogined(true) 는 종목마스터 뒤
        Assert.Equal(MarketData.Stocks[0].RecPrice, GlobalValue.jmDic["005930"].기준가);
        Assert.Equal(2, Boyoo.계좌리스트.Count);
        Assert.False(string.IsNullOrEmpty(Boyoo.계좌명맵[fx.Acct]));
    }

    [Fact]
    public void Nxt_flags_from_t9945()
    {
        Wait(() => GlobalValue.jmDic["000660"].isNxt);
        Assert.False(GlobalValue.jmDic["005930"].isNxt);
    }

    [Fact]
    public void T8407_sweep_sets_price_volume_value()
    {
        JM jm = GlobalValue.jmDic["035420"];
        jm.거래량 = 0; jm.거래대금 = 0;
        Bar before = MarketData.Daily("035420").Last();   // 장중이면 오늘 봉이 분마다 자란다
        fx.Ui(ClassEbest.멀티현재가받기시작);
        Wait(() => jm.거래대금 > 0);
        Bar after = MarketData.Daily("035420").Last();
        // The daily bar can grow between the two reads during the session, so the expected range
        // runs from the before-bar to the after-bar.
        Assert.InRange(jm.거래량, (double)before.Volume, after.Volume);
        // Value is divided by 1e6 and rounded to match the scale of 거래대금. For example,
        // 2,345,600,000 becomes 2346.
        Assert.InRange(jm.거래대금, Math.Round(before.Value / 1e6), Math.Round(after.Value / 1e6));   // 백만원
    }

    [Fact]
    public void T1411_margin_sweep_sets_rates()
    {
        // The margin-rate sweep gets a longer 20 s limit than the default.
        Wait(() => ClassEbest.증거금률조회완료, 20000);
        Assert.Equal(40, GlobalValue.jmDic["086520"].위탁증거금율);
        Assert.Equal(60, GlobalValue.jmDic["086520"].신용증거금율);
        Assert.Equal(100, GlobalValue.jmDic["293490"].신용증거금율);
    }

    [Fact]
    public void Index_daily_series()
    {
        Wait(() => GlobalChart.KosdaqDates != null);
        Assert.True(GlobalChart.KospiDates.Length >= 400);
        // The last KOSPI date, at the index of the final "001" daily bar, must be the current
        // trading day.
        Assert.Equal(MarketData.TradingDay, GlobalChart.KospiDates[MarketData.Daily("001").Count - 1]);
        Assert.Equal(MarketData.Daily("301")[0].Close, GlobalChart.KosdaqClose[0], 2);
    }

    [Fact]
    public void Stock_daily_and_minute_chart_arrive_as_ChartItems()
    {
        ChartItems day = null, min = null;
        ClassEbest.EbestChartReceive8410 += c => day = c;
        ClassEbest.EbestChartReceive8412 += c => min = c;
        fx.Ui(() => ClassEbest.Get8410("196170", "2", "100", false, ""));
        Wait(() => day != null);
        // The first request asks for 100 daily bars. Row 99 must be today and IsNext must report
        // more data behind it.
        Assert.Equal(100, day.Table.Rows.Count);
        Assert.Equal(MarketData.TradingDay, (DateTime)day.Table.Rows[99]["date"]);
        Assert.True(day.IsNext);
        // Passing true with day.CtsDate continues from where the first batch ended.
        fx.Ui(() => ClassEbest.Get8410("196170", "2", "2000", true, day.CtsDate));   // 이어받기: 나머지
        // The continuation must deliver exactly the remaining bars (total − 100) and leave IsNext
        // false.
        Wait(() => day.Table.Rows.Count == MarketData.Daily("196170").Count - 100 && !day.IsNext);
        // Count − 2 picks the day before the newest daily bar.
        DateTime past = MarketData.Daily("196170")[MarketData.Daily("196170").Count - 2].Date;
        fx.Ui(() => ClassEbest.Get8412("196170", "1", false, past, "500", false, "", ""));
        Wait(() => min != null);
        // 390 one-minute rows are expected, the last stamped 15:30 on that past day, with Ncnt 1.
        Assert.Equal(390, min.Table.Rows.Count);
        Assert.Equal(past.AddHours(15).AddMinutes(30), (DateTime)min.Table.Rows[389]["date"]);
        Assert.Equal(1, min.Ncnt);
    }

    [Fact]
    public void Order_through_MaemaeTime_is_filled_and_booked()
    {
        JM jm = GlobalValue.jmDic["247540"];
        // The order is for 3 shares at price 0, sent through the same MaemaeTime path the program
        // uses.
        fx.Ui(() => MaemaeTime.주문전송해야함("", "KRX", jm, 신정취.신규주문, 3, 0, "2", "03", ""));
        Wait(() => Boyoo.보유찾기(fx.Acct, "247540")?.보유수량 == 3);
        Assert.Equal(3, jm.have.매도가능수량);
        // Only the first CntNone entries of ArrayNone are live open orders. The order must
        // disappear from them once it is filled.
        Wait(() => !Boyoo.ArrayNone.Take(Boyoo.CntNone).Any(n => n.종목코드 == "247540"));
    }

    [Fact]
    public void Rejected_order_restores_reserved_buy_trigger_and_cash()
    {
        JM jm = GlobalValue.jmDic["293490"];
        매매설정 m = jm._매매설정;
        TradingOperation.매매설정추가(m);
        m.예약매수스위치 = false;   // 예약매수가 발동해 꺼진 상태
        // Cash is set to 1,000,000 so the test can prove that the reserved amount is given back.
        Boyoo.SetCash(0, 1_000_000);
        // This price is 10% above the upper limit (for example, 130,000 becomes 143,000). The test
        // expects such an order to be rejected.
        long 한참위 = (long)(jm.상한가 * 1.1);
        fx.Ui(() => MaemaeTime.주문전송해야함("예약매수", "KRX", jm, 신정취.신규주문, 1, 한참위, "2", "00", ""));
        // After the rejection, the reserved-buy switch must be turned back on. Cash must return to
        // 1,000,000 and 거부복원시각 must be recent.
        Wait(() => m.예약매수스위치);
        Assert.Equal(1_000_000, Boyoo.Cash);
        Assert.True((DateTime.Now - m.거부복원시각).TotalMinutes < 1);
    }

    [Fact]
    public void Realtime_trade_fires_price_alarm_to_Telegram()
    {
        var server = TestKit.StartStandIn(out string http);
        GlobalSetting.TelegramApiBase = http;
        GlobalSetting.TelegramBotToken = "7000000001:HEALER-standin-token"; GlobalSetting.TelegramChannel = "@healer";
        GlobalSetting.AlarmEnabled = true;
        JM jm = GlobalValue.jmDic["005380"];
        // The alarm levels are 120% and 80% of the reference price, each rounded to a valid tick.
        double level = MarketData.RoundTick(jm.기준가 * 1.2);
        var alarm = new AlarmSetting("005380", "현대차");
        double low = MarketData.RoundTick(jm.기준가 * 0.8);    // 이하(하방) 알람
        alarm.가격[0] = level; alarm.이상[0] = true;
        alarm.가격[1] = low; alarm.이상[1] = false;
        AlarmOperation.알람저장(alarm);
        // The first trade is one tick below the upper level, so the alarm must not fire yet. The
        // second trade hits the level exactly after 300 ms.
        LsServer.Trade("005380", level - MarketData.Tick(level));
        Thread.Sleep(300);
        LsServer.Trade("005380", level);
        // 알림의 현재가가 그 선을 넘은 체결가여야 한다 — 넘기 전의 틱(라이브 틱 포함)에서 먼저 울린 슬롯은 다시 울리지 않으므로 여기서 걸린다
        Wait(() => File.Exists(server.TelegramLog) && File.ReadAllText(server.TelegramLog).Contains($"🔔 현대차 {level:#,0} 상방돌파\\n현재가 {level:#,0}"));
        LsServer.Trade("005380", low);
        // A trade at the lower level must then produce the downward alert, which carries the same
        // price.
        Wait(() => File.ReadAllText(server.TelegramLog).Contains($"🔔 현대차 {low:#,0} 하방돌파\\n현재가 {low:#,0}"));
        server.Stop();
    }

    [Fact]
    public void Lost_session_relogs_in_silently()
    {
        var old = ClassEbest.client;
        int before;
        lock (fx.Logins) before = fx.Logins.Count;
        // The test expects a failed login result followed by a successful one. It also expects a
        // new, connected client object in place of the old one.
        old.SimulateSessionLost();
        Wait(() => fx.Logins.Count >= before + 2);
        Assert.Equal(new[] { false, true }, fx.Logins.Skip(before).Take(2));
        Assert.NotSame(old, ClassEbest.client);
        Assert.True(ClassEbest.client.IsConnected());
    }
}
