using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using HEALER;
using ScottPlot.Plottables;
using XingApiLib.StandIn;
using Xunit;

// 차트 패널(ucChartNew): FrmMain 이 만든 uct 를 시험용 폼에 얹고, 차트는 ClassEbest 이벤트 다리를 거쳐
// 데이터셋(MarketData) 봉을 돌려주는 시험용 Broker 로 받는다. 라인·사선은 대역 서버(MySocket)에 저장된다.
[Collection("radar")]
public class ChartTests : IDisposable
{
    // 데이터셋 봉을 ChartItems 로 — 마지막 봉이 오늘이 되게 날짜를 민다. 일봉은 150개씩 연속조회.
    class ChartBroker : Broker
    {
        public override string BrokerName => "시험";
        static TimeSpan Shift => DateTime.Today - MarketData.TradingDay.Date;
        public override void RequestDailyChart(string code, 차트주기 p, int cnt, bool isNext, ChartCursor cur)
        {
            var bars = MarketData.Daily(code).Select(b => (d: b.Date.Date + Shift, b)).ToList();
            var rows = p == 차트주기.일 ? bars.Select(x => (x.d, x.b.Open, x.b.High, x.b.Low, x.b.Close, (double)x.b.Volume)).ToList()
                : bars.GroupBy(x => p == 차트주기.월 ? x.d.Year * 100 + x.d.Month : x.d.AddDays(-(int)x.d.DayOfWeek).Ticks)
                      .Select(g => (g.Last().d, g.First().b.Open, g.Max(x => x.b.High), g.Min(x => x.b.Low), g.Last().b.Close, (double)g.Sum(x => x.b.Volume))).ToList();
            if (isNext) rows = rows.Where(r => r.Item1 < DateTime.ParseExact(cur.CtsDate, "yyyyMMdd", null)).ToList();
            var page = rows.Skip(Math.Max(0, rows.Count - 150)).ToList();
            bool more = page.Count < rows.Count;
            RaiseDailyChart(Items(code, p, 0, page, isNext, more ? page[0].Item1.ToString("yyyyMMdd") : ""));
        }
        public override void RequestMinuteChart(string code, int ncnt, bool isToday, DateTime date, int cnt, bool isNext, ChartCursor cur)
            => RaiseMinuteChart(Items(code, 차트주기.분, ncnt, Minutes(code, isToday ? DateTime.Today : date.Date, ncnt), false, ""));
        // 그 날 09:00~15:30 분봉을 일봉 시가→종가 직선으로 — 벽시계(장중이면 지금까지의 분봉만)와 무관하게
        public static List<(DateTime, double, double, double, double, double)> Minutes(string code, DateTime day, int ncnt)
        {
            Bar b = MarketData.Daily(code).Last(x => x.Date.Date + Shift <= day);
            return Enumerable.Range(1, 390 / ncnt).Select(k => { double p = b.Open + (b.Close - b.Open) * k * ncnt / 390; return (day.AddHours(9).AddMinutes(k * ncnt), p, p * 1.002, p * 0.998, p, 1000.0); }).ToList();
        }
        static ChartItems Items(string code, 차트주기 p, int ncnt, List<(DateTime, double, double, double, double, double)> rows, bool isNext, string cts)
        {
            DataTable t = TableHelper.CreateChartTable();
            foreach (var r in rows)
            {
                DataRow dr = t.NewRow();
                dr["date"] = r.Item1; dr["open"] = r.Item2; dr["high"] = r.Item3; dr["low"] = r.Item4; dr["close"] = r.Item5;
                dr["jdiff_vol"] = r.Item6; dr["value"] = r.Item6 * r.Item5;
                t.Rows.Add(dr);
            }
            return new ChartItems { Shcode = code, Period = p, Ncnt = ncnt, IsNext = isNext, CtsDate = cts, Table = t };
        }
        public override void SubscribeReal(string shcode) { }
        public override void RequestCash() { }
        public override void RequestHave() { }
        public override void RequestNone() { }
        public readonly List<ORDER> Orders = new List<ORDER>();
        public override void SendOrder(ORDER ord) { Orders.Add(ord); }
    }

