using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using HEALER;
using ScottPlot.Plottables;
using XingApiLib.StandIn;
using Xunit;
using static Input;

// 차트 패널(ucChartNew): FrmMain 이 만든 uct 를 로그인한 UI 스레드의 폼에 얹는다. 차트는 ClassEbest → LsBroker → LS 대역으로,
// 라인·사선은 대역 서버(MySocket)에 저장된다. 조작은 컨트롤에 창 메시지/PerformClick 로.
[Collection("LS")]
public class ChartTests : IDisposable
{
    readonly LsFixture fx;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own server, FrmMain and
    /// host form.
    /// </summary>
    readonly StandInServer.StandIn _server;
    FrmMain _main;
    Form _host;
    ucChartNew _uc;

    public ChartTests(LsFixture f)
    {
        fx = f;
        _server = TestKit.StartStandIn(out string http);
        GlobalSetting.TelegramApiBase = http;
        GlobalSetting.ServerHost = "127.0.0.1";
        GlobalSetting.ServerPort = _server.Healer.Port;
        GlobalValue.LoginId = "devaccount";
        fx.Ui(() =>
        {
            WatchMenus();
            _main = new FrmMain();          // MySocket.Start + new ucChartNew(this)
            _uc = _main.uct;
            // A 1400×900 host gives the plots a real pixel size. GetPixel and the mouse
            // coordinates used later depend on that size.
            _host = new Form { Width = 1400, Height = 900 };
            _host.Controls.Add(_uc);
            _host.Show();
        });
    }

    public void Dispose()
    {
        // The forms were created on the UI thread, so they are disposed there as well.
        fx.Ui(() => { _host.Dispose(); _main.Dispose(); });
        _server.Stop();
    }

