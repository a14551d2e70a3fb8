/*
 * Holds the KOSPI and KOSDAQ daily OHLC series as parallel arrays. The setters and the today-bar
 * updates run under one lock. They swap in new arrays rather than editing existing ones, so a
 * reader that already took an array keeps an unchanging copy.
 */
using System;

namespace HEALER
{
    /// <summary>지수(KOSPI 001 / KOSDAQ 301) 일봉 시리즈. 배열은 통째로 교체해 읽는 쪽이 한 벌을 보게 한다.</summary>
    public static class GlobalChart
    {
        public static DateTime[] KospiDates, KosdaqDates;
        public static double[] KospiOpen, KospiHigh, KospiLow, KospiClose;
        public static double[] KosdaqOpen, KosdaqHigh, KosdaqLow, KosdaqClose;

        static readonly object _lock = new object();

        public static void SetKospi(DateTime[] dates, double[] o, double[] h, double[] l, double[] c)
        {
            lock (_lock) { KospiOpen = o; KospiHigh = h; KospiLow = l; KospiClose = c; KospiDates = dates; }
        }

        public static void SetKosdaq(DateTime[] dates, double[] o, double[] h, double[] l, double[] c)
        {
            lock (_lock) { KosdaqOpen = o; KosdaqHigh = h; KosdaqLow = l; KosdaqClose = c; KosdaqDates = dates; }
        }

        // 실시간 지수로 오늘 봉 갱신 (마지막 봉이 오늘이면 덮어쓰고, 아니면 오늘 봉을 붙인다)
        public static void UpdateTodayKospi(double open, double high, double low, double close)
        {
            lock (_lock)
            {
                // No series is loaded yet, so today's tick is dropped instead of starting a
                // one-bar series.
                if (KospiDates == null) return;
                UpdateToday(ref KospiDates, ref KospiOpen, ref KospiHigh, ref KospiLow, ref KospiClose, open, high, low, close);
            }
        }

        public static void UpdateTodayKosdaq(double open, double high, double low, double close)
        {
            lock (_lock)
            {
                if (KosdaqDates == null) return;
                UpdateToday(ref KosdaqDates, ref KosdaqOpen, ref KosdaqHigh, ref KosdaqLow, ref KosdaqClose, open, high, low, close);
            }
        }

        static void UpdateToday(ref DateTime[] d, ref double[] o, ref double[] h, ref double[] l, ref double[] c,
            double open, double high, double low, double close)
        {
            // A non-positive close is ignored and the arrays stay untouched.
            if (close <= 0) return;
            int n = d.Length;
            DateTime today = DateTime.Today;
            // Example: 250 bars ending yesterday means append, m = 251, and today's bar goes at
            // index 250. If the last bar is already today, m stays 250 and index 249 is
            // overwritten.
            bool append = n == 0 || d[n - 1].Date < today;
            int m = append ? n + 1 : n;
            DateTime[] nd = new DateTime[m]; double[] no = new double[m], nh = new double[m], nl = new double[m], nc = new double[m];
            Array.Copy(d, nd, n); Array.Copy(o, no, n); Array.Copy(h, nh, n); Array.Copy(l, nl, n); Array.Copy(c, nc, n);
            nd[m - 1] = append ? today : d[n - 1];
            // A missing open or low (0 or less) falls back to the close, and the high is raised to
            // at least the close.
            no[m - 1] = open > 0 ? open : close; nh[m - 1] = Math.Max(high, close); nl[m - 1] = low > 0 ? low : close; nc[m - 1] = close;
            o = no; h = nh; l = nl; c = nc; d = nd;
        }
    }
}