    readonly StandInServer.StandIn _server;
    readonly FrmMain _main;
    readonly Form _host;
    readonly ucChartNew _uc;
    readonly ChartBroker _broker = new ChartBroker();
    readonly Broker _oldBroker = Broker.Current;
    static readonly FieldInfo Bridge = typeof(ClassEbest).GetField("_brokerEventBridgeWired", BindingFlags.Static | BindingFlags.NonPublic);
    readonly object _oldBridge = Bridge.GetValue(null);

    public ChartTests()
    {
        _server = TestKit.StartStandIn(out string http);
        GlobalSetting.TelegramApiBase = http;
        GlobalSetting.ServerHost = "127.0.0.1";
        GlobalSetting.ServerPort = _server.Healer.Port;
        GlobalValue.LoginId = "devaccount";
        GlobalValue.jmDic.Clear();
        foreach (var s in MarketData.Stocks)
        {
            GlobalValue.AddJm(s.Code, s.Name, s.Market, "0", s.RecPrice, s.UpLimit, s.DnLimit);
            GlobalCurrent.종목넣기(s.Code, s.Name, s.Market, s.RecPrice, s.UpLimit, s.DnLimit);
        }
        Broker.Current = _broker;
        ClassEbest.WireBrokerEventBridge();

        _main = new FrmMain();          // MySocket.Start + new ucChartNew(this)
        _uc = _main.uct;
        _host = new Form { Width = 1400, Height = 900 };
        _host.Controls.Add(_uc);
        _host.Show();
        Pump(() => false, 200);
    }

    public void Dispose()
    {
        _host.Dispose();
        _main.Dispose();
        Broker.Current = _oldBroker;
        Bridge.SetValue(null, _oldBridge);   // 원래 증권사의 배선 상태로 (다른 시험이 다시 배선해도 중복되지 않게)
        _server.Stop();
    }