    /// <summary>
    /// f runs on the UI thread and its result is copied back to the test thread.
    /// </summary>
    bool On(Func<bool> f) { bool r = false; fx.Ui(() => r = f()); return r; }
    /// <summary>
    /// On timeout, the failure message includes the calling line, so a failure points at the
    /// waiting step that timed out.
    /// </summary>
    void Until(Func<bool> f, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) { try { LsFixture.Wait(() => On(f)); } catch (Exception e) { Assert.Fail("줄 " + line + ": " + e.Message); } }
    T C<T>(string name) where T : Control => Find<T>(_uc, name);
    ScottPlot.WinForms.FormsPlot Fp => C<ScottPlot.WinForms.FormsPlot>("formsPlotPrice");
    DevExpress.XtraEditors.HScrollBar Sb => C<DevExpress.XtraEditors.HScrollBar>("hScrollBar1");
    /// <summary>
    /// Maximum + 1 is read as the number of loaded candles. For example, Maximum 999 means 1000
    /// candles.
    /// </summary>
    int Total => Sb.Maximum + 1;
    bool Candles(string plot = "formsPlotPrice") => C<ScottPlot.WinForms.FormsPlot>(plot).Plot.GetPlottables().OfType<CandlestickPlot>().Any();
    // 보이는 캔들의 (일자, 고가, 종가) — 내보내기 형식 "일자 시가 고가 저가 종가 거래량 거래대금"
    List<(string d, double h, double c)> View() => _uc.GetVisibleCandleText().Trim().Split('\n').Skip(2).Select(l => l.Trim().Split(' ')).Select(a => (a[0], double.Parse(a[2]), double.Parse(a[4]))).ToList();
    /// <summary>
    /// This maps a view index to the pixel X on the price plot. Any Y coordinate works for this,
    /// and 0 is used.
    /// </summary>
    int X(int viewIdx) => (int)Fp.Plot.GetPixel(new ScottPlot.Coordinates(viewIdx, 0)).X;
    // 모달 상자(Mono MessageBoxForm·저장 대화상자)가 뜨면 answer 로 답하며 act 를 돌린다
    static void WhileModal(Action<Form> answer, Action act)
    {
        // The timer lives on the UI thread and keeps ticking inside the modal loop that act
        // starts. That lets answer handle any modal form whose type name ends in "Form".
        using (var t = new Timer { Interval = 50 })
        {
            t.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.EndsWith("Form") && f.Modal).ToList()) answer(f); };
            t.Start(); act(); t.Stop();
        }
    }

    // 종목 선택(검색어 입력 → Enter) 후 LS 에서 온 일봉이 그려질 때까지
    void Pick(string keyword, string code)
    {
        // The search text is set and Enter is sent on the UI thread, the same as a user typing.
        fx.Ui(() => { var txt = C<TextEdit>("txtJmCode"); txt.Focus(); txt.Text = keyword; Input.Enter(txt); });
        // The pick is done only when the code has switched, candles are drawn, and the last
        // visible candle is dated today's trading day.
        Until(() => _uc.currentJmCode == code && _uc.GetVisibleCandleText() != null && Candles() && View().Last().d == MarketData.TradingDay.ToString("yyyyMMdd"));
    }

    [Fact]
    public void Stock_chart_periods_scroll_zoom_crosshair_export_screenshot_and_top_most()
    {
        Pick("삼성", "005930");
        // The daily candle count is the baseline for the week and month checks below.
        int daily = Total;
        var d = MarketData.Daily("005930");
        Assert.Equal(d[d.Count - 2].Close, View()[View().Count - 2].c);   // 어제 봉(장중 체결에 흔들리지 않는)
        Assert.True(On(() => C<ScottPlot.WinForms.FormsPlot>("formsPlotVolume").Plot.GetPlottables().Any(p => p is BarPlot)));

        // 휠 확대 → 표시 개수 감소, 오른쪽 끝 유지; 왼쪽 버튼을 오른쪽으로 끌면 과거 쪽으로
        int view = 0, right = 0, v0 = 0;
        // Before zooming, the visible count (LargeChange) and the right edge (Value + LargeChange)
        // are captured.
        fx.Ui(() => { view = Sb.LargeChange; right = Sb.Value + view; Wheel120(Fp); });
        Assert.True(Sb.LargeChange < view);
        Assert.Equal(right, Sb.Value + Sb.LargeChange);
        // Dragging from x 300 to x 400 must lower Value, moving the view toward older bars.
        fx.Ui(() => { v0 = Sb.Value; Drag(Fp, 300, 200, 400, 200); });
        Assert.True(Sb.Value < v0);

        // 크로스헤어 + OHLC 범례
        fx.Ui(() => Send(Fp, Move, Fp.Width / 2, Fp.Height / 2));
        Assert.True(On(() => Fp.Plot.GetPlottables().OfType<Crosshair>().Any(c => c.IsVisible)));
        Assert.StartsWith("시 ", C<Label>("lblOhlcLegend").Text);

        // 내보내기 버튼 → 메뉴 "보이는 캔들" → 저장 대화상자에 경로 → .txt 의 캔들 = 보이는 캔들
        string txt = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        fx.Ui(() =>
        {
            C<SimpleButton>("btnDwnLoadChartData").PerformClick();
            // The save dialog is answered by writing the temp path into the combo box whose text
            // starts with the suggested file name, then clicking Save. Menu item 0 is the
            // visible-candles export.
            WhileModal(f => { f.Controls.OfType<ComboBox>().First(c => c.Text.StartsWith("삼성전자_")).Text = txt; f.Controls.OfType<Button>().First(b => b.Text.Contains("Save")).PerformClick(); },
                () => OpenMenu().Items[0].PerformClick());
        });
        // Both sides skip one header line and ignore blank lines, so only candle rows are
        // compared.
        Assert.Equal(_uc.GetVisibleCandleText().Trim().Split('\n').Skip(1).Select(l => l.Trim()), File.ReadAllLines(txt).Skip(1).Where(l => l.Trim() != "").Select(l => l.Trim()));

        fx.Ui(() => C<CheckButton>("btnWeek").Checked = true);
        // A week has about five trading days. With 1000 daily bars, the weekly count must fall
        // between 166 and 250.
        Until(() => Total < daily / 4 && Total > daily / 6);
        fx.Ui(() => C<CheckButton>("btnMonth").Checked = true);
        // A month has roughly twenty trading days, so the monthly count must be under daily/15.
        Until(() => Total < daily / 15);
        fx.Ui(() => C<CheckButton>("btnDay").Checked = true);
        Until(() => Total == daily);
        // 연속조회(+): LS 의 이어받기 키로 과거 봉을 앞에 붙인다 (첫 1000봉 뒤에 더 있는 데이터셋에서)
        fx.Ui(() => C<SimpleButton>("btnDataPlus").PerformClick());
        // After the continuation, the loaded count must equal the full dataset.
        Until(() => Total == MarketData.Daily("005930").Count);

        fx.Ui(() => C<CheckButton>("chkTopFrm").Checked = true);
        Assert.True(_main.TopMost);
        // 캡처 버튼 우클릭 → 클립보드 + 토스트, 파일 저장
        fx.Ui(() => Input.Click(C<Control>("btnScreenShot"), 5, 5, right: true));
        // The toast is found by a label containing the clipboard message on any open form.
        Assert.True(On(() => Application.OpenForms.Cast<Form>().Any(f => f.Controls.OfType<Label>().Any(l => l.Text.Contains("클립보드에 복사")))));
        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        // SaveChartImage writes the file directly. A size over 1000 bytes is taken as a real
        // image.
        fx.Ui(() => _uc.SaveChartImage(png, ucChartNew.CaptureMode.UiExceptMemoButton));
        Assert.True(new FileInfo(png).Length > 1000);
    }

    [Fact]
    public void Lines_and_diagonals_are_kept_on_the_server()
    {
        Pick("005380", "005380");
        // gid and "005380" select this user's rows in the server line table. Has() tests their
        // integer values.
        int gid = MySocket.GetUserGroupid();
        int last = (int)View().Last().c;
        bool Has(Func<double, bool> v) => MySocket.GetLineGroupShcode(gid, "005380").Rows.Cast<System.Data.DataRow>().Any(r => v(Convert.ToInt32(r["value"])));

        fx.Ui(() => { var t = C<TextEdit>("txtAddLine"); t.Text = last.ToString(); Input.Enter(t); });
        Assert.True(Has(v => v == last));
        // 그 가격 위 우클릭 → 삭제, 빈 자리 우클릭 → 그 가격에 수평선
        ScottPlot.Pixel px = default;
        // The price axis is log10, so the click point uses Math.Log10(last). A right-click on the
        // existing line deletes it.
        fx.Ui(() => { px = Fp.Plot.GetPixel(new ScottPlot.Coordinates(1, Math.Log10(last))); Input.Click(Fp, (int)px.X, (int)px.Y, right: true); });
        Assert.False(Has(v => v == last));
        fx.Ui(() => Input.Click(Fp, (int)px.X, (int)px.Y, right: true));
        // A second right-click at the same pixel adds a new line. Turning the pixel back into a
        // price can shift it slightly, so within 1% is accepted.
        Assert.True(Has(v => Math.Abs(v - last) < last * 0.01));

        // 사선: 버튼 켜고 끌어 그림 → 서버에 저장
        fx.Ui(() => { C<CheckButton>("btnDiagonal").Checked = true; Drag(Fp, Fp.Width / 4, Fp.Height / 2, Fp.Width / 2, Fp.Height / 2 - 40); });
        var d = MySocket.GetDiagonals(gid, "005380", "일").Single();
        // 선택 → 왼쪽 끝 한 봉 앞·한 틱 아래, 오른쪽 끝 한 봉 뒤·한 틱 위 → 적용 → 서버 반영
        fx.Ui(() =>
        {
            // Clicking the left anchor selects the diagonal and opens panelControl3. px keeps that
            // anchor pixel for the delete step later.
            var a = Fp.Plot.GetPixel(new ScottPlot.Coordinates(View().FindIndex(v => v.d == d.Date1.ToString("yyyyMMdd")), Math.Log10(d.Price1)));
            px = a;
            Input.Click(Fp, (int)a.X, (int)a.Y);
            var p3 = C<PanelControl>("panelControl3");
            Assert.True(p3.Visible);
            var bs = All(p3).OfType<SimpleButton>().ToList();
            // Buttons with the same arrow text are sorted by Top then Left. The last one in that
            // order counts as the right-end row and the first as the left-end row.
            SimpleButton B(string t, bool rightRow) { var g = bs.Where(b => b.Text == t).OrderBy(b => b.Top).ThenBy(b => b.Left).ToList(); return rightRow ? g.Last() : g.First(); }
            B("▶", true).PerformClick(); B("▲", true).PerformClick(); B("◀", false).PerformClick(); B("▼", false).PerformClick();
            bs.First(b => b.Text == "적용").PerformClick();
        });
        var s = MySocket.GetDiagonals(gid, "005380", "일").Single();
        // After applying, both ends must have moved outward: the left end earlier and lower, the
        // right end later and higher.
        Assert.True(s.Date2 > d.Date2 && s.Price2 > d.Price2 && s.Date1 < d.Date1 && s.Price1 < d.Price1);
        // 오른쪽 끝 너머 연장선 위의 빈 자리 우클릭은 사선을 지우지 않는다
        fx.Ui(() =>
        {
            ScottPlot.Pixel P(DateTime t, double p) => Fp.Plot.GetPixel(new ScottPlot.Coordinates(View().FindIndex(v => v.d == t.ToString("yyyyMMdd")), Math.Log10(p)));
            ScottPlot.Pixel a = P(s.Date1, s.Price1), b = P(s.Date2, s.Price2);
            // 2b − a reflects the left anchor through the right one, landing on the extension
            // beyond the right end. For example, a = (100,300) and b = (200,250) give (300,200).
            Input.Click(Fp, (int)(2 * b.X - a.X), (int)(2 * b.Y - a.Y), right: true);
        });
        Assert.Single(MySocket.GetDiagonals(gid, "005380", "일"));
        // px is still the left-anchor pixel of the selected diagonal, so this right-click hits the
        // line itself.
        fx.Ui(() => Input.Click(Fp, (int)px.X, (int)px.Y, right: true));   // 우클릭 삭제
        Assert.Empty(MySocket.GetDiagonals(gid, "005380", "일"));
    }

    [Fact]
    public void Realtime_candle_tokens_index_ticker_and_index_chart()
    {
        Pick("035420", "035420");
        Pick("005930", "005930");
        // Picking two stocks leaves two tokens, newest first.
        Assert.Equal(new[] { "005930", "035420" }, C<FlowLayoutPanel>("flowLayoutPanel1").Controls.Cast<Control>().Select(c => c.Name));

        // LS 체결(S3_) → 마지막 봉: 이번 주 봉(요일·장 시간과 무관)의 고가가 체결가까지 넓어진다
        int daily = Total;
        fx.Ui(() => C<CheckButton>("btnWeek").Checked = true);
        Until(() => Total < daily / 4);
        double hi = View().Last().h + 1000;
        // The trade is repeated on every poll until the latest weekly candle's high reaches hi,
        // which is the old high + 1000.
        Until(() => { LsServer.Trade("005930", hi); return View().Last().h >= hi; });
        fx.Ui(() => C<CheckButton>("btnDay").Checked = true);
        Until(() => Total == daily);

        // LS 지수 체결(IJ_) → 시세판
        Until(() => { LsServer.Trade("001", 1234.56); return C<Control>("lblJisu").Text.Contains("1,234.56"); });
        // The ticker text also carries a KOSDAQ entry with a color tag.
        Assert.Contains("코스닥 <color=", C<Control>("lblJisu").Text);

        // 지수 시세판 클릭 → 지수 차트(코스피 위/코스닥 아래) → 지난 날 더블클릭 → 그 날 분봉 → 일 버튼 → 다시 클릭하면 종목으로
        var mins = new List<DateTime[]>();
        // Each call records the minute timestamps of one index. The test waits for two calls and
        // expects 390 stamps on the same past day in each.
        ClassEbest.EbestJisuMinuteUpdated += (k, t, o, h, l, c) => { lock (mins) mins.Add(t); };
        double low0 = GlobalChart.KospiLow[0];
        // Zeroing the first low checks that the chart's lower bound comes from positive lows only.
        // The original value is restored after the checks.
        GlobalChart.KospiLow[0] = 0;                           // 첫 봉 저가 없음: 전체 스케일의 아래 끝은 양의 저가에서
        fx.Ui(() => Input.Click(C<Control>("lblJisu"), 3, 3));
        Assert.True(_uc.IsJisuChartMode);
        Assert.True(On(() => Candles() && Candles("formsPlotVolume")));
        Assert.True(On(() => Fp.Plot.Axes.GetLimits().Bottom > GlobalChart.KospiLow.Where(l => l > 0).Min() * 0.9));
        GlobalChart.KospiLow[0] = low0;
        // The double-click lands three bars left of the right edge of the view, which is a past
        // day.
        fx.Ui(() => { Send(Fp, Dbl, X(Sb.LargeChange - 3), Fp.Height / 2, 1); Send(Fp, Up, X(Sb.LargeChange - 3), Fp.Height / 2); });
        LsFixture.Wait(() => mins.Count == 2);
        DateTime jd = mins[0][0].Date;
        Assert.True(jd < MarketData.TradingDay);
        Assert.All(mins, t => Assert.Equal(390, t.Count(x => x.Date == jd)));
        // Switching back to daily and clicking the ticker again must return the chart to the
        // stock.
        fx.Ui(() => { C<CheckButton>("btnDay").Checked = true; Input.Click(C<Control>("lblJisu"), 3, 3); });
        Until(() => !_uc.IsJisuChartMode && _uc.currentJmCode == "005930" && Candles());
    }

    [Fact]
    public void Alarm_and_trading_editors_save_the_reserved_buy_reaches_LS_and_colours_reset()
    {
        Pick("247540", "247540");
        fx.Ui(() =>
        {
            C<SimpleButton>("btn알람추가").PerformClick();
            var alarm = All(_uc).OfType<ucAlarmEdit>().Single();
            Assert.True(alarm.Visible);
            alarm.spin가격1.Value = 300000;
            alarm.Controls.OfType<SimpleButton>().First(b => b.Text == "저장").PerformClick();
            // Saving must store the price in slot 0 and show it in the memo.
            Assert.Equal(300000, AlarmOperation.알람찾기("247540").가격[0]);
            Assert.Contains("300,000", C<MemoEdit>("lblAlarm").Text);
            C<SimpleButton>("btn알람수정").PerformClick();
            Assert.Equal(300000, alarm.spin가격1.Value);
            // The delete confirmation is answered with the button whose text contains "Yes".
            WhileModal(f => f.Controls.OfType<Button>().First(b => b.Text.Contains("Yes")).PerformClick(), () => C<SimpleButton>("btn알람삭제").PerformClick());
            Assert.Null(AlarmOperation.알람찾기("247540"));
            Assert.Equal("설정된 알람 없음", C<MemoEdit>("lblAlarm").Text);
        });

        // 매매설정: 예약매수 돌파가를 지금 값 아래로 → 엔진이 시장가 매수 → LS 가 체결 → 보유
        JM jm = GlobalValue.jmDic["247540"];
        double price = MarketData.Daily("247540").Last().Close;
        Boyoo.SetCash(0, 10_000_000); Boyoo.운용자금 = 10_000_000;
        Panel Header() => All(_uc).OfType<Panel>().First(p => p.Controls.OfType<LabelControl>().Any(l => l.Text == "매매설정"));
        fx.Ui(() =>
        {
            Header().Controls.OfType<SimpleButton>().First(b => b.Text == "추가").PerformClick();
            var trade = All(_uc).OfType<ucTradingEdit>().Single();
            // The breakout price is 90% of the last close, so the current price is already above
            // it. The amount of 2.5 × price buys floor(2.5) = 2 shares, which is the holding
            // awaited below.
            trade.spin예약매수호가.Value = (decimal)(price * 0.9);
            trade.spin예약매수금액.Value = (decimal)(price * 2.5);
            trade.spin손절손실률.Value = 3;
            foreach (string n in new[] { "chk예약매수", "chk손절" }) trade.Controls.OfType<CheckEdit>().First(c => c.Name == n).Checked = true;
            trade.Controls.OfType<SimpleButton>().First(b => b.Text == "저장").PerformClick();
            Assert.Contains("[예약매수] ON", C<MemoEdit>("lblTrade").Text);
            // WireOrderTrigger, the permission flags and Init start the trading engine against the
            // editor's saved setting.
            ClassEbest.WireOrderTrigger();
            TradingOperation.매수가능 = TradingOperation.장부준비완료 = true;
            TradingOperation.Init();
        });
        LsFixture.Wait(() => Boyoo.보유찾기(fx.Acct, "247540")?.보유수량 == 2);
        Assert.False(TradingOperation.매매설정찾기("247540").예약매수스위치);   // 한 번 쏘고 꺼진다
        fx.Ui(() =>
        {
            // Buying is turned off before the setting is deleted through the editor.
            TradingOperation.매수가능 = false;
            Header().Controls.OfType<SimpleButton>().First(b => b.Text == "수정").PerformClick();
            All(_uc).OfType<ucTradingEdit>().Single().Controls.OfType<SimpleButton>().First(b => b.Text == "삭제").PerformClick();
        });
        Assert.Null(TradingOperation.매매설정찾기("247540"));

        // 색상 대화상자: 초기화 → 적용 → ColorsChanged 로 차트가 다시 그려짐
        GlobalSetting.ColorMA5 = System.Drawing.Color.Pink;
        fx.Ui(() =>
        {
            using (var f = new FrmChartSetting())
            {
                f.Show();
                foreach (string b in new[] { "초기화", "적용" }) All(f).OfType<SimpleButton>().First(x => x.Text == b).PerformClick();
            }
        });
        Assert.NotEqual(System.Drawing.Color.Pink.ToArgb(), GlobalSetting.ColorMA5.ToArgb());
        Assert.True(On(() => Candles()));
    }

    [Fact]
    public void Radar_date_jump_extraction_lines_and_a_past_days_minutes()
    {
        Pick("005930", "005930");
        fx.Ui(() => { for (int k = 0; k < 10; k++) Wheel120(Fp); });
        var days = MarketData.Daily("005930").Select(b => b.Date).ToList();
        // Count − Total + Value is the full-data index of the leftmost visible bar. Subtracting 30
        // lands outside the view; for example, 1200 − 1000 + 900 − 30 = 1070.
        DateTime day = days[days.Count - Total + Sb.Value - 30];   // 보이는 범위 왼쪽 바깥
        GlobalCurrent.FM날짜선정("005930", day);
        Until(() => View().Any(v => v.d == day.ToString("yyyyMMdd")));

        // 레이더의 추출 저항선 → 그 가격에 수평선
        bool Drawn(double p) => On(() => Fp.Plot.GetPlottables().OfType<HorizontalLine>().Any(h => Math.Abs(h.Y - Math.Log10(p)) < 1e-9));
        fx.Ui(() => GlobalCurrent.추출차트라인설정(new GlobalCurrent.ChoochoolChartLine { 종목코드 = "005930", 저항선 = 77777 }));
        Assert.True(Drawn(77777));

        // 그 날 캔들 더블클릭 → 그 날의 분봉 (LS 에서)
        fx.Ui(() => { int x = X(View().FindIndex(v => v.d == day.ToString("yyyyMMdd"))); Send(Fp, Dbl, x, Fp.Height / 2, 1); Send(Fp, Up, x, Fp.Height / 2); });
        // The day's minute chart must hold 390 candles, all dated that day.
        Until(() => Total == 390 && View().All(v => v.d == day.ToString("yyyyMMdd")));
        // 분봉 캔들 텍스트(8자리 일자)를 유사판례 파서가 읽는다
        ChartSimilarity.FindSimilar(_uc.GetVisibleCandleText(), 1, out string err);
        // The similarity parser must accept the 8-digit dates of minute candle text without
        // reporting a query error.
        Assert.DoesNotContain("질의", err ?? "");

        // 분봉 추출저항선
        GlobalSetting.MinChoochoolLineChecked = true;
        // The minute extraction line is drawn only while MinChoochoolLineChecked is set and after
        // the change notification is called.
        fx.Ui(() => { GlobalCurrent.분봉추출저항선맵설정(new Dictionary<string, double> { ["005930"] = 66666 }); GlobalCurrent.분봉추출라인변경알림(); });
        Assert.True(Drawn(66666));
        // Passing null clears the extraction line so later tests start clean.
        fx.Ui(() => GlobalCurrent.추출차트라인설정(null));
    }

    [Fact]
    public void Bookmark_label_delete_menu_and_another_clients_diagonal()
    {
        Pick("005930", "005930");   // 서버 자료: 관심1 그룹에 005930
        bool HasLabel() => On(() => Fp.Plot.GetPlottables().OfType<Annotation>().Any(a => a.Text.StartsWith("관심1")));
        Assert.True(HasLabel());
        fx.Ui(() =>
        {
            // The right-click lands 12 px inside the top-left corner of the data area. The first
            // menu item must offer deleting the bookmark.
            var rect = Fp.Plot.LastRender.DataRect;
            Input.Click(Fp, (int)rect.Left + 12, (int)rect.Top + 12, right: true);
            var menu = OpenMenu();
            Assert.Equal("[관심1] 북마크에서 삭제", menu.Items[0].Text);
            menu.Items[0].PerformClick();
        });
        Assert.DoesNotContain(MySocket.ServerBookmarkChildren, c => c.shcode == "005930");
        Assert.False(HasLabel());

        // 다른 클라이언트가 사선을 넣으면 서버 알림으로 다시 읽어 그린다 — 라인 그리드가 묶인 라인표는 UI 스레드에서만 바뀐다
        int n = 0, ui = 0;
        // The current plottable count and the UI thread id are taken on the UI thread, as
        // baselines.
        fx.Ui(() => { n = Fp.Plot.GetPlottables().Count(); ui = System.Threading.Thread.CurrentThread.ManagedThreadId; });
        var cleared = new List<int>();
        System.Data.DataTableClearEventHandler h = (s, e) => { lock (cleared) cleared.Add(System.Threading.Thread.CurrentThread.ManagedThreadId); };
        MySocket.GetLineTable().TableCleared += h;
        var v = View();
        var args = new Dictionary<string, object> { ["GroupId"] = MySocket.GetUserGroupid(), ["Shcode"] = "005930", ["Joogi"] = "일",
            ["Date1"] = DateTime.ParseExact(v[v.Count - 20].d, "yyyyMMdd", null).ToString("yyyy-MM-dd HH:mm:ss"), ["Price1"] = 70000,
            ["Date2"] = DateTime.ParseExact(v[v.Count - 5].d, "yyyyMMdd", null).ToString("yyyy-MM-dd HH:mm:ss"), ["Price2"] = 72000, ["Color"] = -65536, ["Thickness"] = 2 };
        // A second raw TCP client sends one JSON command line in UTF-8 without BOM, the same as
        // another client inserting a diagonal. Until waits while the connection is still open.
        using (var other = new TcpClient("127.0.0.1", _server.Healer.Port))
        {
            var w = new StreamWriter(other.GetStream(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            w.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { id = 1, cmd = "INSERT_DIAGONAL", args }) + "\n");
            Until(() => Fp.Plot.GetPlottables().Count() > n);
        }
        MySocket.GetLineTable().TableCleared -= h;
        Assert.NotEmpty(cleared);
        // Every TableCleared on the line table must have happened on the UI thread.
        Assert.All(cleared, id => Assert.Equal(ui, id));
    }

    // 종목을 빨리 바꿔도 t8410 은 1초에 한 번(CheckRequestTime) — 막힌 요청은 재시도 타이머가 마지막 종목으로 보낸다
    [Fact]
    public void Quick_stock_switches_send_one_t8410_a_second_and_end_on_the_last_stock()
    {
        var got = new List<(string code, DateTime at)>();   // LS 의 답은 요청 바로 뒤에 온다
        // Each reply is logged with its code and arrival time. Replies arrive right after
        // requests, so these times stand for send times.
        ClassEbest.MyDelegate8410 h = c => { lock (got) got.Add((c.Shcode, DateTime.Now)); };
        ClassEbest.EbestChartReceive8410 += h;
        Pick("005930", "005930");
        fx.Ui(() => { foreach (string code in new[] { "000660", "035420", "005380" }) GlobalCurrent.종목선정(code); });
        var d = MarketData.Daily("005380");
        Until(() => _uc.currentJmCode == "005380" && View().Count > 2 && View()[View().Count - 2].c == d[d.Count - 2].Close);
        // The extra 1.2 s catches any late retry before the handler is removed.
        System.Threading.Thread.Sleep(1200);
        ClassEbest.EbestChartReceive8410 -= h;
        Assert.Equal("005930", got[0].code);
        Assert.Equal("005380", got.Last().code);
        Assert.DoesNotContain(got, g => g.code == "035420");
        // Consecutive replies must be more than 900 ms apart, and the intermediate 035420 must
        // never be requested.
        Assert.All(got.Skip(1).Select((g, i) => (g.at - got[i].at).TotalMilliseconds), ms => Assert.True(ms > 900));
    }
}
