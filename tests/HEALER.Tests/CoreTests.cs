/*
 * These tests exercise the logic libraries and the static ledgers without the broker. They cover
 * the pivot and diagonal detectors on synthetic candles, the similarity corpus search, the trend
 * board, order throttling with cash reservation, the holding and open-order ledgers, the
 * auto-trading engine, and settings persistence. All tests sit in one class so xUnit runs them one
 * after another. They share static state in Boyoo, TradingOperation, GlobalSetting, AlarmOperation
 * and jmDic. Bars builds daily candles from a formula, Jm registers a stock and sets its current
 * price, and Pump runs the message loop on the test thread so timer-driven engine work can
 * proceed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HEALER;
using Xunit;

// 로직 라이브러리·주문/장부·자동매매·알람·설정 (모두 정적 상태를 쓰므로 한 클래스 = 순차 실행)
public class CoreTests
{
    /// <summary>
    /// Candles fall on consecutive days from 2024-01-01. Volume is 1000 + i, so no two bars have
    /// the same volume.
    /// </summary>
    static List<CandleData> Bars(int n, Func<int, (double o, double h, double l, double c)> f)
    {
        var list = new List<CandleData>();
        for (int i = 0; i < n; i++)
        {
            var (o, h, l, c) = f(i);
            list.Add(new CandleData { Date = new DateTime(2024, 1, 1).AddDays(i), Open = (decimal)o, High = (decimal)h, Low = (decimal)l, Close = (decimal)c, Volume = 1000 + i });
        }
        return list;
    }

    static JM Jm(string code, string name, double price)
    {
        // The stock is registered through AddJm with price × 1.3 and price × 0.7 as its last two
        // values. 현재가 is then set so tests start at that price.
        GlobalValue.AddJm(code, name, "1", "0", price, price * 1.3, price * 0.7);
        JM jm = GlobalValue.jmDic[code];
        jm.현재가 = price;
        return jm;
    }

    /// <summary>
    /// DoEvents runs every 10 ms until ms has passed, so timers on this thread fire.
    /// </summary>
    static void Pump(int ms) { var end = DateTime.Now.AddMilliseconds(ms); while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); } }

    [Fact]
    public void Pivots_AlternateAndSkipZeroPrices()
    {
        // 20봉 주기 삼각파: 저점 10,30,50, 고점 20,40,60, 끝봉 69 는 우단 저점
        var c = Bars(70, i => { double v = 100 + 10 * Math.Abs((i % 20) - 10); return (v, v + 1, v - 1, v); });
        var piv = PivotPointDetector.FindSignificantPivots(c, 5, 0.055m);
        Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 69 }, piv.Select(p => p.Index).ToArray());
        Assert.Equal(PivotKind.Low, piv[0].Kind);
        Assert.Equal(PivotKind.High, piv[1].Kind);
        // 가격 0 피벗은 나눗셈 없이 건너뛴다
        var z = PivotPointDetector.ApplyZigZagFilter(new[] { new PivotPoint { Index = 1, Kind = PivotKind.High, Price = 0 }, new PivotPoint { Index = 2, Kind = PivotKind.Low, Price = 90 } }, 0.05m);
        Assert.Single(z);
    }

    [Fact]
    public void DiagonalResistance_FallingLineBrokenToday()
    {
        // 0..49 상승, 50 = 고점 100, 이후 L(i)=100-0.1(i-50) 아래에서 놀다 75·100·120 에 닿고(꼬리와 몸통 둘 다 선 2.5% 안: 한 번으로 센다) 마지막 봉이 돌파
        const int last = 129;
        // The falling line L starts at the high, 100 at bar 50. At the touch bars it is 97.5, 95
        // and 93, and at bar 129 it is 92.1.
        Func<int, double> L = i => 100 - 0.1 * (i - 50);
        var c = Bars(last + 1, i =>
        {
            if (i < 50) { double v = 60 + 0.78 * i; return (v - 0.3, v + 0.3, v - 0.6, v); }
            if (i == 50) return (97, 100, 96, 97.5);
            // The last bar closes 3% above the line: 92.1 × 1.03 ≈ 94.86. This is the breakout the
            // detector must report.
            if (i == last) { double x = L(i) * 1.03; return (L(i) * 0.97, x * 1.005, L(i) * 0.96, x); }
            double top = (i == 75 || i == 100 || i == 120) ? L(i) : L(i) * 0.9;
            return (top * 0.96, top, top * 0.93, top * (top == L(i) ? 0.98 : 0.97));
        });
        var r = DiagonalResistanceDetector.Find(c);
        Assert.NotNull(r);
        Assert.Equal(DiagonalResistanceState.Breakout, r.State);
        // The expected line value today is about 92.1. That follows from the anchor at 50 and the
        // slope of −0.1 per bar.
        Assert.InRange((double)r.LineToday, 91.5, 92.7);
        Assert.Equal(50, r.Anchors[0].Index);
        // Touches must equal the number of distinct anchor indexes.
        Assert.Equal(r.Anchors.Select(a => a.Index).Distinct().Count(), r.Touches);
    }

    [Fact]
    public void ChartSimilarity_FindsOwnSheetInCorpus()
    {
        Directory.CreateDirectory(ChartSimilarity.CorpusDir);
        string Sheet(int k)
        {
            var sb = new StringBuilder("종목" + k + "\n[캔들]\n");
            for (int i = 0; i < 150; i++)
            {
                // Each k changes the wave period and the trend slope, so the 12 sheets differ. The
                // query Sheet(7) is identical to the file 종목7_2024.
                double v = 1000 + 300 * Math.Sin(i / (8.0 + k)) + i * (k - 6) * 0.5;
                sb.AppendLine($"{new DateTime(2024, 1, 1).AddDays(i):yyyyMMdd} {v:0} {v + 10 + k:0} {v - 10:0} {v + (i % 3 - 1) * 3:0} {1000 + k * i}");
            }
            return sb.ToString();
        }
        for (int k = 0; k < 12; k++) File.WriteAllText(Path.Combine(ChartSimilarity.CorpusDir, $"종목{k}_2024.txt"), Sheet(k));
        Assert.True(ChartSimilarity.CorpusAvailable());
        var m = ChartSimilarity.FindSimilar(Sheet(7), 3, out string err);
        Assert.Null(err);
        // The match name is the file name without its extension, and SameStock must be set for it.
        Assert.Equal("종목7_2024", m[0].Name);
        Assert.True(m[0].SameStock);
    }

    [Fact]
    public void MarketTrend_BoardRanksStocksAndThemes()
    {
        var dic = new System.Collections.Concurrent.ConcurrentDictionary<string, JM>();
        void Add(string code, string name, double daily)
        {
            var jm = new JM(code, name, "1", "0", 10000, 13000, 7000) { 시가총액 = 1e12 };
            // There are 61 daily closes compounding at the given daily rate. Among the
            // non-excluded stocks, 0.03 gives the strongest rise.
            jm.serverDayList = Enumerable.Range(0, 61).Select(i => new BongDay(DateTime.Today.AddDays(i - 60), 1, 1, 1, 10000 * Math.Pow(1 + daily, i), 100000, 1)).ToList();
            dic[code] = jm;
        }
        Add("000010", "상승주", 0.01); Add("000020", "급등주", 0.03); Add("000030", "하락주", -0.01); Add("000035", "급등주우", 0.05);
        var themas = new List<SThemaInfo> { new SThemaInfo { id = 1, themaName = "테마A" } };
        var members = new List<SThemaJmInfo> { new SThemaJmInfo { shcode = "000010" }, new SThemaJmInfo { shcode = "000020" }, new SThemaJmInfo { shcode = "000030" } };
        string board = MarketTrendAnalyzer.Build(dic, themas, id => id == 1 ? members : null, DateTime.Now);
        string today = board.Substring(board.IndexOf("【오늘】"));
        Assert.Contains("1 급등주 ", today);
        // The 0.05 stock never appears anywhere on the board. The test treats it as a preferred
        // share.
        Assert.DoesNotContain("급등주우", board);           // 우선주 제외
        // The theme made of the three members must rank first in today's section.
        Assert.Contains("1 테마A", today);
    }

    [Fact]
    public void MaemaeTime_Throttle50PerSecond_BooksAndRefunds()
    {
        Pump(1200);   // 앞선 주문의 1초 창을 비운다
        Boyoo.현재계좌번호 = "ACC";
        Boyoo.SetCash(0, 100_000_000); Boyoo.운용자금 = 100_000_000;
        JM jm = Jm("900010", "가상전자", 1000);
        var sent = new List<ORDER>();
        MaemaeTime.EHandlerOrd h = o => sent.Add(o);
        MaemaeTime.eventSndOrd += h;
        try
        {
            // Each order is 10 shares × 1000 = 10,000.
            for (int i = 0; i < 60; i++) MaemaeTime.주문전송해야함("t", "", jm, 신정취.신규주문, 10, 1000, "2", "00", "");
            Assert.Equal(50, sent.Count);                                   // 50건 즉시, 10건 대기
            Assert.Equal(100_000_000 - 60 * 10_000, Boyoo.Cash);            // 60건 모두 사전차감
            MaemaeTime.대기주문전체소거("test");
            // 100,000,000 − 600,000 = 99,400,000 before clearing. After the 10 queued orders are
            // refunded, cash is 99,500,000.
            Assert.Equal(100_000_000 - 50 * 10_000, Boyoo.Cash);            // 대기 10건 환원
            Assert.Equal(100_000_000 - 50 * 10_000, Boyoo.사용가능운용자금);
        }
        finally { MaemaeTime.eventSndOrd -= h; }
    }

    [Fact]
    public void Boyoo_HoldingAndOpenOrderLedgers()
    {
        Boyoo.현재계좌번호 = "ACC";
        JM jm = Jm("900020", "가상포털", 200000);
        // The holding is created for "ACC" and must be the same object as jm.have.
        Boyoo.보유생성("ACC", jm, 10, 10, 190000, 1_900_000, 2_000_000, 100_000, 5.26);
        Assert.Same(jm.have, Boyoo.보유찾기("ACC", "900020"));
        Assert.Null(Boyoo.보유찾기("OTHER", "900020"));                     // 다른 계좌는 무시
        Boyoo.보유제거("ACC", "900020");
        Assert.Null(Boyoo.보유찾기("ACC", "900020"));

        NONE n = Boyoo.미체결생성("ACC", jm, "1001", "", MDMSGB.매수, 10, 0, 10, 200000, "00", 거래소.KRX);
        n.수정가능수량조정(-1, 4);                                         // 4주 정정 진행 중
        Boyoo.미체결생성("ACC", jm, "1001", "", MDMSGB.매수, 10, 2, 8, 200000, "00", 거래소.KRX);
        Assert.Equal(4, Boyoo.미체결찾기("ACC", "1001").수정가능수량);       // 진행 중 4주는 유지
        // An open order without a stock is not created, and the call returns null.
        Assert.Null(Boyoo.미체결생성("ACC", null, "1002", "", MDMSGB.매수, 1, 0, 1, 1, "00", 거래소.KRX));
        Boyoo.미체결제거("ACC", "1001");
        Assert.Null(Boyoo.미체결찾기("ACC", "1001"));
    }

    [Fact]
    public void AutoTrading_BreakoutBuy_TakeProfitStages_StopLoss()
    {
        Boyoo.현재계좌번호 = "ACC";
        Boyoo.SetCash(0, 10_000_000); Boyoo.운용자금 = 10_000_000;
        TradingOperation.매매설정전체소거("test");
        JM a = Jm("900030", "가상반도체", 10100), b = Jm("900040", "가상자동차", 12000), c = Jm("900050", "가상소재", 9000);
        a.have.보유초기화(); b.have.보유초기화(); c.have.보유초기화();
        Boyoo.보유생성("ACC", b, 100, 100, 10000, 1_000_000, 1_200_000, 200_000, 20);
        Boyoo.보유생성("ACC", c, 50, 50, 10000, 500_000, 450_000, -50_000, -10);
        // A reserved buy of 1,000,000 at price 10,100 gives floor(99.0099) = 99 shares, matching
        // the expected "99".
        TradingOperation.매매설정추가(new 매매설정(a) { 예약매수스위치 = true, 예약매수호가 = 10000, 예약매수금액 = 1_000_000 });
        // A 20% gain passes stages 1 (5%) and 2 (10%) but not stage 3 (30%). So two sells of 30%
        // of 100 shares are expected.
        TradingOperation.매매설정추가(new 매매설정(b) { 익절스위치 = true, 익절실행수익률1 = 5, 익절실행비율1 = 30, 익절실행수익률2 = 10, 익절실행비율2 = 30, 익절실행수익률3 = 30, 익절실행비율3 = 40 });
        // The current price of 9000 is below the 9500 stop price, so all 50 shares are expected to
        // be sold.
        TradingOperation.매매설정추가(new 매매설정(c) { 손절스위치 = true, 손절_호가 = 9500 });
        // 손절의 다른 조건: 손실률(-10% ≤ -8%), 5일선 괴리((40,000+9,000)/5=9,800 대비 -8.2% ≤ -5%), 일간 하락(-6% ≤ -5%); 못 미친 것(-4% > -5%)은 그대로
        var 손절 = new[] { ("900051", "손실률"), ("900052", "5일선"), ("900053", "일간"), ("900054", "일간미달") }.Select(x => Jm(x.Item1, x.Item2, 9000)).ToArray();
        foreach (JM j in 손절) { j.have.보유초기화(); Boyoo.보유생성("ACC", j, 10, 10, 10000, 100_000, 90_000, -10_000, -10); j.최근4일종가합산 = 40_000; }
        손절[1].SetCheValue(9000, -1, 9000, 9000, 1, 1);
        손절[2].SetCheValue(9000, -6, 9000, 9000, 1, 1);
        손절[3].SetCheValue(9000, -4, 9000, 9000, 1, 1);
        TradingOperation.매매설정추가(new 매매설정(손절[0]) { 손절스위치 = true, 손절_손실률 = 8 });
        TradingOperation.매매설정추가(new 매매설정(손절[1]) { 손절스위치 = true, 손절_5일선하락율 = 5 });
        foreach (JM j in 손절.Skip(2)) TradingOperation.매매설정추가(new 매매설정(j) { 손절스위치 = true, 손절_일간하락율 = 5 });
        TradingOperation.매수가능 = TradingOperation.익절가능 = TradingOperation.손절가능 = true;
        TradingOperation.장부준비완료 = true;

        var sent = new List<ORDER>();
        MaemaeTime.EHandlerOrd h = o => { lock (sent) sent.Add(o); };
        MaemaeTime.eventSndOrd += h;
        try
        {
            TradingOperation.Init();
            // The engine gets up to 300 pump rounds to produce the 7 expected orders, then one
            // more 1.2 s round.
            for (int i = 0; i < 300 && sent.Count < 7; i++) Pump(10);
            Pump(1200);                                                      // 한 번 더 돌아도 재발동 없음
        }
        finally { MaemaeTime.eventSndOrd -= h; TradingOperation.매매설정전체소거("test"); }
        string Desc(ORDER o) => $"{o.종목코드} {o.로직} {o.매도수구분} {o.주문수량int} {o.호가유형코드}";
        // The orders are sorted so that engine timing does not matter. 900054 must be missing
        // because its 4% drop stays under the 5% rule.
        Assert.Equal(new[] { "900030 예약매수 2 99 03", "900040 익절1 1 30 03", "900040 익절2 1 30 03", "900050 손절 1 50 03", "900051 손절 1 10 03", "900052 손절 1 10 03", "900053 손절 1 10 03" },
                     sent.Select(Desc).OrderBy(x => x).ToArray());
    }

    [Fact]
    public void Settings_SavedAndLoadedBack()
    {
        JM jm = Jm("900070", "가상배터리", 150000);
        // The color is an unusual value so that reloading it proves it came from the saved file.
        GlobalSetting.ColorMA5 = System.Drawing.Color.FromArgb(1, 2, 3); GlobalSetting.SaveChartColors();
        GlobalSetting.SaveMinDispLabels(new[] { "수평돌파", "사선걸침" });
        TradingOperation.매매설정전체소거("test");
        TradingOperation.매매설정추가(new 매매설정(jm) { 손절스위치 = true, 손절_호가 = 140000, 익절완료일1 = "2024-01-02" });
        TradingOperation.매매설정로드계좌 = "555-01";
        GlobalSetting.SaveTradeSetting();
        var al = new AlarmSetting("900070", "가상배터리"); al.가격[1] = 160000; al.이상[1] = false;
        AlarmOperation.알람저장(al); GlobalSetting.SaveAlarmSetting(); AlarmOperation.알람제거("900070");

        // Values in memory are overwritten before Load, so the assertions can only pass if Load
        // restores them.
        GlobalSetting.ColorMA5 = System.Drawing.Color.Black; GlobalSetting.MinDispLabels = null;
        GlobalSetting.Load();
        Assert.Equal(System.Drawing.Color.FromArgb(1, 2, 3).ToArgb(), GlobalSetting.ColorMA5.ToArgb());
        Assert.True(GlobalSetting.MinDispLabels.SetEquals(new[] { "수평돌파", "사선걸침" }));
        Assert.Equal(160000, AlarmOperation.알람찾기("900070").가격[1]);

        // Appended keys must be picked up by the next Load, and the trade permissions and the fund
        // amount must change accordingly.
        System.IO.File.AppendAllText(GlobalSetting.SettingFile, "매수가능=True\r\n운용자금=3000000\r\n");
        GlobalSetting.Load();
        // Trade settings were saved for account "555-01". Loading that account restores the one
        // stock setting.
        GlobalSetting.LoadTradeSetting("555-01");
        Assert.True(TradingOperation.매수가능 && !TradingOperation.손절가능 && Boyoo.운용자금 == 3000000);
        var m = TradingOperation.매매설정찾기("900070");
        Assert.Equal(1, TradingOperation.Cnt매매설정);
        Assert.True(m.손절스위치 && m.손절_호가 == 140000 && m.익절완료일1 == "2024-01-02");
        GlobalSetting.LoadTradeSetting("other");
        // Loading another account must leave no trade settings.
        Assert.Equal(0, TradingOperation.Cnt매매설정);
        AlarmOperation.알람제거("900070");
    }
}
