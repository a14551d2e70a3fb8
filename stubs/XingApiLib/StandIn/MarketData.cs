// Stand-in market data set for the simulated LS server (and the stand-in HEALER server): a few KOSPI/KOSDAQ
// stocks and the two indices, bars generated deterministically from a small seed, laid onto weekdays ending
// at the current trading day. 196170 breaks a horizontal resistance today; 086520 touches a falling diagonal.
using System;
using System.Collections.Generic;
using System.Linq;

namespace XingApiLib.StandIn
{
    public class StockInfo
    {
        public string Code, Name;
        public string Market;   // t8436 gubun: "1" KOSPI, "2" KOSDAQ
        public bool Nxt;
        public double RecPrice, UpLimit, DnLimit;
        public double JkRate, SjkRate;
    }

    public class Bar
    {
        public DateTime Date;
        public double Open, High, Low, Close;
        public long Volume;
        public double Value;
    }

    public static class MarketData
    {
        const int DAYS = 1200, OLD = 780;   // 일봉 수; 앞쪽 OLD 개는 최근 420일의 첫 종가에서 거꾸로 걸어 만든다(최근 420일은 그대로)
        // 코드, 이름, 시장, NXT, 시작가, 위탁/신용 증거금율, 모양
        static readonly (string code, string name, string mkt, bool nxt, double p0, double jk, double sjk, char shape)[] Seeds =
        {
            ("005930", "삼성전자", "1", false, 71000, 20, 45, 'w'),
            ("000660", "SK하이닉스", "1", true, 180000, 20, 45, 'w'),
            ("035420", "NAVER", "1", false, 190000, 30, 50, 'w'),
            ("005380", "현대차", "1", false, 240000, 20, 45, 'w'),
            ("247540", "에코프로비엠", "2", false, 160000, 40, 60, 'w'),
            ("086520", "에코프로", "2", false, 50000, 40, 60, 'd'),   // 하락 사선 저항 터치
            ("196170", "알테오젠", "2", false, 160000, 30, 50, 'h'),  // 수평 저항 돌파
            ("293490", "카카오게임즈", "2", false, 21000, 100, 100, 'w'),
        };

        static readonly Dictionary<string, List<Bar>> _daily = new Dictionary<string, List<Bar>>();
        static readonly Dictionary<string, List<Bar>> _minuteFull = new Dictionary<string, List<Bar>>();
        static List<StockInfo> _stocks;
        static DateTime _builtFor;
        static readonly object _lock = new object();

        public static DateTime TradingDay
        {
            get
            {
                // TradingDay and the daily calendar in Build skip only Saturdays and Sundays, so
                // public holidays count as trading days here, unlike the Korea Exchange calendar,
                // which is closed on them.
                DateTime d = DateTime.Today;
                while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
                return d;
            }
        }

        public static IReadOnlyList<StockInfo> Stocks { get { Build(); return _stocks; } }

        /// <summary>일봉(오래된 것부터). 오늘 봉은 지금까지의 분봉으로 만든다(장 시작 전이면 하루 전체 계획 봉).</summary>
        public static List<Bar> Daily(string codeOrIndex)
        {
            Build();
            if (!_daily.TryGetValue(codeOrIndex, out var d)) return new List<Bar>();
            var list = d.Take(d.Count - 1).ToList();
            var m = Minute(codeOrIndex);
            list.Add(m.Count == 0 ? d[d.Count - 1] : new Bar
            {
                Date = TradingDay, Open = m[0].Open, High = m.Max(b => b.High), Low = m.Min(b => b.Low), Close = m[m.Count - 1].Close,
                Volume = m.Sum(b => b.Volume), Value = m.Sum(b => b.Value)
            });
            return list;
        }

        /// <summary>그 거래일의 1분봉 — 오늘 이후면 Minute(code), 지난 날이면 그날 일봉으로 만든 하루 전체(종목·날마다 같은 씨앗), 없는 날이면 빈 목록.</summary>
        public static List<Bar> Minute(string codeOrIndex, DateTime day)
        {
            Build();
            if (day.Date >= TradingDay) return Minute(codeOrIndex);
            if (!_daily.TryGetValue(codeOrIndex, out var d)) return new List<Bar>();
            int i = d.FindIndex(b => b.Date == day.Date);
            return i < 0 ? new List<Bar>() : MakeMinutes(d[i], Seed(codeOrIndex) + 7 + (d.Count - 1 - i), _stocks.Exists(s => s.Code == codeOrIndex));
        }

        /// <summary>오늘(TradingDay) 1분봉 09:01~15:30 중 지금까지의 것(장 마감 후·지난 거래일이면 전부). Date = 봉 끝 시각.</summary>
        public static List<Bar> Minute(string codeOrIndex)
        {
            Build();
            if (!_minuteFull.TryGetValue(codeOrIndex, out var m)) return new List<Bar>();
            DateTime now = DateTime.Now;
            return TradingDay < now.Date ? m.ToList() : m.Where(b => b.Date <= now).ToList();
        }