    static void Pump(Func<bool> until, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
    }
    T Get<T>(string name)
    {
        var t = typeof(ucChartNew);
        var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        return (T)(f != null ? f.GetValue(_uc) : t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(_uc));
    }
    object Call(string name, params object[] args) => typeof(ucChartNew).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(_uc, args);
    int Total => Get<int>("totalCnt");
    bool Candles(string plot = "formsPlotPrice") => Get<ScottPlot.WinForms.FormsPlot>(plot).Plot.GetPlottables().OfType<CandlestickPlot>().Any();
    // 모달 상자(Mono MessageBoxForm·저장 대화상자 DialogForm)가 뜨면 answer 로 답하며 act 를 돌린다
    static void WhileModal(Action<Form> answer, Action act)
    {
        using (var t = new Timer { Interval = 50 })
        {
            t.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.EndsWith("Form") && f.Modal).ToList()) answer(f); };
            t.Start(); act(); t.Stop();
        }
    }
    static ContextMenuStrip OpenMenu() => ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
        .Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);   // Mono 의 열린 메뉴 목록
    static MouseEventArgs M(MouseButtons b, int x, int y, int delta = 0) => new MouseEventArgs(b, 1, x, y, delta);

    // 종목 선택(검색어 입력 → 목록 → Enter) 후 일봉이 그려질 때까지
    void Pick(string keyword)
    {
        var txt = Get<TextEdit>("txtJmCode");
        txt.Focus();
        txt.Text = keyword;
        Call("txtJmCode_KeyDown", txt, new KeyEventArgs(Keys.Return));
        Pump(() => Get<bool>("hasFinishedInitial") && Total > 0 && Candles());
    }

    [Fact]
    public void Stock_chart_periods_scroll_zoom_crosshair_export_and_screenshot()
    {
        Pick("삼성");
        Assert.Equal("005930", _uc.currentJmCode);
        Assert.True(Candles());
        Assert.Contains(Get<ScottPlot.WinForms.FormsPlot>("formsPlotVolume").Plot.GetPlottables(), p => p is BarPlot);
        int daily = Total;

        // 확대 후 왼쪽 버튼 끌기(패닝): 오른쪽으로 끌면 과거 쪽으로 스크롤
        var sb = Get<DevExpress.XtraEditors.HScrollBar>("hScrollBar1");
        var fp = Get<ScottPlot.WinForms.FormsPlot>("formsPlotPrice");
        Call("FormsPlotPrice_MouseWheel", null, M(MouseButtons.None, 100, 100, 120));
        int v0 = sb.Value;
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Left, 300, 200));
        Call("FormsPlotPrice_MouseMove", fp, M(MouseButtons.Left, 400, 200));
        Call("FormsPlotPrice_MouseUp", fp, M(MouseButtons.Left, 400, 200));
        Assert.True(sb.Value < v0);

        // 내보내기 버튼 → 메뉴 "보이는 캔들" → 저장 대화상자에 경로 입력 → .txt 의 첫 캔들 = 보이는 첫 봉
        string txt = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        Call("btnDwnLoadChartData_Click", null, EventArgs.Empty);
        WhileModal(f => { f.Controls.OfType<ComboBox>().First(c => c.Text.StartsWith("삼성전자_")).Text = txt; f.Controls.OfType<Button>().First(b => b.Text.Contains("Save")).PerformClick(); },
            () => OpenMenu().Items[0].PerformClick());
        int i0 = sb.Value;
        Assert.Equal($"{Get<DateTime[]>("FullTime")[i0]:yyyyMMdd} {Get<double[]>("FullOpen")[i0]:#,0}", string.Join(" ", File.ReadAllLines(txt)[2].Split(' ').Take(2)));

        // 연속조회: 과거 봉을 앞에 붙이고 보던 자리를 유지
        Call("btnDataPlus_Click", null, EventArgs.Empty);
        Pump(() => Total > daily);
        Assert.True(Total > daily); daily = Total;

        Get<CheckButton>("btnWeek").Checked = true;
        Pump(() => Get<string>("joogiStr") == "주" && Total < daily);
        Assert.True(Total < daily);
        Get<CheckButton>("btnMonth").Checked = true;
        Pump(() => Get<string>("joogiStr") == "월" && Total < 60);
        Get<CheckButton>("btnMin").Checked = true;
        Pump(() => Get<string>("joogiStr") == "분" && Total > 100);
        Assert.Equal(DateTime.Today, Get<DateTime[]>("FullTime")[Total - 1].Date);
        Get<CheckButton>("btnDay").Checked = true;
        Pump(() => Get<string>("joogiStr") == "일" && Total > 100);

        // 휠 확대 → 표시 개수 감소, 오른쪽 끝 유지
        int view = sb.LargeChange, right = sb.Value + view;
        Call("FormsPlotPrice_MouseWheel", null, M(MouseButtons.None, 100, 100, 120));
        Assert.True(sb.LargeChange < view);
        Assert.Equal(right, sb.Value + sb.LargeChange);

        // 크로스헤어 + OHLC 범례
        Call("FormsPlotPrice_MouseMove", fp, M(MouseButtons.None, fp.Width / 2, fp.Height / 2));
        Assert.True(Get<Crosshair>("_crosshairPrice").IsVisible);
        Assert.StartsWith("시 ", Get<Label>("lblOhlcLegend").Text);

        // 보이는 캔들 텍스트(내보내기 형식): 종목명, 머리줄, 표시 개수만큼의 행
        string[] lines = _uc.GetVisibleCandleText().Trim().Split('\n');
        Assert.Equal("삼성전자", lines[0].Trim());
        Assert.Equal(sb.LargeChange, lines.Length - 2);
        Assert.Equal(7, lines[2].Trim().Split(' ').Length);

        string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        _uc.SaveChartImage(png, ucChartNew.CaptureMode.UiExceptMemoButton);
        Assert.True(new FileInfo(png).Length > 1000);
    }

    [Fact]
    public void Lines_and_diagonals_are_kept_on_the_server()
    {
        Pick("005380");
        int gid = MySocket.GetUserGroupid();
        var lines = Get<DataTable>("lineTable");
        double last = Get<double[]>("FullClose")[Total - 1];

        var txt = Get<TextEdit>("txtAddLine");
        txt.Text = ((int)last).ToString();
        Call("txtAddLine_KeyDown", txt, new KeyEventArgs(Keys.Return));
        MySocket.GetLineGroupShcode(gid, "005380");
        Assert.Contains(lines.Rows.Cast<DataRow>(), r => Convert.ToInt32(r["value"]) == (int)last);

        // 그 가격 위 우클릭 → 삭제
        var fp = Get<ScottPlot.WinForms.FormsPlot>("formsPlotPrice");
        var px = fp.Plot.GetPixel(new ScottPlot.Coordinates(1, Math.Log10((int)last)));
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Right, (int)px.X, (int)px.Y));
        MySocket.GetLineGroupShcode(gid, "005380");
        Assert.DoesNotContain(lines.Rows.Cast<DataRow>(), r => Convert.ToInt32(r["value"]) == (int)last);
        // 빈 자리 우클릭 → 그 가격에 수평선 추가
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Right, (int)px.X, (int)px.Y));
        MySocket.GetLineGroupShcode(gid, "005380");
        Assert.Contains(lines.Rows.Cast<DataRow>(), r => Math.Abs(Convert.ToInt32(r["value"]) - last) < last * 0.01 && (string)r["joogi"] == "일");

        // 사선: 드래그로 그림 → 서버에 저장
        Get<CheckButton>("btnDiagonal").Checked = true;
        int y0 = fp.Height / 2;
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Left, fp.Width / 4, y0));
        Call("FormsPlotPrice_MouseMove", fp, M(MouseButtons.Left, fp.Width / 2, y0 - 40));
        Call("FormsPlotPrice_MouseUp", fp, M(MouseButtons.Left, fp.Width / 2, y0 - 40));
        var saved = MySocket.GetDiagonals(gid, "005380", "일");
        Assert.Single(saved);

        // 선택 → 오른쪽 끝 한 봉 이동 + 가격 한 틱 → 적용 → 서버 반영
        var diag = Get<List<DiagonalItem>>("diagonalList").Single();
        DateTime d1 = diag.Date1, d2 = diag.Date2; double p1 = diag.Price1, p2 = diag.Price2;
        var a = fp.Plot.GetPixel(new ScottPlot.Coordinates(Get<DateTime[]>("viewTime").ToList().IndexOf(diag.Date1), Math.Log10(diag.Price1)));
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Left, (int)a.X, (int)a.Y));
        Call("FormsPlotPrice_MouseUp", fp, M(MouseButtons.Left, (int)a.X, (int)a.Y));
        Assert.True(Get<PanelControl>("panelControl3").Visible);
        Call("btnDiagR_Right_Click", null, EventArgs.Empty);
        Call("btnDiagR_Up_Click", null, EventArgs.Empty);
        Call("btnDiagL_Left_Click", null, EventArgs.Empty);
        Call("btnDiagL_Down_Click", null, EventArgs.Empty);
        Get<PanelControl>("panelControl3").Controls.OfType<SimpleButton>().First(b => b.Text == "적용").PerformClick();
        saved = MySocket.GetDiagonals(gid, "005380", "일");
        Assert.True(saved[0].Date2 > d2 && saved[0].Price2 > p2 && saved[0].Date1 < d1 && saved[0].Price1 < p1);

        // 우클릭 삭제
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Right, (int)a.X, (int)a.Y));
        Assert.Empty(MySocket.GetDiagonals(gid, "005380", "일"));
    }

    [Fact]
    public void Realtime_candle_tokens_and_index_chart()
    {
        Pick("035420");
        Pick("005930");
        var tokens = Get<FlowLayoutPanel>("flowLayoutPanel1").Controls.Cast<Control>().Select(c => c.Name).ToList();
        Assert.Equal(new[] { "005930", "035420" }, tokens);

        // 실시간: 현재가가 오르면 오늘 봉의 종가·고가가 따라온다
        JM jm = GlobalValue.jmDic["005930"];
        double hi = Get<double[]>("FullHigh")[Total - 1] * 1.1;
        jm.현재가 = hi; jm.고가 = hi; jm.거래량 = 123456;
        Call("RealChartTimer_Tick", null, EventArgs.Empty);
        Assert.Equal(hi, Get<double[]>("FullClose")[Total - 1]);
        Assert.Equal(123456, Get<double[]>("FullVol")[Total - 1]);

        // 지수 시세판(EbestJisuUpdated 처리기) → lblJisu 색 글
        Call("OnJisuUpdated", "2,512.34", "1.20", "801.00", "-0.50");
        Pump(() => Get<Control>("lblJisu").Text.Contains("2,512.34"));
        Assert.Contains("코스닥 <color=", Get<Control>("lblJisu").Text);

        // 지수 차트: 코스피(위)/코스닥(아래) 일봉 → 분봉 → 종목으로 복귀
        foreach (var (code, kospi) in new[] { ("001", true), ("301", false) })
        {
            var b = MarketData.Daily(code);
            var args = new object[] { b.Select(x => x.Date).ToArray(), b.Select(x => x.Open).ToArray(), b.Select(x => x.High).ToArray(), b.Select(x => x.Low).ToArray(), b.Select(x => x.Close).ToArray() };
            typeof(GlobalChart).GetMethod(kospi ? "SetKospi" : "SetKosdaq").Invoke(null, args);
        }
        Call("BtnJisuChart_Click", null, EventArgs.Empty);
        Assert.True(_uc.IsJisuChartMode);
        Assert.True(Candles() && Candles("formsPlotVolume"));
        // 지수 일봉의 그 날 더블클릭 → 그 날 분봉 요청
        var fp = Get<ScottPlot.WinForms.FormsPlot>("formsPlotPrice");
        DateTime jd = MarketData.Daily("001").Select(d => d.Date).Reverse().ElementAt(2);
        int x = (int)fp.Plot.GetPixel(new ScottPlot.Coordinates(Array.IndexOf(Get<DateTime[]>("viewTime"), jd), 0)).X;
        Call("FormsPlotPrice_DoubleClick", fp, M(MouseButtons.Left, x, fp.Height / 2));
        Assert.True(Get<bool>("_jisuMinuteMode"));
        Assert.Equal(jd, Get<DateTime>("_jisuMinuteDate"));
        foreach (var (code, kospi) in new[] { ("001", true), ("301", false) })
        {
            var m = ChartBroker.Minutes(code, jd, 1);
            Call("OnJisuMinuteReceived", kospi, m.Select(x => x.Item1).ToArray(), m.Select(x => x.Item2).ToArray(), m.Select(x => x.Item3).ToArray(), m.Select(x => x.Item4).ToArray(), m.Select(x => x.Item5).ToArray());
        }
        Assert.Equal(390, Get<int>("_jisuTotalCnt"));
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Get<CheckButton>("btnDay"), new object[] { EventArgs.Empty });
        Assert.False(Get<bool>("_jisuMinuteMode"));
        Call("BtnJisuChart_Click", null, EventArgs.Empty);
        Pump(() => Total > 0 && Candles());
        Assert.False(_uc.IsJisuChartMode);
        Assert.Equal("005930", _uc.currentJmCode);
    }

    [Fact]
    public void Alarm_and_trading_editors_save_and_colours_reset()
    {
        Pick("247540");
        Get<SimpleButton>("btn알람추가").PerformClick();
        var alarm = Get<ucAlarmEdit>("_alarmEdit");
        Assert.True(alarm.Visible);
        alarm.spin가격1.Value = 300000;
        alarm.Controls.OfType<SimpleButton>().First(b => b.Text == "저장").PerformClick();
        Assert.Equal(300000, AlarmOperation.알람찾기("247540").가격[0]);
        Assert.Contains("300,000", Get<MemoEdit>("lblAlarm").Text);
        Get<SimpleButton>("btn알람수정").PerformClick();
        Assert.Equal(300000, alarm.spin가격1.Value);
        alarm.spin가격1.Value = 310000;
        alarm.Controls.OfType<SimpleButton>().First(b => b.Text == "저장").PerformClick();
        Assert.Equal(310000, AlarmOperation.알람찾기("247540").가격[0]);
        WhileModal(f => f.Controls.OfType<Button>().First(b => b.Text.Contains("Yes")).PerformClick(), () => Get<SimpleButton>("btn알람삭제").PerformClick());
        Assert.Null(AlarmOperation.알람찾기("247540"));
        Assert.Equal("설정된 알람 없음", Get<MemoEdit>("lblAlarm").Text);

        Get<SimpleButton>("btn매매추가").PerformClick();
        var trade = Get<ucTradingEdit>("_tradingEdit");
        Assert.True(trade.Visible);
        trade.spin예약매수호가.Value = 250000;
        trade.spin예약매수금액.Value = 1000000;
        trade.spin익절수익률[0].Value = 5;
        trade.spin익절비율[0].Value = 30;
        trade.spin손절손실률.Value = 3;
        foreach (string n in new[] { "chk예약매수", "chk손절" }) trade.Controls.OfType<CheckEdit>().First(c => c.Name == n).Checked = true;
        trade.Controls.OfType<SimpleButton>().First(b => b.Text == "저장").PerformClick();
        var m = TradingOperation.매매설정찾기("247540");
        Assert.True(m.예약매수스위치 && m.예약매수호가 == 250000 && m.익절실행수익률1 == 5 && m.손절_손실률 == 3);
        Assert.Contains("[예약매수] ON", Get<MemoEdit>("lblTrade").Text);
        // 그 설정대로 주문이 증권사로: 현재가가 돌파가 위 → 예약매수, 보유 수익률 -5% → 손절 매도
        Boyoo.현재계좌번호 = "ACC"; Boyoo.SetCash(0, 10_000_000); Boyoo.운용자금 = 10_000_000;
        JM jm = GlobalValue.jmDic["247540"];
        jm.현재가 = 260000;
        ClassEbest.WireOrderTrigger();
        TradingOperation.매수가능 = TradingOperation.손절가능 = TradingOperation.장부준비완료 = true;
        TradingOperation.Init();
        Pump(() => _broker.Orders.Count == 1);
        Boyoo.보유생성("ACC", jm, 3, 3, 270000, 810000, 780000, -30000, -5);
        Pump(() => _broker.Orders.Count == 2);
        Assert.Equal(new[] { "예약매수 2 3", "손절 1 3" }, _broker.Orders.Select(o => $"{o.로직} {o.매도수구분} {o.주문수량int}"));
        Get<SimpleButton>("btn매매수정").PerformClick();
        trade.Controls.OfType<SimpleButton>().First(b => b.Text == "삭제").PerformClick();
        Assert.Null(TradingOperation.매매설정찾기("247540"));

        // 색상 대화상자: 초기화 → 적용 → ColorsChanged 로 차트가 다시 그려짐
        var old = GlobalSetting.ColorMA5;
        GlobalSetting.ColorMA5 = System.Drawing.Color.Pink;
        using (var f = new FrmChartSetting())
        {
            typeof(FrmChartSetting).GetMethod("BtnReset_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { null, EventArgs.Empty });
            typeof(FrmChartSetting).GetMethod("BtnApply_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { null, EventArgs.Empty });
        }
        Assert.NotEqual(System.Drawing.Color.Pink.ToArgb(), GlobalSetting.ColorMA5.ToArgb());
        Pump(() => false, 100);
        Assert.True(Candles());
    }

    [Fact]
    public void Top_most_hts_switches_and_screenshot_to_clipboard()
    {
        Pick("005930");
        Get<CheckButton>("chkTopFrm").Checked = true;
        Assert.True(_main.TopMost);
        Get<CheckButton>("chkHtsTo").Checked = true;
        Assert.True(GlobalSetting.isToHts);

        // HTS 종목 연동(xingAPI 링크 데이터): HTS→ 가 켜져 있을 때만 그 종목으로
        var link = typeof(ClassEbest).GetMethod("Client_OnReceiveLinkData", BindingFlags.Static | BindingFlags.NonPublic);
        Action<string> hts = code => link.Invoke(null, new object[] { null, new XingApiLib.LINKDATA_RECV_MSG { sLinkName = "&STOCK_CODE", sLinkData = code } });
        Get<CheckButton>("chkHtsFrom").Checked = true;
        hts("035420");
        Pump(() => Total > 0 && Candles() && _uc.currentJmCode == "035420");
        Assert.Equal("035420", _uc.currentJmCode);
        Get<CheckButton>("chkHtsFrom").Checked = false;
        hts("005930");
        Assert.False(GlobalSetting.isFromHts);
        Assert.Equal("035420", _uc.currentJmCode);

        // 캡처 버튼 우클릭 → 클립보드 + 토스트[1]
        Call("btnScreenShot_MouseDown", null, M(MouseButtons.Right, 5, 5));
        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Controls.OfType<Label>().Any(l => l.Text.Contains("클립보드에 복사")));
    }

    [Fact]
    public void Radar_date_jump_extraction_lines_and_a_past_days_minutes()
    {
        Pick("005930");
        var sb = Get<DevExpress.XtraEditors.HScrollBar>("hScrollBar1");
        for (int k = 0; k < 10; k++) Call("FormsPlotPrice_MouseWheel", null, M(MouseButtons.None, 100, 100, 120));
        DateTime day = Get<DateTime[]>("FullTime")[sb.Value - 30];   // 보이는 범위 왼쪽 바깥
        GlobalCurrent.FM날짜선정("005930", day);
        Pump(() => Array.IndexOf(Get<DateTime[]>("viewTime"), day) >= 0);
        Assert.InRange(Array.IndexOf(Get<DateTime[]>("FullTime"), day), sb.Value, sb.Value + sb.LargeChange - 1);

        // 레이더의 추출 저항선 → 그 가격에 수평선
        var fp = Get<ScottPlot.WinForms.FormsPlot>("formsPlotPrice");
        Func<double, bool> drawn = p => fp.Plot.GetPlottables().OfType<HorizontalLine>().Any(h => Math.Abs(h.Y - Math.Log10(p)) < 1e-9);
        GlobalCurrent.추출차트라인설정(new GlobalCurrent.ChoochoolChartLine { 종목코드 = "005930", 저항선 = 77777 });
        Assert.True(drawn(77777));

        // 그 날 캔들 더블클릭 → 그 날의 분봉
        int x = (int)fp.Plot.GetPixel(new ScottPlot.Coordinates(Array.IndexOf(Get<DateTime[]>("viewTime"), day), 0)).X;
        Call("FormsPlotPrice_DoubleClick", fp, M(MouseButtons.Left, x, fp.Height / 2));
        Pump(() => Get<string>("joogiStr") == "분" && Total > 0 && Get<DateTime[]>("FullTime")[Total - 1].Date == day);
        Assert.Equal(day, Get<DateTime[]>("FullTime")[Total - 1].Date);

        // 분봉 추출저항선
        GlobalSetting.MinChoochoolLineChecked = true;
        GlobalCurrent.분봉추출저항선맵설정(new Dictionary<string, double> { ["005930"] = 66666 });
        GlobalCurrent.분봉추출라인변경알림();
        Assert.True(drawn(66666));
        GlobalCurrent.추출차트라인설정(null);
    }

    [Fact]
    public void Bookmark_label_delete_menu_and_another_clients_diagonal()
    {
        Pick("005930");   // 서버 자료: 관심1 그룹에 005930
        var fp = Get<ScottPlot.WinForms.FormsPlot>("formsPlotPrice");
        Func<bool> label = () => fp.Plot.GetPlottables().OfType<Annotation>().Any(a => a.Text.StartsWith("관심1"));
        Assert.True(label());
        var rect = fp.Plot.LastRender.DataRect;
        Call("FormsPlotPrice_MouseDown", fp, M(MouseButtons.Right, (int)rect.Left + 12, (int)rect.Top + 12));
        var menu = OpenMenu();
        Assert.Equal("[관심1] 북마크에서 삭제", menu.Items[0].Text);
        menu.Items[0].PerformClick();
        Assert.DoesNotContain(MySocket.ServerBookmarkChildren, c => c.shcode == "005930");
        Assert.False(label());

        // 다른 클라이언트가 사선을 넣으면 서버 알림으로 다시 읽어 그린다
        var t = Get<DateTime[]>("FullTime");
        var args = new Dictionary<string, object> { ["GroupId"] = MySocket.GetUserGroupid(), ["Shcode"] = "005930", ["Joogi"] = "일",
            ["Date1"] = t[Total - 20].ToString("yyyy-MM-dd HH:mm:ss"), ["Price1"] = 70000, ["Date2"] = t[Total - 5].ToString("yyyy-MM-dd HH:mm:ss"), ["Price2"] = 72000, ["Color"] = -65536, ["Thickness"] = 2 };
        using (var other = new TcpClient("127.0.0.1", _server.Healer.Port))
        {
            var w = new StreamWriter(other.GetStream(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            w.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { id = 1, cmd = "INSERT_DIAGONAL", args }) + "\n");
            Pump(() => Get<List<DiagonalItem>>("diagonalList").Count == 1);
        }
        Assert.Equal(72000, Get<List<DiagonalItem>>("diagonalList").Single().Price2);
    }

    // 종목을 빨리 바꿔도 t8410 은 1초에 한 번(CheckRequestTime) — 막힌 요청은 재시도 타이머가 마지막 종목으로 보낸다
    [Fact]
    public void Quick_stock_switches_send_one_t8410_a_second_and_end_on_the_last_stock()
    {
        var sent = new List<(string code, DateTime at)>();
        ClassEbest.MyDelegate8413 got = c => sent.Add((c.Shcode, DateTime.Now));   // ChartBroker 는 요청 자리에서 답한다
        ClassEbest.EbestChartReceive8410 += got;
        Pick("005930");
        foreach (string code in new[] { "000660", "035420", "005380" }) GlobalCurrent.종목선정(code);
        Pump(() => sent.Last().code == "005380", 3000);
        Pump(() => false, 1200);
        ClassEbest.EbestChartReceive8410 -= got;
        Assert.Equal("005930", sent[0].code);
        Assert.Equal("005380", sent.Last().code);
        Assert.DoesNotContain(sent, s => s.code == "035420");
        Assert.All(sent.Skip(1).Select((s, i) => (s.at - sent[i].at).TotalMilliseconds), ms => Assert.True(ms > 1000));
        Assert.Equal(MarketData.Daily("005380").Last().Close, Get<double[]>("FullClose")[Total - 1]);
    }

    // 분봉 차트의 캔들 텍스트도 8자리 일자 — 룰북 t1716 의 마지막일과 유사판례 정답지 파서가 읽는다
    [Fact]
    public void Minute_chart_candle_text_is_read_by_t1716_and_the_similar_case_parser()
    {
        Pick("005930");
        Get<CheckButton>("btnMin").Checked = true;
        Pump(() => Get<string>("joogiStr") == "분" && Total > 100);
        string text = _uc.GetVisibleCandleText();
        var st = BindingFlags.Static | BindingFlags.NonPublic;
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), typeof(FrmRoleBookTest).GetMethod("GetLastCandleDateRaw", st).Invoke(null, new object[] { text }));
        ChartSimilarity.FindSimilar(text, 1, out string err);
        Assert.DoesNotContain("질의", err ?? "");   // 질의 파싱 실패·봉수 부족이 아니다(코퍼스는 다른 시험이 채울 수도)
    }
}
