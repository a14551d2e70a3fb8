/*
 * Builds a text leaderboard of leading stocks and themes over the 1, 5, 20 and 60 business-day
 * windows, and a separate per-stock grade for a buy decision. Build keeps common stocks that pass
 * the traded-value and halt gates, works out each window's close-to-close return, groups those
 * returns by theme into median and breadth, and Render prints the top five of each per window. The
 * prompt helpers wrap that board, plus optional recent reason reports, into a system/user message
 * pair. PallyeGrade combines PeerShooting, ThemaWind, SelfShoot, IndexWind, RetNAsOf and SelfHeat,
 * each anchored to the last trading day strictly before asOf, into a phase, warnings, a buy-path
 * label and a reference score. Every read of a stock's daily list happens under that stock's
 * chartLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

#nullable disable
namespace HEALER
{
    /// <summary>시장 대세 리더보드 — 주도주 / 주도섹터(테마) 순위입니다.
    ///
    /// 계산은 코드(수정주가 종가·거래대금·테마 소속)가 합니다. 언어모델은 이 보드를 보고
    /// 국면(강세·약세·순환), 자금 로테이션, 주목처를 서술합니다(BuildInterpretationMessages).
    ///
    /// 구간 등락률은 유효 조회일 기준 종가 대비로 계산합니다. 팔레비 등급(PallyeGrade)은
    /// 테마 형제 슈팅·테마 바람(대장·중앙값)·지수·과열을 묶어 매수 경로 라벨과 참고 점수를 만듭니다.</summary>
    public static class MarketTrendAnalyzer
    {
        // 게이트 기간 = 20영업일 창(없으면 마지막 창)
        private static int ResolveGateWinIdx()
        {
            // Finds the window whose day count is exactly 20. With the current table this is index
            // 2. If that entry were removed, the last window would gate instead.
            int i = Array.FindIndex(Windows, x => x.Item2 == 20);
            return i >= 0 ? i : Windows.Length - 1;
        }
        // 리더보드 기간(표시명, 영업일 수)
        private static readonly (string, int)[] Windows = new[]
        {
            ("오늘", 1), ("5일", 5), ("20일", 20), ("60일", 60),
        };
        /// <summary>
        /// Static initializers run in declaration order, so this must stay below Windows. Moved
        /// above it, ResolveGateWinIdx would see a null array.
        /// </summary>
        private static readonly int GateWinIdx = ResolveGateWinIdx();

        // 유니버스 게이트
        private const double MIN_CAP_WON = 3e11;       // 시총 3,000억 이상
        /// <summary>
        /// Traded value is close × volume summed over the last VALUE_LOOKBACK days and divided by
        /// that day count, so halted days lower the average.
        /// </summary>
        private const double MIN_VALUE_WON = 5e8;      // 5일평균 거래대금 5억 이상
        private const int VALUE_LOOKBACK = 5;
        // 노출·문턱
        private const int TOP_STOCKS = 5;              // 주도주 행 수
        private const int TOP_THEMAS = 5;              // 주도섹터 행 수
        /// <summary>
        /// Applied to the count of valid returns in the GateWinIdx window, not to the theme's raw
        /// member list.
        /// </summary>
        private const int MIN_THEMA_MEMBERS = 3;       // 게이트 기간 유효값 이 미만이면 테마 제외
        private const int HALT_LOOKBACK = 60;          // 거래정지 조회 창(영업일)
        /// <summary>
        /// Passed as the count to BuildRecentReasonReports, which keeps the newest this many
        /// reports.
        /// </summary>
        private const int REPORT_COUNT = 240;          // 조회하는 최근 등락사유 리포트 건수
        // 섹터 세력 눈 — 테마 내 형제들이 동시에 치솟는지
        private const int PEER_LOOKBACK = 20;          // 형제 슈팅 창(영업일)
        /// <summary>
        /// Compared as cur/prev − 1 ≥ 0.10. For example, 10,000 → 11,000 is exactly +10% and counts
        /// as a shoot.
        /// </summary>
        private const double PEER_SHOOT_CUT = 0.10;    // 슈팅 = 전일비 +10% 이상

        // 팔레비 판정 상수
        private const int PG_WIND_N = 20;              // 대장·테마 등락률 창
        private const double PG_LEADER_RET20 = 0.10;   // 대장 강세선(20일 ≥10%)
        private const double PG_PEER_MEDIAN20 = 0.05;  // 테마 흐름 긍정선(중앙값 ≥5%)
        private const double PG_PEER_BREADTH = 0.60;   // 폭 분포 보너스선
        private const int PG_SHOOT_STRONG = 3;         // 떼슈팅 강도(슈팅 ≥3)
        private const int PG_TAIL_FIRST_DK = 15;       // 순환매꼬리: 첫 점화 ≥15영업일 전
        /// <summary>
        /// Used as "LastDk &gt; 3", meaning the most recent peer shoot is four or more days back,
        /// with the judgement day counted as 1.
        /// </summary>
        private const int PG_TAIL_QUIET_DK = 3;        // AND 최근 슈팅 >3일 부재
        private const int PG_HEAT_LOOKBACK = 90;       // 과열: 90영업일 저점 창
        private const double PG_HEAT_RET = 1.0;        // 과열 +100%
        private const double PG_NEWHIGH_BAND = 0.01;   // 신고가권 밴드
        private const int PG_IDX_HIGH_LOOKBACK = 90;   // 지수 신고가권 창
        /// <summary>
        /// A 20-day index return at or above 3%, or a close inside the new-high band, makes
        /// IndexWind return true.
        /// </summary>
        private const double PG_IDX_RET20 = 0.03;       // 지수 +3% 판정
        private const double PG_HEADWIND_MEDIAN = -0.05; // 테마역풍: 중앙 ≤ -5%
        private const int PG_FRESH_DK = 5;             // 신규점화 창(0~5일)
        private const int PG_FRESH_MIN = 3;            // 신규 슈팅 절댓값 ≥3
        /// <summary>
        /// Fresh ≥ Valid × 0.10. For example, with 25 valid peers, 3 fresh shooters qualify because
        /// 3 ≥ 2.5.
        /// </summary>
        private const double PG_FRESH_RATIO = 0.10;    // 또는 유효형제 비율 ≥10%
        private const int PG_FRESH_DAYS = 2;           // 신규 슈팅이 나온 날 ≥2일
        // 단계 라벨:
        //   쇠퇴  대장 20일 < 0 AND 테마중앙 ≤ 0
        //   포화  형제 슈팅 3↑ AND 신규 0 AND 마지막 슈팅 3일 초과
        //   확산  신규 ≥3 또는 비율 ≥10%(2일 이상)
        //   점화  그 외 대장 +10%↑(형제 슈팅 ≤2)
        //   중립
        private const int PG_LEADER_POOL = 3;          // 대장 후보 풀(거래대금 상위 3)

        /// <summary>
        /// Production entry point, wired to the live stock dictionary, the server theme list, the
        /// server member lookup and the current clock.
        /// </summary>
        public static string Build() => Build(GlobalValue.jmDic, MySocket.ServerThema, MySocket.GetThemaJmFromServer, DateTime.Now);

        /// <summary>주입형 진입점. 운영 경로는 Build()가 실데이터를 넣습니다.</summary>
        public static string Build(
            System.Collections.Concurrent.ConcurrentDictionary<string, JM> jmDic,
            List<SThemaInfo> themas,
            Func<int, List<SThemaJmInfo>> themaMembers,
            DateTime now)
        {
            // Each StockRow.ret and ThemaRow array is indexed in parallel with Windows.
            int nWin = Windows.Length;
            var stocks = new Dictionary<string, StockRow>();
            if (jmDic != null)
            {
                foreach (var jm in jmDic.Values)
                {
                    if (jm == null || jm.etf구분 != "0" || !보통주(jm.종목코드)) continue; // ETF·우선주 제외
                    StockRow row = null;
                    lock (jm.chartLock)
                    {
                        var days = jm.serverDayList;
                        // At least two days are needed, because every return divides by an earlier
                        // close.
                        if (days == null || days.Count < 2) continue;
                        // 유니버스 게이트: 5일평균 거래대금 5억↑ & 최근 거래정지(거래량 0) 없음
                        if (AvgValue(days, VALUE_LOOKBACK) < MIN_VALUE_WON) continue;
                        // The halt check looks at the 60 days before the latest day and excludes
                        // the latest day itself.
                        if (RecentlyHalted(days, HALT_LOOKBACK)) continue;
                        var rets = new double[nWin];
                        bool any = false;
                        for (int w = 0; w < nWin; w++)
                        {
                            rets[w] = RetN(days, Windows[w].Item2);
                            if (!double.IsNaN(rets[w])) any = true;
                        }
                        // A stock is dropped only when every window is NaN. With 30 days of
                        // history, for example, the 1-, 5- and 20-day returns exist, the 60-day
                        // one is NaN, and the stock is kept.
                        if (!any) continue;
                        // Market cap is stored but not gated here, so stocks below MIN_CAP_WON
                        // still feed theme medians.
                        row = new StockRow { code = jm.종목코드, name = jm.종목명, cap = jm.시가총액, ret = rets };
                    }
                    stocks[row.code] = row;
                }
            }
            // Only this count and Render's stock ranking apply the cap gate. Theme statistics use
            // every stock that passed the value and halt gates.
            int stockUniverse = stocks.Values.Count(s => s.cap >= MIN_CAP_WON);

            // ───── 테마: 중앙값 주도 ─────
            var themaRows = new List<ThemaRow>();
            if (themas != null && themaMembers != null)
            {
                foreach (var t in themas)
                {
                    if (t == null) continue;
                    // A theme is skipped if its member lookup returns null or an empty list.
                    var members = themaMembers(t.id);
                    if (members == null || members.Count == 0) continue;
                    var buckets = new List<double>[nWin];
                    for (int w = 0; w < nWin; w++) buckets[w] = new List<double>();
                    foreach (var m in members)
                    {
                        if (m == null || string.IsNullOrEmpty(m.shcode)) continue;
                        // Member codes are trimmed before lookup. A member missing from stocks
                        // contributes nothing to any window.
                        if (!stocks.TryGetValue(m.shcode.Trim(), out var sr)) continue; // 유니버스 밖 종목은 제외
                        for (int w = 0; w < nWin; w++)
                            if (!double.IsNaN(sr.ret[w])) buckets[w].Add(sr.ret[w]);
                    }
                    // Example: a theme with 10 members of which only 2 have a valid 20-day return
                    // is dropped, even if more of them have valid 1-day returns.
                    if (buckets[GateWinIdx].Count < MIN_THEMA_MEMBERS) continue; // 게이트 기간 유효값 3종목 미만 제외
                    var tr = new ThemaRow { name = t.themaName, median = new double[nWin], breadth = new double[nWin], valid = new int[nWin] };
                    for (int w = 0; w < nWin; w++)
                    {
                        tr.median[w] = Median(buckets[w]);
                        tr.valid[w] = buckets[w].Count;
                        // Breadth is the share of strictly positive returns. For example, 4 of 6
                        // positive gives 0.667, shown as 67%. An empty bucket yields NaN rather
                        // than a division by zero.
                        tr.breadth[w] = buckets[w].Count > 0 ? (double)buckets[w].Count(x => x > 0) / buckets[w].Count : double.NaN;
                    }
                    themaRows.Add(tr);
                }
            }

            // Render receives every gated stock and applies the cap filter itself.
            return Render(now, stocks.Values.ToList(), stockUniverse, themaRows);
        }

        // ───── 해석 프롬프트 조립 — 계산은 코드가 하고 AI는 리더보드(및 리포트)만 근거로 서술 ─────
        public static List<object> BuildInterpretationMessages(string board, string recentReports = null)
        {
            // An empty or null reports string switches both messages to leaderboard-only wording.
            bool haveReports = !string.IsNullOrEmpty(recentReports);
            // The system text fixes the grounding rules and a three-part output layout. The rule
            // and layout wording changes depending on whether reports are present.
            string sys = "너는 한국 주식시장 대세를 읽어 주는 애널리스트다. '시장 대세 리더보드'는 코드가 수정주가로 정확히 계산한 숫자다."
                + (haveReports ? " '최근 등락사유 리포트'는 날짜별 급등 테마·촉매·급락 사유의 실제 기록이다." : "")
                + "\n\n[엄수 — 환각 금지]\n"
                + (haveReports
                    ? "1. 근거는 리더보드와 리포트 두 자료만. 자료에 없는 종목·테마·수치를 만들지 마라.\n"
                      + "2. 수치(등락률 등)는 리더보드 값을 그대로 인용한다. 직접 계산·추정하지 마라. 리포트에서는 촉매·재료 서술만 인용한다.\n"
                      + "3. 두 자료에 없어 알 수 없는 것은 '데이터 없음'이라고 적는다. 일반론·추측으로 채우지 마라.\n"
                    : "1. 리더보드에 적힌 종목명·테마명·기간·등락률만 사용한다. 새 종목·새 테마·새 숫자를 만들지 마라.\n"
                      + "2. 수치는 리더보드 값을 그대로 인용한다. 직접 계산·추정하지 마라.\n"
                      + "3. 리더보드에 없어 알 수 없는 것은 '데이터 없음'이라고 적는다. 일반론·추측으로 채우지 마라.\n")
                + "4. 좁은 패널에 들어가도록 한국어로 짧게. 각 항목 2~4줄.\n\n"
                + "[출력 형식]\n"
                + "① 국면: 오늘·5·20·60일 흐름을 종합해 강세/약세/순환 중 무엇인지.\n"
                + "② 자금 로테이션: 어느 기간→어느 기간으로 주도 테마·종목이 바뀌는지(예: 60일 상위가 오늘은 빠지고 새 테마가 올라옴)."
                    + (haveReports ? " 기간별 상위 변화 + 리포트의 촉매 흐름을 근거로.\n" : " 기간별 상위 변화만 근거로.\n")
                + "③ 주목처: 위 근거로 지금 볼 만한 테마·종목 1~3개. 반드시 리더보드에 있는 것만."
                    + (haveReports ? " 리포트에 해당 촉매 기록이 있으면 한 줄로 덧붙여라." : "");
            // Reports are placed before the board, oldest first, matching the order
            // BuildRecentReasonReports produces.
            string user = (haveReports ? "[최근 등락사유 리포트 — 과거→최신]\n" + recentReports + "\n\n" : "")
                + "[시장 대세 리더보드]\n" + board + "\n\n"
                + (haveReports
                    ? "위 두 자료만 근거로 ①국면 ②자금 로테이션 ③주목처를 작성하라. 자료에 없는 숫자·종목·테마는 쓰지 마라."
                    : "위 리더보드만 근거로 ①국면 ②자금 로테이션 ③주목처를 작성하라. 리더보드에 없는 숫자·종목·테마는 쓰지 마라.");
            // Returns a system message and a user message, each as an anonymous object with role
            // and content properties.
            return new List<object> { new { role = "system", content = sys }, new { role = "user", content = user } };
        }

        // 최근 등락사유 리포트 N건을 과거→최신 순으로 조립.
        //   리포트 본문이 [ 머리말로 시작하면 첫 줄을 떼고 날짜 머리말은 한 번만 남김.
        public static string BuildRecentReasonReports()
            => BuildRecentReasonReports(MySocket.ServerReasonReport, REPORT_COUNT);

        /// <summary>
        /// Returns an empty string when the list is null, empty, or contains only blank reports, so
        /// callers can pass the result straight to BuildInterpretationMessages.
        /// </summary>
        public static string BuildRecentReasonReports(List<SReasonReportInfo> reports, int count)
        {
            if (reports == null || reports.Count == 0) return "";
            // Takes the newest count reports by myDate, then re-sorts them ascending, so the
            // result reads oldest to newest. Reports with null or whitespace text are discarded
            // before counting.
            var recent = reports
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.report))
                .OrderByDescending(r => r.myDate)
                .Take(count)
                .OrderBy(r => r.myDate)
                .ToList();
            if (recent.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var r in recent)
            {
                string body = r.report.Trim();
                if (body.StartsWith("["))
                {
                    int nl = body.IndexOf('\n');
                    if (nl > 0) body = body.Substring(nl + 1).TrimStart();
                }
                sb.AppendLine($"[{r.myDate:yyyy-MM-dd}]");
                sb.AppendLine(body);
                // A blank line separates each report. The trailing one is removed by TrimEnd on
                // return.
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes a header, then for each window the top five stocks by return and the top five
        /// themes by median, printing "-" when nothing qualifies.
        /// </summary>
        private static string Render(DateTime now, List<StockRow> stocks, int stockUniverse, List<ThemaRow> themas)
        {
            var sb = new StringBuilder();
            sb.AppendLine("═══ 시장 대세 ═══");
            sb.AppendLine($"{now:MM-dd HH:mm} · 수정주가");
            // The thresholds are rendered from the constants: 3e11/1e12 prints as 0.3조 and 5e8/1e8
            // prints as 5억.
            sb.AppendLine($"시총 {MIN_CAP_WON / 1e12:0.#}조↑·거래대금 {MIN_VALUE_WON / 1e8:0.#}억↑ · 종목{stockUniverse:#,0}·테마{themas.Count}");
            var passed = stocks.Where(s => s.cap >= MIN_CAP_WON).ToList();

            for (int w = 0; w < Windows.Length; w++)
            {
                sb.AppendLine();
                sb.AppendLine("【" + Windows[w].Item1 + "】");
                sb.AppendLine(" ▸ 주도주");
                // Stocks whose return in this window is NaN are excluded, so a short-history stock
                // can appear in the short windows only.
                var top = passed.Where(s => !double.IsNaN(s.ret[w]))
                                .OrderByDescending(s => s.ret[w]).Take(TOP_STOCKS).ToList();
                if (top.Count == 0) sb.AppendLine("    -");
                else { int rank = 1; foreach (var s in top) { sb.AppendLine($"   {rank} {s.name} {Pct(s.ret[w])}"); rank++; } }

                sb.AppendLine(" ▸ 주도섹터");
                var hot = themas.Where(t => !double.IsNaN(t.median[w]))
                                .OrderByDescending(t => t.median[w]).Take(TOP_THEMAS).ToList();
                if (hot.Count == 0) sb.AppendLine("    -");
                else { int rank = 1; foreach (var t in hot) { sb.AppendLine($"   {rank} {t.name} {Pct(t.median[w])} ({t.breadth[w] * 100:0}%·{t.valid[w]})"); rank++; } }
            }
            return sb.ToString();
        }

        // ───── 구간별 독립 수익률: 마지막 조회일 대비 n일 전 종가 ─────
        private static double RetN(List<BongDay> days, int n)
        {
            if (days == null) return double.NaN;
            int last = days.Count - 1;
            int back = last - n;
            // Not enough history gives NaN, which every caller treats as "exclude".
            if (back < 0 || last < 0) return double.NaN; // 데이터 부족→제외
            double b = days[back].종가;
            double a = days[last].종가;
            if (b <= 0 || a <= 0) return double.NaN;
            return a / b - 1.0;
        }

        /// <summary>
        /// The denominator is the requested day count, capped by history, not the count of trading
        /// days. For example, 5 days with one halt average four days' value over 5.
        /// </summary>
        private static double AvgValue(List<BongDay> days, int n) // 최근 n영업일 평균 거래대금(원) = 종가×거래량
        {
            int take = Math.Min(n, days.Count);
            // An empty list gives 0, which fails the MIN_VALUE_WON gate.
            if (take <= 0) return 0;
            double sum = 0;
            for (int i = days.Count - take; i < days.Count; i++)
            {
                var d = days[i];
                if (d.종가 > 0 && d.거래량 > 0) sum += d.종가 * d.거래량; // 거래정지일(거래량 0)은 합에 넣지 않음
            }
            return sum / take;
        }

        // end 인덱스까지의 n영업일 평균 거래대금(원)
        private static double AvgValueUpTo(List<BongDay> days, int n, int end)
        {
            if (end < 0) return 0;
            // The same average as AvgValue, but ending at index end instead of the last row, so it
            // can be evaluated as of a past day. For example, end = 2 uses rows 0–2 and divides by
            // 3.
            int take = Math.Min(n, end + 1);
            if (take <= 0) return 0;
            double sum = 0;
            for (int i = end - take + 1; i <= end; i++)
            {
                var d = days[i];
                if (d.종가 > 0 && d.거래량 > 0) sum += d.종가 * d.거래량; // 거래정지일(거래량 0)은 합에 넣지 않음(AvgValue 동형)
            }
            return take > 0 ? sum / take : 0;
        }

        // end 인덱스까지 lookback 영업일 안에 거래정지(거래량 0)가 있었는지
        private static bool RecentlyHaltedUpTo(List<BongDay> days, int lookback, int end)
        {
            // With end 0 there is nothing meaningful to scan, so it reports no halt.
            if (end < 1) return false;
            // Unlike RecentlyHalted, the window includes end itself. With end = 100 and lookback =
            // 60 it checks rows 41–100.
            for (int i = Math.Max(0, end - lookback + 1); i <= end; i++)
                if (days[i].거래량 <= 0) return true;
            return false;
        }

        private static bool RecentlyHalted(List<BongDay> days, int lookback)
        {
            int last = days.Count - 1;
            if (last < 1) return false;
            // With last = 100 and lookback = 60 it checks rows 40–99. A zero-volume latest row,
            // for example an intraday row before any trades, does not exclude the stock.
            for (int i = Math.Max(0, last - lookback); i < last; i++) // 마지막 조회일은 제외
                if (days[i].거래량 <= 0) return true;
            return false;
        }

        private static double Median(List<double> xs)
        {
            // NaN values are dropped and the rest sorted. For an even count it averages the two
            // middle values: [−0.02, 0.05, 0.10, 0.30] gives m = 2 and (0.05 + 0.10)/2 = 0.075.
            var v = xs.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToList();
            if (v.Count == 0) return double.NaN;
            int m = v.Count / 2;
            return v.Count % 2 == 1 ? v[m] : (v[m - 1] + v[m]) / 2.0;
        }

        /// <summary>
        /// Accepts only codes whose last character is '0'. Any other ending is rejected.
        /// </summary>
        private static bool 보통주(string code)
            => !string.IsNullOrEmpty(code) && code[code.Length - 1] == '0';

        /// <summary>
        /// Formats a fraction as a signed percent with one decimal: 0.1234 → "+12.3%", −0.05 →
        /// "-5.0%", and NaN → "-".
        /// </summary>
        private static string Pct(double r)
            => double.IsNaN(r) ? "-" : (r * 100.0).ToString("+0.0;-0.0") + "%";

        // ─────────────────────────────────────────────────────────────────────
        // 슈팅·섹터 세력 눈 — 슈팅 = 수정주가 종가 기준 전일비 +10% 이상
        //   (기준일 = asOf 이전 최신 영업일)
        // ─────────────────────────────────────────────────────────────────────
        public sealed class PeerShootInfo
        {
            /// <summary>
            /// These figures come from PeerShooting. The DK values count back from the day before
            /// asOf, which is day 1.
            /// </summary>
            public int Peers;               // 슈팅한 형제 수
            public int FirstDk;             // 가장 오래된 슈팅 DK
            public int LastDk;              // 가장 최근 슈팅 DK
            public int Valid;               // 게이트를 통과한 유효 형제 수
            public int Fresh;               // 첫 슈팅이 0~PG_FRESH_DK일 안인 형제 수
            public int FreshDays;           // Fresh 슈팅이 나온 DK 일수
            public List<string> Names = new List<string>();  // 가장 최근 슈팅 3종목
        }

        /// <summary>
        /// Scans every theme member except exceptCode and counts a member as Valid when it passes
        /// the value and halt gates. It then summarizes the members that shot within the lookback.
        /// Returns null when no member shot or on any exception, so Valid is lost in those cases.
        /// </summary>
        public static PeerShootInfo PeerShooting(int themaid, string exceptCode, DateTime asOf)
        {
            try
            {
                var members = MySocket.GetThemaJmFromServer(themaid);
                if (members == null || members.Count == 0) return null;
                var store = GlobalValue.jmDic;
                if (store == null) return null;

                var shooters = new List<(int lastDk, int firstDk, string name)>();
                int validCount = 0;
                foreach (var m in members)
                {
                    var code = m?.shcode?.Trim();
                    // Uses the same common-stock and non-ETF filters as Build, so peer counts and
                    // leaderboard themes draw on comparable sets.
                    if (string.IsNullOrEmpty(code) || code == exceptCode || !보통주(code)) continue;   // 우선주 제외(Build 와 같이)
                    if (!store.TryGetValue(code, out var jm) || jm == null || jm.etf구분 != "0") continue;
                    if (ShootScan(jm, asOf, true, out int firstDk, out int lastDk, out bool eligible))
                        shooters.Add((lastDk, firstDk, jm.종목명));
                    if (eligible) validCount++;
                }
                if (shooters.Count == 0) return null;

                var info = new PeerShootInfo { Peers = shooters.Count, Valid = validCount };
                var freshDays = new HashSet<int>();
                foreach (var s in shooters)
                {
                    // FirstDk keeps the largest firstDk, meaning the oldest first shoot among
                    // peers. LastDk keeps the smallest lastDk, meaning the most recent shoot.
                    // Every lastDk is at least 1, so 0 works as "unset".
                    if (s.firstDk > info.FirstDk) info.FirstDk = s.firstDk;
                    if (info.LastDk == 0 || s.lastDk < info.LastDk) info.LastDk = s.lastDk;
                    // Fresh is judged by when a peer first shot, so a peer that shot on days 2 and
                    // 9 (firstDk 9) is not fresh. FreshDays counts the distinct first-shoot days,
                    // not the number of shooters.
                    if (s.firstDk <= PG_FRESH_DK)
                    {
                        info.Fresh++;
                        freshDays.Add(s.firstDk);
                    }
                }
                info.FreshDays = freshDays.Count;
                // Ordering by ascending lastDk lists the most recent shooters first, and the loop
                // keeps at most three names.
                foreach (var s in shooters.OrderBy(x => x.lastDk))
                {
                    if (info.Names.Count >= 3) break;
                    info.Names.Add(s.name);
                }
                return info;
            }
            catch { return null; }
        }

        // 본 종목 슈팅 여부(거래대금·정지 게이트 없이)
        public static bool SelfShoot(string code, DateTime asOf, out int lastDk)
        {
            lastDk = 0;
            try
            {
                if (string.IsNullOrEmpty(code) || GlobalValue.jmDic == null) return false;
                if (!GlobalValue.jmDic.TryGetValue(code, out var jm)) return false;
                return ShootScan(jm, asOf, false, out _, out lastDk, out _);
            }
            catch { return false; }
        }

        // 판정일 이전 PEER_LOOKBACK 영업일 안의 슈팅(전일비 ≥ +10%)을 훑어 첫/마지막 DK(판정일=1)를 구함.
        // applyGuards면 5일평균 거래대금·거래정지 게이트를 통과해야 eligible.
        private static bool ShootScan(JM jm, DateTime asOf, bool applyGuards, out int firstDk, out int lastDk, out bool eligible)
        {
            // Finds ix, the last row dated before asOf. It then walks back up to 20 rows,
            // comparing each close with the one before it.
            firstDk = 0;
            lastDk = 0;
            eligible = false;
            if (jm == null) return false;
            lock (jm.chartLock)
            {
                var days = jm.serverDayList;
                if (days == null || days.Count < 2) return false;
                int ix = -1;
                for (int i = days.Count - 1; i >= 0; i--) // 판정일 이전 최신 영업일
                    if (days[i].날자.Date < asOf.Date) { ix = i; break; }
                // ix must be at least 1 so that days[ix − 1] exists for the first comparison.
                if (ix < 1) return false;
                if (applyGuards)
                {
                    if (AvgValueUpTo(days, VALUE_LOOKBACK, ix) < MIN_VALUE_WON) return false;
                    if (RecentlyHaltedUpTo(days, HALT_LOOKBACK, ix)) return false;
                }
                // eligible becomes true only after the gates pass, or right away when applyGuards
                // is false. It is independent of whether any shoot was found.
                eligible = true;
                // start is never below 1, which keeps days[i − 1] in range when the history is
                // shorter than the lookback.
                int start = Math.Max(1, ix - PEER_LOOKBACK + 1);
                for (int i = ix; i >= start; i--)
                {
                    double prev = days[i - 1].종가;
                    double cur = days[i].종가;
                    if (prev <= 0 || cur <= 0 || cur / prev - 1.0 < PEER_SHOOT_CUT) continue;
                    // The scan runs newest to oldest, so the first hit sets lastDk and each later
                    // hit overwrites firstDk. For example, shoots at dk 2 and 9 give lastDk = 2
                    // and firstDk = 9.
                    int dk = ix - i + 1; // 판정일=1
                    if (lastDk == 0) lastDk = dk;
                    firstDk = dk;
                }
            }
            return lastDk > 0;
        }

        // 팔레비 판정부 — 형제 슈팅·테마 바람·지수·과열·추출 라벨을 묶어 매수 경로 라벨과 참고 점수를 산출.
        //   슈팅테마 = 형제 슈팅 수가 가장 많은 테마. 없으면 중앙값이 가장 높은 테마(유효 3종목↑).
        public static PallyeGradeInfo PallyeGrade(string code, IEnumerable<int> themeIds,
            bool hasRecentReason, bool finBoost, string extractLabel, DateTime asOf)
        {
            // Any exception, or a missing store or code, returns null. Callers must handle a
            // missing grade.
            try
            {
                var store = GlobalValue.jmDic;
                if (store == null || string.IsNullOrEmpty(code)) return null;
                // self may stay null when the code is absent. The index, self-return and heat
                // inputs then stay at their NaN or false defaults.
                store.TryGetValue(code, out var self);

                PeerShootInfo peer = null;
                int pkThemaId = 0;
                var windByTheme = new Dictionary<int, ThemaWindInfo>();
                if (themeIds != null)
                    foreach (var tid in themeIds.Distinct())
                    {
                        var pk = PeerShooting(tid, code, asOf);
                        // The theme with the most shooting peers wins. Because the comparison is
                        // strict, a tie keeps the theme listed earlier.
                        if (pk != null && (peer == null || pk.Peers > peer.Peers)) { peer = pk; pkThemaId = tid; }
                        var wd = ThemaWind(tid, code, asOf);
                        if (wd != null) windByTheme[tid] = wd;
                    }

                // 테마 바람 = 슈팅테마 우선, 없으면 중앙값 최상위 테마
                ThemaWindInfo wind = null;
                // When a shooting theme exists its wind is used even if ThemaWind returned null
                // for it, which leaves wind null. Only when no theme shot is the highest-median
                // theme with three or more valid members chosen.
                if (peer != null) windByTheme.TryGetValue(pkThemaId, out wind);
                else if (windByTheme.Count > 0)
                    wind = windByTheme.Values.Where(x => x.Valid >= MIN_THEMA_MEMBERS && !double.IsNaN(x.Median20))
                                       .OrderByDescending(x => x.Median20).FirstOrDefault();

                bool selfShot = SelfShoot(code, asOf, out _);
                double idxRet = double.NaN;
                bool idxHigh = false, idxHas = false;
                // The benchmark choice rests only on 시장구분 equal to "1". Any other value uses the
                // KOSDAQ series.
                bool idxKospi = self != null && self.시장구분 == "1"; // 벤치: 시장구분 "1"=KOSPI, 그 외 KOSDAQ
                // idxHas is true only for a positive signal: a close in the new-high zone, or a
                // 20-day return of at least 3%.
                if (self != null) idxHas = IndexWind(idxKospi, asOf, out idxRet, out idxHigh);

                double selfRet20 = double.NaN;
                if (self != null)
                {
                    lock (self.chartLock)
                    {
                        // The self return uses the same as-of anchor and 20-day span as the theme
                        // median it is compared against.
                        selfRet20 = RetNAsOf(self.serverDayList, PG_WIND_N, asOf);
                    }
                }

                double heat = double.NaN;
                bool atHigh = false, heatOk = false;
                // 과열 = 90영업일 저점 대비 +100% 이상이면서 신고가권이 아닐 때
                if (self != null && SelfHeat(self, asOf, out heat, out atHigh))
                    heatOk = heat >= PG_HEAT_RET && !atHigh;

                bool leaderStrong = wind != null && !double.IsNaN(wind.LeaderRet20) && wind.LeaderRet20 >= PG_LEADER_RET20;
                // Headwind needs at least 3 valid members and a median of −5% or lower. For
                // example, a median of −6% across 5 members triggers it.
                bool headwind = wind != null && wind.Valid >= MIN_THEMA_MEMBERS && !double.IsNaN(wind.Median20) && wind.Median20 <= PG_HEADWIND_MEDIAN;

                // 단계 위계: 쇠퇴→포화→확산→점화→중립
                string phase = null;
                if (wind != null)
                {
                    // Fresh spread needs shoots on at least 2 distinct first days, plus either 3
                    // fresh shooters or at least 10% of valid peers. For example, with Valid 12,
                    // Fresh 2 and FreshDays 2: 2 ≥ 1.2, so it qualifies.
                    bool fresh = peer != null && peer.FreshDays >= PG_FRESH_DAYS
                                 && (peer.Fresh >= PG_FRESH_MIN || (peer.Valid > 0 && peer.Fresh >= peer.Valid * PG_FRESH_RATIO));
                    // The checks run in priority order and the first match wins. Decline needs
                    // both a negative leader and a median of zero or below, so one of them alone
                    // falls through to later checks.
                    if (!double.IsNaN(wind.LeaderRet20) && wind.LeaderRet20 < 0 && !double.IsNaN(wind.Median20) && wind.Median20 <= 0)
                        phase = "쇠퇴";
                    else if (peer != null && peer.Peers >= PG_SHOOT_STRONG && peer.Fresh == 0 && peer.LastDk > PG_TAIL_QUIET_DK)
                        phase = "포화";
                    else if (fresh)
                        phase = "확산";
                    else if (leaderStrong && (peer == null || peer.Peers <= 2)) phase = "점화";
                    else phase = "중립";
                }

                // Material requires both a recent reason and the financial boost flag. A reason
                // alone only adds a detail line and score.
                bool material = hasRecentReason && finBoost;
                // 후발 = 본 종목이 슈팅하지 않았고 20일 등락률이 테마 중앙값 아래
                bool themeLaggard = !selfShot && wind != null && !double.IsNaN(wind.Median20)
                    && !double.IsNaN(selfRet20) && selfRet20 < wind.Median20;
                // The theme-laggard buy path needs all four conditions: spread phase, a leader up
                // at least 10%, the stock not yet shot and trailing the median, and no headwind.
                bool confirmAll = phase == "확산" && leaderStrong && themeLaggard && !headwind;
                string label = extractLabel ?? "";
                // The label tests are plain substring checks on the caller's extraction label, and
                // a null label is treated as empty.
                bool breaking = label.Contains("걸침") || label.Contains("근접");
                // '돌파' 포함이면서 '유지' 미포함
                bool confirmed = label.Contains("돌파") && !label.Contains("유지");

                // 주의 라벨
                var warns = new List<string>();
                if (headwind) warns.Add($"테마역풍({wind.ThemaName} 중앙{Pct(wind.Median20)})");
                if (heatOk) warns.Add($"과열(90d저점 {Pct(heat)})");
                if (peer != null && peer.FirstDk >= PG_TAIL_FIRST_DK && peer.LastDk > PG_TAIL_QUIET_DK)
                    warns.Add($"순환매꼬리(첫D-{peer.FirstDk}·최근D-{peer.LastDk})");

                // 상세(별도 줄): 재료 > 테마 단계 > 대장 > 후발 > 돌파확인
                var detail = new List<string>();
                if (material) detail.Add("재료(선행사유+재무증폭)");
                else if (hasRecentReason) detail.Add("선행사유(재무증폭 없음)");
                if (wind != null && phase != null)
                {
                    // For the spread phase the detail shows fresh shooters over valid peers and
                    // the count of fresh days. Other phases show only the theme name and phase.
                    detail.Add(phase == "확산" && peer != null ? $"{wind.ThemaName} 확산기(신규{peer.Fresh}/{peer.Valid}·{peer.FreshDays}일)" : $"{wind.ThemaName} {phase}");
                    if (!double.IsNaN(wind.LeaderRet20) && wind.LeaderName != null)
                        detail.Add($"대장 {wind.LeaderName} {Pct(wind.LeaderRet20)}");
                }
                if (confirmAll) detail.Add($"후발(본종목 {Pct(selfRet20)} vs 중앙{Pct(wind.Median20)})");
                if (confirmed) detail.Add("돌파확인");

                // 매수 경로: 재료+테마후발 > 재료주도 > 테마후발
                string buyPath = material && confirmAll ? "재료+테마후발" : material ? "재료주도"
                                 : confirmAll ? "테마후발" : null;
                bool exitReminder = false;
                string pgLabel;
                // Label precedence runs: buy path with a confirmed breakout, then buy path with a
                // near or straddling breakout, then buy path alone, then a hold reason, then
                // wait-and-see. Only the first case sets ExitReminder.
                if (buyPath != null && confirmed) { pgLabel = $"{buyPath} · 상승우위 매우 강함"; exitReminder = true; }
                else if (buyPath != null && breaking) pgLabel = $"돌파 대기 — {buyPath} 요건 충족";
                else if (buyPath != null) pgLabel = $"{buyPath} 요건 충족 — 게이트 미확인({(label.Length > 0 ? label : "라벨 없음")})";
                else if (phase == "쇠퇴" || phase == "포화" || headwind)
                    pgLabel = $"매수 보류 — {(phase == "쇠퇴" ? "테마 쇠퇴" : phase == "포화" ? "순환매 포화" : "테마 역풍")}";
                else pgLabel = "관망 — 매수경로(재료·테마후발) 미충족";

                // 참고 점수(매수 판정에 쓰지 않음)
                int score = 0;
                var scoreDetail = new List<string>();
                // The leader or breadth point requires at least 3 valid members. The breadth
                // alternative needs a median of 5% or more and 60% or more of members positive.
                if (wind != null && wind.Valid >= MIN_THEMA_MEMBERS)
                {
                    if (leaderStrong) { score += 2; scoreDetail.Add("대장+2"); }
                    else if (!double.IsNaN(wind.Median20) && wind.Median20 >= PG_PEER_MEDIAN20 && wind.Breadth20 >= PG_PEER_BREADTH)
                        { score += 2; scoreDetail.Add("대장+2(분포)"); }
                }
                if (peer != null)
                {
                    // Example total: strong leader +2, peer shoots ≥3 +2, recent reason +2, index
                    // +1 and headwind −2 gives 5. The score is built only from these additions and
                    // does not change the label.
                    int pkPts = peer.Peers >= PG_SHOOT_STRONG ? 2 : 1;
                    score += pkPts; scoreDetail.Add($"슈팅+{pkPts}({peer.Peers})");
                }
                if (hasRecentReason) { score += 2; scoreDetail.Add("재료+2"); }
                if (self != null && idxHas) { score++; scoreDetail.Add($"지수+1({(idxHigh ? "신고가권" : Pct(idxRet))})"); }
                // LastDk ≥ 4 is the integer form of LastDk > 3, matching the warning condition.
                if (peer != null && peer.FirstDk >= PG_TAIL_FIRST_DK && peer.LastDk >= 4) { score--; scoreDetail.Add("꼬리-1"); }
                if (heatOk) { score--; scoreDetail.Add("과열-1"); }
                if (headwind) { score -= 2; scoreDetail.Add("역풍-2"); }

                var res = new PallyeGradeInfo
                {
                    Score = score, Label = pgLabel, ExitReminder = exitReminder
                };
                res.Detail.AddRange(detail);
                res.Warns.AddRange(warns);
                res.ScoreDetail.AddRange(scoreDetail);
                // IdxData records whether any index evidence exists, including a computed return
                // below 3%. idxHas, by contrast, means the signal was positive.
                res.IdxData = idxHigh || !double.IsNaN(idxRet);
                res.IdxHigh = idxHigh;
                res.IdxKospi = idxKospi;
                res.IdxRet20 = idxRet;
                res.SelfShot = selfShot;
                // Peer fields stay at their defaults, Peers −1 and DK 0, when no theme had a
                // shooting peer.
                if (peer != null) { res.Peers = peer.Peers; res.FirstDk = peer.FirstDk; res.LastDk = peer.LastDk; }
                if (wind != null) { res.ThemaName = wind.ThemaName; res.LeaderName = wind.LeaderName; res.LeaderRet20 = wind.LeaderRet20; res.LeaderStrong = leaderStrong; }
                res.Phase = phase;
                res.Headwind = headwind;
                return res;
            }
            catch { return null; }
        }

        // 테마 바람 — 형제들의 20영업일 등락률 중앙값·폭, 그리고 거래대금 상위 PG_LEADER_POOL 중 최고 등락 = 대장
        private static ThemaWindInfo ThemaWind(int themaid, string exceptCode, DateTime asOf)
        {
            try
            {
                var members = MySocket.GetThemaJmFromServer(themaid);
                if (members == null || members.Count == 0) return null;
                var store = GlobalValue.jmDic;
                if (store == null) return null;

                var retsRaw = new List<double>();
                var bySize = new List<(double val, double ret, string name)>();
                foreach (var m in members)
                {
                    var code = m?.shcode?.Trim();
                    if (string.IsNullOrEmpty(code) || code == exceptCode || !보통주(code)) continue;   // 우선주 제외(Build 와 같이)
                    if (!store.TryGetValue(code, out var jm) || jm == null || jm.etf구분 != "0") continue;
                    double ret;
                    double av;
                    lock (jm.chartLock)
                    {
                        var days = jm.serverDayList;
                        if (days == null || days.Count < 2) continue;
                        int iAt = -1;
                        for (int i = days.Count - 1; i >= 0; i--) if (days[i].날자.Date < asOf.Date) { iAt = i; break; }
                        // iAt must be at least 1, the same condition ShootScan uses, so both
                        // functions treat a single-row history the same way.
                        if (iAt < 1) continue;
                        av = AvgValueUpTo(days, VALUE_LOOKBACK, iAt); // 유니버스 게이트(거래대금 5억↑·거래정지 없음)
                        // Both the traded-value gate and the halt gate are evaluated at iAt, not
                        // at the latest row, so later data does not leak into a past judgement.
                        if (av < MIN_VALUE_WON || RecentlyHaltedUpTo(days, HALT_LOOKBACK, iAt)) continue;
                        ret = RetNAsOf(days, PG_WIND_N, asOf);
                    }
                    if (double.IsNaN(ret)) continue;
                    retsRaw.Add(ret);
                    bySize.Add((av, ret, jm.종목명));
                }
                if (retsRaw.Count == 0) return null;

                string leaderName = null;
                double leaderRet = double.NaN;
                // The leader is the best return among the three highest average-value members. For
                // example, A 50억 +5%, B 30억 +15%, C 20억 −2%, D 10억 +40% gives B at +15%; D is
                // outside the pool.
                var rank = bySize.OrderByDescending(x => x.val).Take(PG_LEADER_POOL).ToList();
                if (rank.Count > 0)
                {
                    var best = rank.OrderByDescending(x => x.ret).First();
                    leaderName = best.name;
                    leaderRet = best.ret;
                }

                // The name is looked up in the live server theme list and falls back to an empty
                // string when the id is not found.
                var themaName = MySocket.ServerThema?.FirstOrDefault(t => t != null && t.id == themaid)?.themaName ?? "";
                return new ThemaWindInfo
                {
                    ThemaName = themaName,
                    Valid = retsRaw.Count,
                    Median20 = Median(retsRaw),
                    Breadth20 = (double)retsRaw.Count(x => x > 0) / retsRaw.Count,
                    LeaderName = leaderName,
                    LeaderRet20 = leaderRet
                };
            }
            catch { return null; }
        }

        // 판정일 기준 N영업일 수익률 — ix = 판정일 이전 마지막 조회일 인덱스, back = ix-n
        private static double RetNAsOf(List<BongDay> days, int n, DateTime asOf)
        {
            if (days == null) return double.NaN;
            int ix = days.Count - 1;
            for (; ix >= 0 && days[ix].날자.Date >= asOf.Date; ix--) { }
            int back = ix - n;
            // Fewer than n + 1 usable rows, or no row before asOf, yields NaN.
            if (ix < 1 || back < 0) return double.NaN;
            double b = days[back].종가;
            double a = days[ix].종가;
            if (b <= 0 || a <= 0) return double.NaN;
            return a / b - 1.0;
        }

        // 지수 바람: 판정일 이전 최신 지수 종가가 90일 최고선의 1% 밴드 안(신고가권)이거나
        // 20영업일 등락률 ≥ +3%이면 true. kospi=false면 KOSDAQ.
        private static bool IndexWind(bool kospi, DateTime asOf, out double ret20, out bool newHighZone)
        {
            ret20 = double.NaN;
            newHighZone = false;
            var dates = kospi ? GlobalChart.KospiDates : GlobalChart.KosdaqDates;
            var closes = kospi ? GlobalChart.KospiClose : GlobalChart.KosdaqClose;
            if (dates == null || closes == null) return false;
            // Uses the shorter of the two arrays so that dates and closes stay index-aligned.
            int ix = Math.Min(dates.Length, closes.Length) - 1;
            for (; ix >= 0 && dates[ix].Date >= asOf.Date; ix--) { }
            if (ix < 0 || closes[ix] <= 0) return false;
            double mark = 0;
            for (int i = Math.Max(0, ix - PG_IDX_HIGH_LOOKBACK + 1); i <= ix; i++)
                if (closes[i] > mark) mark = closes[i];
            // mark is the highest close in the last 90 rows up to ix. For example, mark 2,800
            // gives a threshold of 2,772, so a close of 2,775 is in the zone.
            if (mark > 0 && closes[ix] >= mark * (1 - PG_NEWHIGH_BAND)) newHighZone = true;
            int back = ix - PG_WIND_N;
            // ret20 stays NaN when there are fewer than 21 rows or the base close is not positive.
            // The result can still be true through the new-high zone.
            if (back >= 0 && closes[back] > 0) ret20 = closes[ix] / closes[back] - 1.0;
            return newHighZone || (!double.IsNaN(ret20) && ret20 >= PG_IDX_RET20);
        }

        // 과열 = 판정일 종가 / 90영업일 종가 저점 - 1, 신고가권 = 전체 기간 종가 최고선의 1% 밴드 안
        private static bool SelfHeat(JM self, DateTime asOf, out double heat, out bool atNewHigh)
        {
            heat = double.NaN;
            atNewHigh = false;
            if (self == null) return false;
            lock (self.chartLock)
            {
                var days = self.serverDayList;
                if (days == null || days.Count < 2) return false;
                int ix = -1;
                for (int i = days.Count - 1; i >= 0; i--)
                    if (days[i].날자.Date < asOf.Date) { ix = i; break; }
                // Unlike ShootScan, ix 0 is accepted here. Heat is then zero, because the only
                // close is both the low and today.
                if (ix < 0) return false;
                double today = days[ix].종가;
                if (today <= 0) return false;
                double lo = double.MaxValue;
                double mark = 0;
                for (int i = 0; i <= ix; i++)
                {
                    double c = days[i].종가;
                    if (c <= 0) continue;
                    if (c > mark) mark = c;
                    // The low covers only the last 90 rows, while mark covers all history up to
                    // ix. Non-positive closes are skipped for both.
                    if (i >= ix - PG_HEAT_LOOKBACK + 1 && c < lo) lo = c;
                }
                if (lo == double.MaxValue) return false;
                heat = today / lo - 1.0;
                // Example: low 5,000 and today 11,000 give heat 1.2. If mark is 11,050 the
                // threshold is 10,939.5, so atNewHigh is true and PallyeGrade drops the overheat
                // warning.
                atNewHigh = mark > 0 && today >= mark * (1 - PG_NEWHIGH_BAND);
                return true;
            }
        }

        /// <summary>
        /// Result of PallyeGrade. Score and the ScoreDetail entries are for reference only, and
        /// Label and ExitReminder carry the decision.
        /// </summary>
        public sealed class PallyeGradeInfo
        {
            public int Score;
            public string Label;
            public bool ExitReminder;
            public bool IdxData;     // 지수 근거 있음(신고가권 또는 20일 등락률 산출)
            public bool IdxHigh;     // 신고가권 판정
            public bool IdxKospi;    // 판정 벤치(true=KOSPI, false=KOSDAQ)
            public bool SelfShot;    // 본 종목 슈팅 판정
            public int FirstDk;
            public int LastDk;
            public string ThemaName;
            public string Phase;
            public bool Headwind;
            public bool LeaderStrong;
            public string LeaderName;
            public List<string> Detail = new List<string>();      // 상세 줄(재료·테마·대장)
            public List<string> Warns = new List<string>();       // 주의 라벨(역풍·과열·꼬리)
            public List<string> ScoreDetail = new List<string>(); // 참고 점수 항목 내역
            public double IdxRet20 = double.NaN;   // 지수 20영업일 등락률
            /// <summary>
            /// −1 marks that no theme had a shooting peer, as distinct from a real count.
            /// </summary>
            public int Peers = -1;                 // 슈팅테마 형제 슈팅 수
            public double LeaderRet20 = double.NaN; // 대장 20일 등락률
        }

        /// <summary>
        /// Output of ThemaWind. Median20 and Breadth20 cover the gated members other than the
        /// graded stock, and Valid is their count.
        /// </summary>
        public sealed class ThemaWindInfo
        {
            public string ThemaName;
            public int Valid;
            public double Median20;
            public double Breadth20;
            public string LeaderName;
            public double LeaderRet20 = double.NaN;
        }

        /// <summary>
        /// One gated stock. ret holds one return per Windows entry, with NaN where history is too
        /// short.
        /// </summary>
        private class StockRow
        {
            public string code;
            public string name;
            public double cap;
            public double[] ret;
        }

        /// <summary>
        /// One theme kept by Build. Each array is indexed like Windows; valid is the member count
        /// behind that window's median and breadth.
        /// </summary>
        private class ThemaRow
        {
            public string name;
            public double[] median;
            public double[] breadth;
            public int[] valid;
        }
    }
}
