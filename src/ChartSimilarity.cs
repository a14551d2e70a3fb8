/*
 * Compares a query candle series with a corpus of reference charts and returns either one
 * percentile score or the top-K closest charts. The corpus is read from the folder's txt files, or
 * from the embedded zip when fewer than 10 build from disk. ParseCandles feeds BuildSim, which
 * trims the bars with PrepWindow and keeps the last 90 bars as log prices plus 13 features. Those
 * features are turned into z-scores using the corpus's own means and deviations. A distance mixes
 * shape RMS and feature RMS, each divided by its median over all corpus pairs. The static cache is
 * rebuilt by EnsureCorpusLocked, which must run under _corpusLock before any cached field is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace HEALER
{
    /// <summary>
    /// 차트 유사도 — 질의 차트를 정답지 corpus 와 정량 비교하는 백엔드.
    /// 거리 = 형태(최근 SIM_W 봉 로그가격 RMS) ×0.4 + 13축 특징(z-score RMS) ×0.6,
    /// 각 항을 corpus 쌍 거리의 중앙값으로 나눠 스케일 차이를 없앤다.
    /// corpus 를 축별 z-score 로 표준화한 뒤 거리를 잰다.
    /// </summary>
    public static class ChartSimilarity
    {
        /// <summary>정답지 폴더(캔들 txt + 같은 이름 png).</summary>
        public const string CorpusDir = @"C:\Healer\RoleBook\정답지";
        /// <summary>EXE 에 내장된 정답지 zip — 디스크 corpus 가 10장 미만일 때 대체.</summary>
        public const string EmbeddedZipName = "HEALER.정답지.zip";

        // ===== 파라미터 =====

        private const int WINDOW = 330;             // 창 한도(봉)
        /// <summary>
        /// The shape arrays keep at most this many of the latest bars, and NewHighAxis looks back
        /// this far for its peak.
        /// </summary>
        private const int SIM_W = 90;               // 비교 창(봉)
        /// <summary>
        /// The two weights sum to 1.0 and each term is first divided by its corpus median, so a
        /// pair at both medians totals 0.4 + 0.6 = 1.0.
        /// </summary>
        private const double SHAPE_WT = 0.4;        // 형태 가중
        private const double FEAT_WT = 0.6;         // 13축 특징 가중

        // 축 이름·순서 = SimFeatures 반환 순서.
        private static readonly string[] AxisNames = { "랠리비", "밴드비", "6M추세", "반분할비", "E3비", "폭락age", "꼭지age", "신고가", "꼭지높이비", "윗꼬리10", "변동성20", "기세5", "기세20" };

        // corpus 캐시 (신선도 서명이 바뀔 때만 재로드)
        private static readonly object _corpusLock = new object();
        /// <summary>
        /// Null until the first EnsureCorpusLocked call; after that it is replaced as a whole,
        /// together with the fields below.
        /// </summary>
        private static List<Sim> _corpus;
        /// <summary>
        /// _sorted holds every corpus pair total in ascending order, and stays null when fewer than
        /// 10 charts loaded.
        /// </summary>
        private static double[] _mean, _std, _sorted;
        private static double _medS, _medF;
        /// <summary>
        /// The signature of the last load is compared by EnsureCorpusLocked. _embState is 0 until
        /// checked, then 1 if the resource exists or -1 if not.
        /// </summary>
        private static int _sigCount = -1, _sigNameHash; private static long _sigTicks = -1, _sigSize = -1; private static int _embState;

        /// <summary>corpus 가용 — 폴더의 txt(10장 이상) 또는 번들 zip 중 하나면 가용.</summary>
        public static bool CorpusAvailable()
        {
            // This counts txt files, not charts that parse, so a later FindSimilar can still
            // report too small a corpus; any exception reads as unavailable.
            try { return (Directory.Exists(CorpusDir) && Directory.GetFiles(CorpusDir, "*.txt").Length >= 10) || HasEmbedded(); }
            catch { return false; }
        }

        /// <summary>
        /// The manifest lookup runs only once, and its answer is kept in _embState for every later
        /// call.
        /// </summary>
        private static bool HasEmbedded()
        {
            if (_embState == 0) // 번들 매니페스트 리소스 — 없으면(일반 빌드) -1로 고정
            {
                // GetManifestResourceInfo returns null when no resource of that name is embedded.
                try { _embState = typeof(ChartSimilarity).Assembly.GetManifestResourceInfo(EmbeddedZipName) != null ? 1 : -1; }
                catch { _embState = -1; }
            }
            return _embState == 1;
        }

        /// <summary>corpus 신선도 서명(장 수·최대 수정시각·총크기·이름 집합) 계산 + 변경 시 재로드.
        /// TryMatchPct/FindSimilar 가 락 안에서 호출.</summary>
        private static bool EnsureCorpusLocked()
        {
            // Only disk txt files feed the signature, so an embedded corpus is loaded once and
            // kept while the folder stays unchanged.
            int cnt = 0; long maxTicks = 0, size = 0; int nameHash = 0;
            if (Directory.Exists(CorpusDir))
                foreach (string p in Directory.GetFiles(CorpusDir, "*.txt"))
                {
                    cnt++; FileInfo fi = new FileInfo(p);
                    long t = fi.LastWriteTimeUtc.Ticks; if (t > maxTicks) maxTicks = t;
                    size += fi.Length;
                    // XOR gives the same value whatever order GetFiles lists the names in.
                    nameHash ^= fi.Name.GetHashCode(); // 이름 집합 — 리네임 감지
                }
            // The first call, or any change in count, latest write time, total size or names,
            // forces a full reload and pair rebuild.
            if (_corpus == null || cnt != _sigCount || maxTicks != _sigTicks || size != _sigSize || nameHash != _sigNameHash)
            {
                double[] mean, std;
                var c = LoadCorpus(out mean, out std);
                double[] sorted = null; double medS = 0, medF = 0;
                // With fewer than 10 charts the medians stay 0 and sorted stays null, so this
                // method returns false.
                if (c.Count >= 10)
                {
                    // Every unordered pair is measured once, n(n-1)/2 of them, so 50 charts give
                    // 1225 pairs and the cost grows with the square of the count.
                    int n = c.Count; var ds = new List<double>(n * (n - 1) / 2); var df = new List<double>(ds.Capacity);
                    for (int a = 0; a < n; a++) for (int b = a + 1; b < n; b++) { ds.Add(ShapeDist(c[a], c[b])); df.Add(FeatDist(c[a], c[b])); }
                    // Median drops MaxValue distances, so pairs with too little overlap do not
                    // drag the scale.
                    medS = Median(ds); medF = Median(df);
                    sorted = new double[ds.Count];
                    // Pair totals use the same SimTotal as queries, which keeps MatchPct's
                    // percentiles comparable.
                    for (int k = 0; k < ds.Count; k++) sorted[k] = SimTotal(ds[k], df[k], medS, medF);
                    Array.Sort(sorted); // percentile 계산용 1회 정렬 — 질의마다 정렬하지 않는다
                }
                // All cached fields are assigned together, only after the rebuild has finished.
                _corpus = c; _mean = mean; _std = std; _sorted = sorted; _medS = medS; _medF = medF;
                _sigCount = cnt; _sigTicks = maxTicks; _sigSize = size; _sigNameHash = nameHash;
            }
            return _corpus.Count >= 10 && _sorted != null;
        }

        /// <summary>질의 차트의 정답지 백분위(높을수록 비슷 — corpus 쌍 거리 중 최근접 거리 이상인 쌍의 비율).
        /// nearest = 가장 가까운 정답지 이름.</summary>
        public static bool TryMatchPct(IList<CandleData> candles, out double pct, out string nearest)
        {
            // The outputs are set first because the out parameters must be assigned on every early
            // return.
            pct = 0; nearest = null;
            if (candles == null || candles.Count == 0) return false;
            // An existing List is reused as is, and any other IList is copied, because BuildSim
            // takes a List.
            var src = candles as List<CandleData> ?? new List<CandleData>(candles);
            lock (_corpusLock)
            {
                if (!EnsureCorpusLocked()) return false;
                // BuildSim returns null when fewer than 30 bars remain after PrepWindow or when
                // the last close is not positive.
                Sim q = BuildSim("질의", null, src); if (q == null) return false;
                // The query is standardised with the corpus mean and std, not its own, so its
                // z-values sit on the corpus scale.
                q.Z = ZOf(q.F, _mean, _std);
                double best = double.MaxValue; string bestName = null;
                foreach (var c in _corpus)
                {
                    double d = SimTotal(ShapeDist(q, c), FeatDist(q, c), _medS, _medF);
                    if (d < best) { best = d; bestName = c.Name; }
                }
                // This stays null when no corpus total falls below double.MaxValue, for example
                // when every total is infinite.
                if (bestName == null) return false;
                // Worked example: with sorted totals [1,2,3,4] and best 2.5, MatchPct gives 50.
                pct = MatchPct(best, _sorted); nearest = bestName;
                return true;
            }
        }

        /// <summary>유사패턴 TOP-K — 형태+특징 합산 거리 최소순.
        /// 공통 축 = z 차이가 가장 작은 2축, 차이 축 = 가장 큰 2축.
        /// out error = 사람이 읽는 사유(질의 비정상·corpus 부족).</summary>
        public static List<SimilarMatch> FindSimilar(string queryCandleText, int topK, out string error)
        {
            error = null;
            // Null text is treated as empty, and blank lines are dropped, so they never end the
            // candle block here.
            string[] queryLines = (queryCandleText ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            List<CandleData> query = ParseCandles(queryLines);
            if (query.Count == 0) { error = "질의 캔들 파싱 실패(캔들 행 없음)"; return null; }
            // The first non-empty line, trimmed, becomes the stock key that is compared with each
            // corpus Stock.
            string qstock = queryLines.Length > 0 ? queryLines[0].Trim() : "질의";
            Sim q = BuildSim(qstock, null, query);
            if (q == null) { error = "질의 봉수 부족(<30) — 유사도 신뢰 불가"; return null; }
            q.Stock = qstock; // Stock = 같은 종목 자기매칭 판정 키
            lock (_corpusLock)
            {
            // EnsureCorpusLocked has already set _corpus by this point, so the message reports how
            // many charts actually loaded.
            if (!EnsureCorpusLocked()) { error = "정답지 코퍼스 부족(" + (_corpus == null ? 0 : _corpus.Count) + "장): " + CorpusDir; return null; }
            q.Z = ZOf(q.F, _mean, _std);
            // The query is deferred and enumerated by the foreach below, inside the lock, which
            // keeps the cache fields from changing mid-read; OrderBy is stable, so ties keep the
            // ordinal corpus order.
            var top = _corpus.Select(c => new { C = c, S = ShapeDist(q, c), F = FeatDist(q, c) })
                             .Select(x => new { x.C, x.S, x.F, T = SimTotal(x.S, x.F, _medS, _medF) })
                             .OrderBy(x => x.T).Take(topK);
            var list = new List<SimilarMatch>(); int rank = 1;
            foreach (var m in top)
            {
                // An axis with zero corpus spread is NaN for every chart, because all z-values
                // share one std, so it is skipped here.
                var deltas = new List<KeyValuePair<string, double>>();
                for (int i = 0; i < AxisNames.Length; i++)
                {
                    if (double.IsNaN(q.Z[i]) || double.IsNaN(m.C.Z[i])) continue;
                    deltas.Add(new KeyValuePair<string, double>(AxisNames[i], Math.Abs(q.Z[i] - m.C.Z[i])));
                }
                // Names are in ascending order of difference; fewer than two valid axes give fewer
                // names, and none gives an empty string.
                string agree = string.Join("·", deltas.OrderBy(p => p.Value).Take(2).Select(p => p.Key));
                // With only two or three valid axes, the agreeing and differing names can overlap.
                string differ = string.Join("·", deltas.OrderByDescending(p => p.Value).Take(2).Select(p => p.Key));
                // Pct ranks this match's own total against the corpus pairs, so lower ranks get
                // lower Pct.
                list.Add(new SimilarMatch
                {
                    Rank = rank++, Name = m.C.Name, Pct = MatchPct(m.T, _sorted), ShapeD = m.S, FeatD = m.F,
                    AgreeAxes = agree, DifferAxes = differ,
                    SameStock = (m.C.Stock == q.Stock),
                    TxtPath = m.C.TxtPath,
                    PngPath = (m.C.TxtPath == null ? null : Path.ChangeExtension(m.C.TxtPath, ".png")),
                });
            }
            return list;
            }
        }

        /// <summary>정답지 로드 — 폴더 txt(이름순), 10장 미만이면 번들 zip. 축별 평균·표준편차 산출 후 z 부여.</summary>
        private static List<Sim> LoadCorpus(out double[] mean, out double[] std)
        {
            // Files are read in ordinal name order so that corpus order, and with it tie order in
            // FindSimilar, is repeatable.
            var list = new List<Sim>();
            if (Directory.Exists(CorpusDir))
                foreach (string p in Directory.GetFiles(CorpusDir, "*.txt").OrderBy(s => s, StringComparer.Ordinal))
                {
                    List<CandleData> cs;
                    // A file that cannot be read, or whose date or number does not parse, throws
                    // and is skipped.
                    try { cs = ParseCandles(File.ReadAllLines(p)); }
                    catch { continue; }
                    if (cs.Count == 0) continue;
                    Sim s = BuildSim(Path.GetFileNameWithoutExtension(p), p, cs);
                    if (s == null) continue;
                    // Stock is the name up to the first underscore, e.g. "A_B" gives "A"; with no
                    // underscore it is the whole name.
                    s.Stock = s.Name.Split('_')[0];
                    list.Add(s);
                }
            // The embedded set replaces the disk charts only if it has at least 10 itself; the two
            // sets are never merged.
            if (list.Count < 10 && HasEmbedded())
            {
                var emb = LoadEmbedded();
                if (emb.Count >= 10) list = emb;
            }
            int axes = AxisNames.Length;
            mean = new double[axes]; std = new double[axes];
            if (list.Count == 0) return list;
            // Population statistics are used (dividing by the count): values 1 and 3 give mean 2
            // and std 1.
            for (int k = 0; k < axes; k++)
            {
                double m = 0;
                foreach (var s in list) m += s.F[k];
                m /= list.Count;
                double v = 0;
                foreach (var s in list) v += (s.F[k] - m) * (s.F[k] - m);
                v /= list.Count;
                mean[k] = m; std[k] = Math.Sqrt(v);
            }
            // Each chart's z-values are stored once, and an axis whose std is at most 1e-9 becomes
            // NaN.
            foreach (var s in list) s.Z = ZOf(s.F, mean, std);
            return list;
        }

        /// <summary>번들 zip 의 txt 를 이름순으로 읽어 Sim 목록을 만든다(실패 시 빈 목록).</summary>
        private static List<Sim> LoadEmbedded()
        {
            var list = new List<Sim>();
            try
            {
                // GetManifestResourceStream returns null when the resource is missing, which is
                // handled below.
                using (Stream rs = typeof(ChartSimilarity).Assembly.GetManifestResourceStream(EmbeddedZipName))
                {
                    if (rs == null) return list;
                    using (var zip = new ZipArchive(rs, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry e in zip.Entries.OrderBy(x => x.FullName, StringComparer.Ordinal))
                        {
                            // Only .txt entries are parsed, matched case-insensitively; other
                            // entries in the zip are ignored.
                            if (!e.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
                            List<CandleData> cs;
                            try
                            {
                                using (var sr = new StreamReader(e.Open()))
                                    cs = ParseCandles(sr.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                            }
                            catch { continue; }
                            if (cs.Count == 0) continue;
                            // No txt path is stored, so matches from the embedded set get null
                            // TxtPath and PngPath.
                            Sim s = BuildSim(Path.GetFileNameWithoutExtension(e.FullName), null, cs);
                            if (s == null) continue;
                            s.Stock = s.Name.Split('_')[0];
                            list.Add(s);
                        }
                    }
                }
            }
            catch { }
            // An exception part-way through lands in the empty catch, so the list may hold only
            // the entries read before it.
            return list;
        }

        /// <summary>번들 정답지 txt 하나를 임시 폴더에 풀어 경로를 돌려준다(없거나 실패 시 null).</summary>
        public static string TryMaterializeEmbeddedTxt(string name)
        {
            try
            {
                if (string.IsNullOrEmpty(name) || !HasEmbedded()) return null;
                using (Stream rs = typeof(ChartSimilarity).Assembly.GetManifestResourceStream(EmbeddedZipName))
                {
                    if (rs == null) return null;
                    using (var zip = new ZipArchive(rs, ZipArchiveMode.Read))
                    {
                        // Lookup is by file name, as LoadEmbedded names entries, so entries inside a
                        // sub-folder of the zip are found too.
                        ZipArchiveEntry e = zip.Entries.FirstOrDefault(x => x.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(x.FullName) == name);
                        if (e == null) return null;
                        // Files always go into one fixed subfolder of the user's temp folder.
                        string dir = Path.Combine(Path.GetTempPath(), "HEALER정답지");
                        Directory.CreateDirectory(dir);
                        // FileMode.Create overwrites a file of the same name that was extracted
                        // earlier.
                        string path = Path.Combine(dir, name + ".txt");
                        using (Stream src = e.Open())
                        using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write))
                            src.CopyTo(dst);
                        return path;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>캔들 행(yyyyMMdd 시 고 저 종 [량]) 파싱. [정답…] 구간은 건너뛰고 [캔들…]에서 재개,
        /// 캔들 행이 시작된 뒤 처음 나오는 비캔들 행에서 종료.</summary>
        private static List<CandleData> ParseCandles(IEnumerable<string> rawLines)
        {
            // There are three states: inside an answer section, candle rows begun, and first block
            // ended.
            var list = new List<CandleData>();
            bool inAnswer = false, started = false, ended = false;
            foreach (string raw in rawLines)
            {
                string line = raw.Trim();
                // Section markers continue the loop before the block-end check, so a marker line
                // never ends the candle block.
                if (line.StartsWith("[정답")) { inAnswer = true; continue; }
                if (line.StartsWith("[캔들")) { inAnswer = false; continue; }
                if (inAnswer) continue;
                // A null separator array splits on any whitespace.
                string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // A row counts as a candle when it has at least five tokens and the first is eight
                // ASCII digits.
                if (t.Length >= 5 && t[0].Length == 8 && IsDigits(t[0]))
                {
                    // Only the first contiguous block is kept; a blank line read from a file also
                    // ends it.
                    if (ended) continue;
                    started = true;
                    list.Add(new CandleData
                    {
                        Date = DateTime.ParseExact(t[0], "yyyyMMdd", CultureInfo.InvariantCulture),
                        Open = Num(t[1]), High = Num(t[2]), Low = Num(t[3]), Close = Num(t[4]),
                        Volume = t.Length >= 6 ? (long)Num(t[5]) : 0,
                    });
                }
                else if (started) ended = true;
            }
            // An eight-digit token that is not a real date, or a bad number, throws out of this
            // method.
            return list;
        }

        private static bool IsDigits(string s)
        {
            // Only ASCII 0-9 are accepted, and an empty string returns false.
            foreach (char ch in s) if (ch < '0' || ch > '9') return false;
            return s.Length > 0;
        }

        /// <summary>
        /// Thousands commas are removed first, so "1,234.5" becomes 1234.5, parsed with invariant
        /// culture.
        /// </summary>
        private static decimal Num(string s) => decimal.Parse(s.Replace(",", ""), CultureInfo.InvariantCulture);

        /// <summary>같은 날짜 중복 봉은 마지막 것만, 직전과 OHLCV 동일한 마지막 봉은 제거 후 최근 WINDOW 봉.</summary>
        private static List<CandleData> PrepWindow(List<CandleData> src)
        {
            // The loop works on a copy, leaving the caller's list untouched. For dates D1,D2,D2,D2
            // it removes the earlier D2 bars, leaving D1 and the last D2.
            var list = new List<CandleData>(src);
            // 겹친 마지막 날은 여러 날에 걸친 봉에서만 정리 — 하루치 분봉 정답지는 그대로 둔다
            while (list.Count >= 2 && list[0].Date.Date != list[list.Count - 1].Date.Date && list[list.Count - 1].Date.Date == list[list.Count - 2].Date.Date) list.RemoveAt(list.Count - 2);
            // After that, a final bar that repeats the previous bar's OHLCV is dropped.
            if (list.Count >= 2)
            {
                CandleData last = list[list.Count - 1], prev = list[list.Count - 2];
                if (last.Open == prev.Open && last.High == prev.High && last.Low == prev.Low && last.Close == prev.Close && last.Volume == prev.Volume)
                    list.RemoveAt(list.Count - 1);
            }
            // Only the latest WINDOW (330) bars are kept.
            if (list.Count > WINDOW) list = list.GetRange(list.Count - WINDOW, WINDOW);
            return list;
        }

        /// <summary>지문 생성 — 최근 SIM_W 봉의 종/고/저를 마지막 종가 대비 로그로 + 13축 특징. 30봉 미만이면 null.</summary>
        private static Sim BuildSim(string name, string txtPath, List<CandleData> src)
        {
            List<CandleData> win = PrepWindow(src);
            int n = win.Count;
            // Below 30 bars the chart is not fingerprinted, so every later feature can assume at
            // least 30 bars.
            if (n < 30) return null;
            double lastClose = (double)win[n - 1].Close;
            if (lastClose <= 0) return null;
            var s = new Sim { Name = name, TxtPath = txtPath };
            // Shorter charts keep all their bars, so the arrays range from 30 to 90 entries.
            int w = Math.Min(SIM_W, n);
            s.C = new double[w]; s.H = new double[w]; s.L = new double[w];
            for (int i = 0; i < w; i++)
            {
                CandleData cd = win[n - w + i];
                double c = (double)cd.Close, h = (double)cd.High, l = (double)cd.Low;
                // Each price is divided by the last close and logged: 110 against 100 gives about
                // 0.0953, the last close gives 0, and a non-positive price also gives 0.
                s.C[i] = Math.Log(c > 0 ? c / lastClose : 1);
                s.H[i] = Math.Log(h > 0 ? h / lastClose : 1);
                s.L[i] = Math.Log(l > 0 ? l / lastClose : 1);
            }
            s.F = SimFeatures(win);
            return s;
        }

        /// <summary>13축 특징 — 순서는 AxisNames 와 같다.</summary>
        private static double[] SimFeatures(List<CandleData> list)
        {
            int n = list.Count, last = n - 1;
            CandleData cur = list[last];
            double close = (double)cur.Close;

            // 랠리비·밴드비: 직전 120봉 최고가 기준
            decimal hi120 = decimal.MinValue;
            // These are the up to 120 bars before the current bar; the current bar is excluded
            // here.
            for (int i = Math.Max(0, last - 120); i < last; i++) if (list[i].High > hi120) hi120 = list[i].High;
            decimal lowAll = decimal.MaxValue;
            for (int i = 0; i < last; i++) if (list[i].Low < lowAll) lowAll = list[i].Low;
            // Worked example: hi120 120, current high 100 and lowAll 60 give a rally of 120/60 =
            // 2.0.
            double rally = lowAll > 0 ? (double)(Math.Max(hi120, cur.High) / lowAll) : 0;
            double band = hi120 > 0 ? (double)(cur.Close / hi120) : 0;

            // 6M추세: 최근 126봉 고가 회귀 기울기(평균 대비 %·구간 길이 환산)
            double trend6m = 0;
            int span = Math.Min(126, last);
            if (span >= 20)
            {
                int start = last - span;
                double mid = (span - 1) / 2.0, avg = 0;
                for (int i = start; i < last; i++) avg += (double)list[i].High;
                avg /= span;
                double sxy = 0, sxx = 0;
                for (int i = start; i < last; i++)
                {
                    double dx = i - start - mid, dy = (double)list[i].High - avg;
                    sxy += dx * dy; sxx += dx * dx;
                }
                // The fitted slope per bar is divided by the average high and scaled to the span.
                // Highs rising 1 per bar around 100 over 126 bars give 126.
                if (sxx > 0 && avg > 0) trend6m = sxy / sxx / avg * 100.0 * span;
            }

            // 반분할비: 최근 252봉 앞절반 고가 평균 / 뒷절반 고가 평균
            double halfRatio = 1;
            int hspan = Math.Min(252, last);
            // This needs at least 61 bars, otherwise the ratio stays 1. With hspan 61 the halves
            // are 30 and 31 bars, and a value above 1 means the earlier half was higher.
            if (hspan >= 60)
            {
                int start = last - hspan, h1 = hspan / 2, h2 = hspan - h1;
                decimal s1 = 0, s2 = 0;
                for (int i = start; i < start + h1; i++) s1 += list[i].High;
                s1 /= h1;
                for (int i = start + h1; i < last; i++) s2 += list[i].High;
                s2 /= h2;
                if (s2 > 0) halfRatio = (double)(s1 / s2);
            }

            // E3비·폭락age: 전구간 최고가
            decimal peak = decimal.MinValue; int peakIdx = 0;
            // The scan includes the current bar and uses a strict > so the first bar at the peak
            // wins; crashAge is 0 when the current bar is the peak.
            for (int i = 0; i <= last; i++) if (list[i].High > peak) { peak = list[i].High; peakIdx = i; }
            double e3 = close > 0 ? (double)peak / close : 0;
            double crashAge = last - peakIdx;

            // 꼭지age·신고가·꼭지높이비
            decimal recMax; int pkIdx; bool isNewHigh;
            NewHighAxis(list, out recMax, out pkIdx, out isNewHigh);
            double topAge = pkIdx >= 0 ? last - pkIdx : last;
            double topRatio = close > 0 && recMax > 0 ? (double)recMax / close : 0;

            // 윗꼬리10
            double wick = 0; int wn = 0;
            // This averages the upper shadow over close: open 100, close 104 and high 110 give
            // 6/104.
            for (int i = Math.Max(0, n - 10); i < n; i++)
            {
                CandleData cd = list[i];
                double body = (double)Math.Max(cd.Open, cd.Close), cl = (double)cd.Close;
                if (cl > 0) { wick += Math.Max(0, (double)cd.High - body) / cl; wn++; }
            }
            wick = wn > 0 ? wick / wn : 0;

            // 변동성20
            double vol = 0; int vn = 0;
            // This averages the high-low range over close for up to the last 20 bars.
            for (int i = Math.Max(0, n - 20); i < n; i++)
            {
                CandleData cd = list[i];
                double cl = (double)cd.Close;
                if (cl > 0) { vol += ((double)cd.High - (double)cd.Low) / cl; vn++; }
            }
            vol = vn > 0 ? vol / vn : 0;

            // 기세5·기세20
            double mom5 = n > 5 && list[n - 6].Close > 0 ? close / (double)list[n - 6].Close : 1;
            // Index n-21 is 20 bars before the current one; the value stays 1 when the earlier
            // close is not positive.
            double mom20 = n > 20 && list[n - 21].Close > 0 ? close / (double)list[n - 21].Close : 1;

            // FindSimilar names axes by position in AxisNames, so this order must match it.
            return new[] { rally, band, trend6m, halfRatio, e3, crashAge, topAge, isNewHigh ? 1.0 : 0.0, topRatio, wick, vol, mom5, mom20 };
        }

        /// <summary>최근 SIM_W 봉(마지막 봉 제외)의 꼭지 — 이웃 봉 고가가 2% 안에 있는 고점 중 최고(없으면 단순 최고),
        /// 마지막 봉 고가 또는 종가가 그 99.9% 이상이면 신고가.</summary>
        private static void NewHighAxis(List<CandleData> list, out decimal recMax, out int pkIdx, out bool isNewHigh)
        {
            CandleData cur = list[list.Count - 1];
            // The scan covers from..last-1, up to 90 bars before the current bar, never the
            // current bar itself.
            int last = list.Count - 1, from = Math.Max(0, last - SIM_W);
            recMax = decimal.MinValue; pkIdx = -1;
            for (int i = from; i < last; i++)
            {
                // A bar's neighbours are clipped to the scan range, so the first and last scanned
                // bars have only one neighbour each.
                int lo = Math.Max(from, i - 1), hi = Math.Min(last - 1, i + 1);
                bool near = false;
                for (int j = lo; j <= hi; j++)
                    if (j != i && list[j].High >= list[i].High * 0.98m) { near = true; break; }
                // For highs 100, 99, 90, the 100 bar qualifies because 99 ≥ 98; a 100 spike
                // between 90 and 95 does not. The strict > keeps the earliest of equal highs.
                if (near && list[i].High > recMax) { recMax = list[i].High; pkIdx = i; }
            }
            // When no bar has a close neighbour, the plain highest high in the same range is used
            // instead.
            if (pkIdx < 0)
            {
                recMax = decimal.MinValue;
                for (int i = from; i < last; i++) if (list[i].High > recMax) { recMax = list[i].High; pkIdx = i; }
            }
            // With recMax 100 the threshold is 99.9, so a high or close of 99.9 already counts as
            // a new high.
            isNewHigh = cur.High >= recMax * 0.999m || cur.Close >= recMax * 0.999m;
        }

        /// <summary>형태 거리 — 뒤에서 맞춘 공통 봉의 종 0.5·고 0.25·저 0.25 가중 RMS(공통 10봉 미만이면 MaxValue).</summary>
        private static double ShapeDist(Sim a, Sim b)
        {
            // Bars are aligned from the end, so lengths 90 and 40 compare each chart's last 40
            // bars.
            int n = Math.Min(a.C.Length, b.C.Length);
            if (n < 10) return double.MaxValue;
            double sc = 0, sh = 0, sl = 0;
            for (int k = 1; k <= n; k++)
            {
                double dc = a.C[a.C.Length - k] - b.C[b.C.Length - k]; sc += dc * dc;
                double dh = a.H[a.H.Length - k] - b.H[b.H.Length - k]; sh += dh * dh;
                double dl = a.L[a.L.Length - k] - b.L[b.L.Length - k]; sl += dl * dl;
            }
            // Close weighs 0.5 and high and low 0.25 each, so the weights sum to 1.
            return Math.Sqrt((0.5 * sc + 0.25 * sh + 0.25 * sl) / n);
        }

        /// <summary>특징 거리 — 양쪽 모두 유효한 축의 z 차이 RMS(유효 축 없으면 MaxValue).</summary>
        private static double FeatDist(Sim a, Sim b)
        {
            double sum = 0; int cnt = 0;
            for (int i = 0; i < a.Z.Length; i++)
            {
                if (double.IsNaN(a.Z[i]) || double.IsNaN(b.Z[i])) continue;
                double d = a.Z[i] - b.Z[i];
                sum += d * d; cnt++;
            }
            // With no valid axis this returns MaxValue, which Median drops from the scale.
            return cnt > 0 ? Math.Sqrt(sum / cnt) : double.MaxValue;
        }

        private static double[] ZOf(double[] f, double[] mean, double[] std)
        {
            var z = new double[f.Length];
            // Worked example: f=5, mean 3, std 2 give z=1; a std of 1e-9 or less gives NaN.
            for (int i = 0; i < f.Length; i++) z[i] = std[i] > 1e-9 ? (f[i] - mean[i]) / std[i] : double.NaN;
            return z;
        }

        /// <summary>
        /// Worked example: shape 0.2 with medS 0.1 and feat 0.5 with medF 1.0 give 0.4·2 + 0.6·0.5
        /// = 1.1. A median of 0 leaves that term unscaled.
        /// </summary>
        private static double SimTotal(double shape, double feat, double medS, double medF)
            => SHAPE_WT * (medS > 0 ? shape / medS : shape) + FEAT_WT * (medF > 0 ? feat / medF : feat);

        private static double Median(List<double> xs)
        {
            var v = xs.Where(x => !double.IsNaN(x) && x < double.MaxValue).OrderBy(x => x).ToList();
            // For an even count this takes the upper middle value, so [1,2,3,4] gives 3; with no
            // finite values it gives 0.
            return v.Count > 0 ? v[v.Count / 2] : 0;
        }

        /// <summary>정렬된 corpus 쌍 거리 중 total 이상인 비율(%).</summary>
        private static double MatchPct(double total, double[] sorted)
        {
            // A ~ of a negative result is the insertion point; on an exact tie BinarySearch may
            // return any equal entry.
            int idx = Array.BinarySearch(sorted, total);
            if (idx < 0) idx = ~idx;
            // sorted has at least 45 entries (10 charts give 10·9/2 pairs), so the division is
            // never by zero.
            return 100.0 * (sorted.Length - idx) / sorted.Length;
        }

        /// <summary>
        /// This holds one ranked result from FindSimilar.
        /// </summary>
        public sealed class SimilarMatch
        {
            public int Rank;
            public string Name;
            public double Pct;
            /// <summary>
            /// ShapeD and FeatD are raw distances, not divided by the corpus medians.
            /// </summary>
            public double ShapeD;
            public double FeatD;
            public string AgreeAxes;
            public string DifferAxes;
            /// <summary>
            /// This is true when the corpus name's part before '_' equals the query's first line.
            /// </summary>
            public bool SameStock;
            public string TxtPath;
            public string PngPath;
        }

        /// <summary>
        /// This is one chart's fingerprint, whether a corpus entry or the query.
        /// </summary>
        private sealed class Sim
        {
            public string Name;
            public string TxtPath;
            public string Stock;
            /// <summary>
            /// C, H and L hold log(price / last close) for the latest bars, with the last bar at
            /// the end.
            /// </summary>
            public double[] C;
            public double[] H;
            public double[] L;
            public double[] F;
            /// <summary>
            /// Z holds the z-scores of F under the corpus statistics, with NaN where an axis has no
            /// spread.
            /// </summary>
            public double[] Z;
        }
    }
}
