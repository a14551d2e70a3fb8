/*
 * Builds daily candles from a formula and checks PatternClassifier two ways: the
 * NearResistanceScreen pre-filter, and the label, family and resistance or diagonal points that
 * Classify returns. NoRally_FailsScreen passes the same screen arguments as the breakout case, so
 * the difference in outcome comes only from the bars.
 */
using System;
using System.Collections.Generic;
using HEALER;
using Xunit;

public class PatternTests
{
    // n bars around mid(i) (±1% wick, ±0.5% body), then today's bar
    static List<CandleData> Bars(Func<int, double> mid, int n, double open, double high, double close)
    {
        var l = new List<CandleData>();
        var d = new DateTime(2025, 1, 1);
        for (int i = 0; i < n; i++)
        {
            // Each history bar is centred on mid(i); with mid 100 the bar opens at 99.5, closes at
            // 100.5, has a high of 101 and a low of 99.
            decimal m = (decimal)mid(i);
            l.Add(new CandleData { Date = d.AddDays(i), Open = m * 0.995m, Close = m * 1.005m, High = m * 1.01m, Low = m * 0.99m, Volume = 1000 });
        }
        // Today's low sits 1% under the lower of open and close, and its volume is five times the
        // 1000 of the history bars.
        l.Add(new CandleData { Date = d.AddDays(n), Open = (decimal)open, High = (decimal)high, Low = (decimal)Math.Min(open, close) * 0.99m, Close = (decimal)close, Volume = 5000 });
        return l;
    }

    [Fact]
    public void HorizontalBreakout_IsScreenedAndLabelled()
    {
        // rally 80→110, then swings topping near 110 five times; today closes above them
        var c = Bars(i => i < 30 ? 80 + i : 100 + 9 * Math.Sin(i * 2 * Math.PI / 15), 80, 108, 113, 112);
        Assert.True(PatternClassifier.NearResistanceScreen(c, 120, 1.05m, true));
        var j = PatternClassifier.Classify(c);
        Assert.Equal("수평돌파", j.Label);
        Assert.Equal(PatternFamily.수평, j.Family);
        Assert.InRange(j.Resistance, 108m, 112m);
    }

    [Theory]
    [InlineData(1.03, 1.04, "사선돌파")]
    [InlineData(0.99, 1.005, "사선걸침")]
    public void FallingDiagonal_TouchedOrBroken(double closeK, double highK, string label)
    {
        // rally to 200, then peaks every 12 bars on a line falling 0.8 a bar
        double line = 200 - 60 * 0.8;
        // line is where the falling peaks reach at today's index 100: 200 − 60 × 0.8 = 152. After
        // i = 40 the cosine term puts peaks every 12 bars on 200 − 0.8 × (i − 40), with troughs 24
        // lower. Today opens at 147.44. The breakout case closes at 156.56 with a high of 158.08,
        // and the touch case closes at 150.48 with a high of 152.76.
        var c = Bars(i => i < 40 ? 100 + 2.5 * i : 200 - (i - 40) * 0.8 - 12 + 12 * Math.Cos((i - 40) * 2 * Math.PI / 12), 100, line * 0.97, line * highK, line * closeK);
        var j = PatternClassifier.Classify(c);
        Assert.Equal(label, j.Label);
        Assert.Equal(PatternFamily.사선, j.Family);
        // A diagonal result must carry its first date and a positive second price.
        Assert.True(j.DiagDate1 != default(DateTime) && j.DiagPrice2 > 0);
    }

    [Fact]
    public void NoRally_FailsScreen()
    {
        // mid cycles through 100, 101 and 102, so nothing rallies before today's bar.
        var c = Bars(i => 100 + (i % 3), 80, 100, 101, 100.5);
        Assert.False(PatternClassifier.NearResistanceScreen(c, 120, 1.05m, true));
    }
}