        public static double Tick(double p) => p < 2000 ? 1 : p < 5000 ? 5 : p < 20000 ? 10 : p < 50000 ? 50 : p < 200000 ? 100 : p < 500000 ? 500 : 1000;
        public static double RoundTick(double p) { double t = Tick(p); return Math.Round(p / t) * t; }

        static void Build()
        {
            lock (_lock)
            {
                if (_stocks != null && _builtFor == TradingDay) return;
                _builtFor = TradingDay;
                _daily.Clear(); _minuteFull.Clear();
                var days = new List<DateTime>();
                for (DateTime d = TradingDay; days.Count < DAYS; d = d.AddDays(-1))
                    if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday) days.Insert(0, d);
                _stocks = new List<StockInfo>();
                foreach (var s in Seeds)
                {
                    var bars = MakeDaily(days, s.code, s.p0, s.shape, true);
                    _daily[s.code] = bars;
                    _minuteFull[s.code] = MakeMinutes(bars[DAYS - 1], Seed(s.code) + 7, true);
                    double prev = bars[DAYS - 2].Close;
                    _stocks.Add(new StockInfo
                    {
                        Code = s.code, Name = s.name, Market = s.mkt, Nxt = s.nxt, RecPrice = prev,
                        UpLimit = Math.Floor(prev * 1.3 / Tick(prev * 1.3)) * Tick(prev * 1.3),
                        DnLimit = Math.Ceiling(prev * 0.7 / Tick(prev * 0.7)) * Tick(prev * 0.7),
                        JkRate = s.jk, SjkRate = s.sjk
                    });
                }
                foreach (var (code, p0) in new[] { ("001", 2600.0), ("301", 850.0) })
                {
                    _daily[code] = MakeDaily(days, code, p0, 'w', false);
                    _minuteFull[code] = MakeMinutes(_daily[code][DAYS - 1], Seed(code) + 7, false);
                }
            }
        }

        static int Seed(string code) { int h = 17; foreach (char c in code) h = h * 31 + c; return h & 0x7fffffff; }

        // 모양: 'w' 완만한 랜덤워크, 'h' 최근 90일 한 가격대 4회 터치 후 오늘 돌파, 'd' 급등 고점 이후 낮아지는 고점들, 오늘 고가가 사선에 닿음
        static List<Bar> MakeDaily(List<DateTime> days, string code, double p0, char shape, bool stock)
        {
            var rnd = new Random(Seed(code)); var old = new Random(Seed(code) + 1);   // old: 앞쪽 OLD 개 봉
            int n = days.Count;
            var close = new double[n]; var high = new double[n]; var cap = new double[n];   // high: 정확한 고가, cap: 고가 상한
            double p = p0;
            for (int i = OLD; i < n; i++) { p *= 1 + (rnd.NextDouble() - 0.49) * (stock ? 0.035 : 0.015); close[i] = p; }
            p = close[OLD];
            for (int i = OLD - 1; i >= 0; i--) { close[i] = p; p /= 1 + (old.NextDouble() - 0.49) * (stock ? 0.035 : 0.015); }
            if (shape == 'h')
            {
                // 수평 저항 L: 터치 4회(90,65,40,15일 전), 그 사이 되돌림, 오늘 L*1.06 마감
                double L = 180000, start = L * 0.7;
                for (int i = n - 120; i < n; i++)
                {
                    int ago = n - 1 - i;
                    double phase = ((ago - 15) % 25 + 25) % 25;              // 0 = 터치
                    double baseP = ago >= 100 ? start + (L * 0.88 - start) * (120 - ago) / 20.0 : L * (0.99 - 0.12 * Math.Sin(Math.PI * phase / 25));
                    close[i] = baseP * (1 + (rnd.NextDouble() - 0.5) * 0.01);
                    high[i] = ago <= 90 && ago >= 15 && phase == 0 ? L : 0;
                    cap[i] = L;
                }
                close[n - 1] = L * 1.06; close[n - 2] = L * 0.975;
                for (int i = n - 14; i < n - 2; i++) close[i] = Math.Min(close[i], L * 0.97);
            }
            else if (shape == 'd')
            {
                // 바닥(p0)에서 170봉 전 고점(2.2배)까지 급등 → 130봉 전 사선 재터치 → 30봉 전 깊은 저점 → 오늘 고가가 사선에 닿음
                double top = p0 * 2.2; int a = n - 170;
                for (int i = a - 60; i <= a; i++) close[i] = p0 * (1 + 1.2 * (i - (a - 60)) / 60.0) * (1 + (rnd.NextDouble() - 0.5) * 0.01);
                double slope = top * 0.25 / 169.0;                             // 사선: 170봉 동안 25% 하락
                double Line(int i) => top - slope * (i - a);
                var keys = new[] { (170, top * 0.97), (150, Line(n - 151) * 0.8), (130, Line(n - 131) * 0.97), (100, Line(n - 101) * 0.75), (30, top * 0.55), (1, top * 0.7) };
                for (int k = 0; k + 1 < keys.Length; k++)
                    for (int ago = keys[k].Item1; ago > keys[k + 1].Item1 - (k + 2 == keys.Length ? 1 : 0); ago--)
                    {
                        double t = (keys[k].Item1 - ago) / (double)(keys[k].Item1 - keys[k + 1].Item1);
                        close[n - 1 - ago] = (keys[k].Item2 + (keys[k + 1].Item2 - keys[k].Item2) * t) * (1 + (rnd.NextDouble() - 0.5) * 0.008);
                        cap[n - 1 - ago] = ago < 120 ? Math.Min(Line(n - 1 - ago) * 0.985, top * 0.72) : Line(n - 1 - ago) * 0.985;
                    }
                high[a] = top; close[a] = top * 0.97; high[n - 131] = Line(n - 131);
                high[n - 1] = Line(n - 1) * 1.006; close[n - 1] = Line(n - 1) * 0.965;   // 고가가 선을 살짝 찌르고 종가는 선 아래
            }
            var bars = new List<Bar>();
            double prevC = close[0];
            for (int i = 0; i < n; i++)
            {
                var r = i < OLD ? old : rnd;
                double c = close[i], o = prevC * (1 + (r.NextDouble() - 0.5) * 0.01);
                double h = Math.Max(o, c) * (1 + r.NextDouble() * 0.008), l = Math.Min(o, c) * (1 - r.NextDouble() * 0.008);
                if (high[i] > 0) h = high[i]; else if (cap[i] > 0 && i < n - 1) h = Math.Min(h, cap[i]);
                if (high[i] > 0 || (cap[i] > 0 && i < n - 1)) { o = Math.Min(o, h); c = Math.Min(c, h); l = Math.Min(l, Math.Min(o, c)); }
                if (stock) { o = RoundTick(o); h = RoundTick(h); l = RoundTick(l); c = RoundTick(c); }
                else { o = Math.Round(o, 2); h = Math.Round(h, 2); l = Math.Round(l, 2); c = Math.Round(c, 2); }
                h = Math.Max(h, Math.Max(o, c)); l = Math.Min(l, Math.Min(o, c));
                long v = stock ? (long)(200000 + r.Next(800000) * (i == n - 1 ? 3 : 1)) : (long)(300000 + r.Next(200000));
                bars.Add(new Bar { Date = days[i], Open = o, High = h, Low = l, Close = c, Volume = v, Value = Math.Round(v * (o + c) / 2) });
                prevC = c;
            }
            return bars;
        }

        // 하루 분봉 390개: 시가 → 30분 안에 고가(오르는 날) → 되돌림 → 300분에 저가 → 종가, 잔물결. 고가·저가는 그날 일봉 그대로 찍는다
        static List<Bar> MakeMinutes(Bar day, int seed, bool stock)
        {
            var rnd = new Random(seed);
            bool up = day.Close >= day.Open;
            var pts = up ? new[] { (0, day.Open), (30, day.High), (200, day.Low + (day.High - day.Low) * 0.4), (300, day.Low), (390, day.Close) }
                         : new[] { (0, day.Open), (30, day.Low), (200, day.High - (day.High - day.Low) * 0.4), (300, day.High), (390, day.Close) };
            var list = new List<Bar>();
            double prev = day.Open;
            long volLeft = day.Volume;
            for (int i = 1; i <= 390; i++)
            {
                int k = 0; while (pts[k + 1].Item1 < i) k++;
                var (x0, y0) = pts[k]; var (x1, y1) = pts[k + 1];
                double c = y0 + (y1 - y0) * (i - x0) / (x1 - x0);
                if (i % 30 != 0 && i != 390) c += (rnd.NextDouble() - 0.5) * (day.High - day.Low) * 0.1;
                c = Math.Min(day.High, Math.Max(day.Low, c));
                if (stock) c = RoundTick(c); else c = Math.Round(c, 2);
                long v = i == 390 ? volLeft : Math.Min(volLeft, day.Volume / 390 + rnd.Next((int)Math.Max(1, day.Volume / 390)) - day.Volume / 780);
                volLeft -= v;
                list.Add(new Bar { Date = day.Date.AddHours(9).AddMinutes(i), Open = prev, High = Math.Max(prev, c), Low = Math.Min(prev, c), Close = c, Volume = v, Value = Math.Round(v * c) });
                prev = c;
            }
            return list;
        }
    }
}
