/*
 * Builds and caches the rationale (명분) text for a selected stock and registers extracted result
 * rows with the review gate, plus small date-stepping and row-selection handlers for the
 * specific-date test. ShowMyungbun shows a placeholder, runs BuildMyungbun in the background and
 * caches the result per stock code. BuildMyungbun combines finance text from FinanceLine, the
 * reason history before the as-of date, theme peer shooting and MarketTrendAnalyzer results, with
 * AppendChecklist writing the seven-item evidence list. The queue methods share state guarded by
 * _검수락: _검수큐 keyed "DAY", "MIN" or "TEST", _검수회차이력 and the per-kind caches, all of which 검수날짜경계확인
 * clears when the day changes. Each registration replaces the whole queue entry for its kind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DevExpress.Utils.Filtering.Internal;
using DevExpress.XtraBars.Rendering;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Card.ViewInfo;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraRichEdit.Commands;
using DevExpress.XtraRichEdit.Model;
using Newtonsoft.Json.Linq;
using static DevExpress.Data.Filtering.CriteriaOperator;
using static HEALER.MarketTrendAnalyzer;
using TextBox = System.Windows.Forms.TextBox;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        #region 특정일자 거래일 이동(⏪/⏩)
        /// <summary>텍스트박스 날짜가 거래일이 아닐 수 있으므로 기준 일봉의 거래일 목록에서 이전/다음 거래일로 이동한다(dir:-1/+1).</summary>
        private void 특정일자거래일이동(int dir)
        {
            // A null result means the text did not parse, so the user gets a format message and
            // the date is left unchanged.
            var 기준 = 특정일자파싱(txtDate_Test.Text); // 공통 파서
            if (기준 == null) { DevExpress.XtraEditors.XtraMessageBox.Show("날짜 형식이 올바르지 않습니다. yyMMdd 또는 yyyyMMdd로 입력하세요.", "특정일자 추출"); return; }
            // Trading days come from the daily list of stock "005930". If that stock or its list
            // is missing, the method returns without any message.
            if (!jmDic.TryGetValue("005930", out var baseJm) || baseJm.serverDayList == null) return;
            List<DateTime> 거래일들;
            // Only the dates are copied while chartLock is held, so the scan below runs outside
            // the lock.
            lock (baseJm.chartLock) { var dl = baseJm.serverDayList; 거래일들 = new List<DateTime>(dl.Count); for (int i = 0; i < dl.Count; i++) 거래일들.Add(dl[i].날자.Date); }
            if (거래일들.Count == 0) return;
            DateTime? 대상 = null;
            // Both comparisons are strict, so a base date that is itself a trading day still moves
            // one step. With an ascending list holding 01-04, 01-05 and 01-08 and a base of 01-05,
            // dir +1 gives 01-08 and dir -1 gives 01-04.
            if (dir < 0) { for (int i = 거래일들.Count - 1; i >= 0; i--) { if (거래일들[i] < 기준.Value) { 대상 = 거래일들[i]; break; } } }
            else { for (int i = 0; i < 거래일들.Count; i++) { if (거래일들[i] > 기준.Value) { 대상 = 거래일들[i]; break; } } }
            // If there is no earlier or later trading day, the text box keeps its value.
            if (대상 == null) return;
            // The date is written back as yyMMdd so that 특정일자파싱 can read it again on the next
            // step.
            txtDate_Test.Text = 대상.Value.ToString("yyMMdd");
        }
        #endregion

        #region 특정일자 행선택 — 추출 분봉 표시 + 해당 거래일 일봉 표시
        /// <summary>특정일자 추출 결과행(ViewItem 바인딩) 선택 시 이력이 아닌 추출 라인을 적용하고, 해당 거래일 일봉을 표시한다.</summary>
        private void 특정일자행선택(ViewItem vii)
        {
            if (vii == null || string.IsNullOrEmpty(vii.종목코드)) return;
            // While a test run is active, selecting a row does nothing.
            if (_testRunning) { return; } // 실행 중 전환 방지
            추출라인적용(vii);
            GlobalCurrent.FM날짜선정(vii.종목코드, vii.날자); // 일봉 차트 표시
        }
        #endregion
        #region gridViewExceptionJm_RowCellClick : 조건검색 행 클릭 → 차트연동 ──
        // 조건검색 행 클릭 → 차트 연동
        #endregion
        private void gridViewExceptionJm_RowCellClick(object sender, DevExpress.XtraGrid.Views.Grid.RowCellClickEventArgs e)
        {
            // Negative row handles are ignored. A row that is not an ExepJmView passes a null
            // code.
            if (e.RowHandle > -1)
                종목연동코드((gridViewExceptionJm.GetFocusedRow() as ExepJmView)?.종목코드);
        }

        /// <summary>
        /// Focus changes use the same path as clicks, so keyboard navigation also updates the
        /// linked chart.
        /// </summary>
        private void gridViewExceptionJm_FocusedRowObjectChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowObjectChangedEventArgs e)
        {
            // 코드 전달 오버로드 사용 — 포커스행 종목 연동
            if (e.FocusedRowHandle > -1)
                종목연동코드((gridViewExceptionJm.GetFocusedRow() as ExepJmView)?.종목코드);
        }

        #region ShowMyungbun : 분봉 추출행 클릭 시 명분 패널 표시 ──
        // 명분 패널은 UC 내부 memoEditMyungbun에 표시한다.
        #endregion
        private void ShowMyungbun(ViewItem vii)
        {
            // The panel is not rebuilt while _gridApplying is set.
            if (_gridApplying) return;
            if (vii == null)
            {
                return;
            }
            var code = vii.종목코드;
            if (string.IsNullOrEmpty(code))
            {
                return;
            }
            // The background task and its UI callback compare against this field, so a result that
            // arrives late for a previous stock is dropped.
            _myungbunCode = code; // 현재 패널 종목
            // On a cache hit the panel renders synchronously. The LLM review notes are appended
            // fresh each time rather than cached, so a newer verdict still shows.
            if (_myungbunCache.TryGetValue(code, out var cached))
            {
                _stockText = cached + LLM검수소견(code);
                RenderMyungbunPanel();
                return;
            }
            var name = vii.종목명 ?? "";
            var extractLabel = vii.라벨 ?? ""; // 명분에 추출 라벨 표시용
            // 명분 기준일 = 추출분봉의 날짜(2000년 이전 값이면 오늘) — 이력은 그 이전만 사용.
            var asOf = vii.날자.Year < 2000 ? DateTime.Today : vii.날자;
            // The placeholder is shown right away, before any database lookup starts.
            _stockText = "[" + name + "] 명분 생성 중...";
            RenderMyungbunPanel();
            // 디비 조회 전부 백그라운드
            Task.Run(() =>
            {
                string txt;
                // 오류문은 캐시하지 않음 — 스냅샷·/myungbun이 오류문을 내보내지 않도록
                try { txt = BuildMyungbun(code, name, asOf, extractLabel); _myungbunCache[code] = txt; }
                catch (Exception ex) { txt = "명분 생성 오류: " + ex.Message; }
                // Checked once before marshalling, and again inside the callback, because the user
                // may switch stocks while BeginInvoke is pending.
                if (_myungbunCode != code) return; // 로딩 사이에 다른 종목으로 넘어감
                try
                {
                    // BeginInvoke needs a created handle. The empty catch absorbs the case where
                    // the control is disposed between this check and the call.
                    if (memoEditMyungbun.IsHandleCreated && !memoEditMyungbun.IsDisposed)
                        memoEditMyungbun.BeginInvoke(new Action(() =>
                        {
                            if (_myungbunCode == code) { _stockText = txt + LLM검수소견(code); RenderMyungbunPanel(); }
                        }));
                }
                catch { }
            });
        }

        // ─── 구조적 설명 빌더 ───
        private static string BuildMyungbun(string code, string name, DateTime asOf, string extractLabel = "")
        {
            // 재무: 성숙도(정량/정성 축)
            var fin = MySocket.GetFinanceByShcode(code);
            // finAxis stays "재무없음" when there is no finance data. 정성축 is set only when annual data
            // exists and the latest operating income is not positive.
            var finLine = FinanceLine(fin, out var finAxis, out var 흑자, out var 흑자성장);
            bool 정성축 = finAxis == "정성축";
            // 촉매: 이력 날짜내림차순, asOf 이전, 직전 30일 이내면 신선
            var rows = (MySocket.GetReasonViewFromServer(code) ?? new List<SReasonInfo>())
                .Where(r => r.mydate.Date < asOf.Date).OrderByDescending(r => r.mydate).ToList();
            // The catalyst counts as fresh if any kept reason is within 30 days; for example, an
            // as-of date of 03-31 and a reason on 03-01 gives exactly 30 days, which is fresh.
            bool catalystFresh = rows.Any(r => (asOf.Date - r.mydate.Date).TotalDays <= 30);
            // 테마: 고유 테마명
            var themeIds = MySocket.GetThemaIdsByShcode(code) ?? new List<int>();
            var themaList = MySocket.ServerThema ?? new List<SThemaInfo>();
            var themas = new List<string>();
            // 순환매 피어슈팅 검사 — 테마 중 선행급등 종목이 있으면 후발 근거 부각
            MarketTrendAnalyzer.PeerShootInfo peerShoot = null;
            // Theme ids are deduplicated and at most 8 named themes are listed. Ids with no name
            // are skipped and do not count toward the 8.
            foreach (var tid in themeIds.Distinct())
            {
                if (themas.Count >= 8) break;
                var themaName = themaList.FirstOrDefault(t2 => t2.id == tid)?.themaName;
                if (string.IsNullOrWhiteSpace(themaName)) continue;
                var ps = MarketTrendAnalyzer.PeerShooting(tid, code, asOf);
                if (ps == null)
                    themas.Add(themaName);
                else
                {
                    themas.Add($"{themaName}(슈팅{ps.Peers}·첫D-{ps.FirstDk}: {string.Join("·", ps.Names)})");
                    // The peer-shooting result with the largest Peers is kept; on a tie, the first
                    // one found stays.
                    if (peerShoot == null || ps.Peers > peerShoot.Peers) peerShoot = ps;
                }
            }
            // 강/중/약 등급(촉매 + 실적성장/정성축, 촉매 또는 흑자)
            string grade = catalystFresh && (흑자성장 || 정성축) ? "🔥강" : catalystFresh || 흑자 ? "중" : "⚠️약";

            // 체크리스트 — 7규칙 기반 증거 목록(판정 없음 — 해석·수동판정은 위원회)
            var pg = MarketTrendAnalyzer.PallyeGrade(code, themeIds, catalystFresh, 정성축 || 흑자성장, extractLabel, asOf);
            // The output order is: header, axis and grade, checklist, finance, catalysts, themes,
            // rotation, then precedent fit.
            var sb = new StringBuilder();
            sb.AppendLine("[" + name + "]");
            sb.AppendLine(finAxis + " · " + grade);
            sb.AppendLine();
            AppendChecklist(sb, code, extractLabel, pg, themeIds, themaList, finAxis, 흑자);
            sb.AppendLine();
            sb.AppendLine("■ 재무: " + finLine);
            sb.AppendLine();
            if (rows.Count > 0)
            {
                sb.AppendLine("■ 촉매 (기준일 이전, 최근순):");
                // At most the 8 most recent reasons are listed. A zero rate is omitted, and other
                // rates show a sign, such as "(+3.5%)".
                foreach (var r in rows.Take(8))
                    sb.AppendLine($"  {r.mydate:MM-dd}" + (r.rate == 0 ? "" : $" ({r.rate:+0.0;-0.0}%)") + $" {(r.sayoo ?? "").Trim()}");
            }
            else
            {
                sb.AppendLine("■ 촉매: 최근 없음 (차트만으로 추출)");
            }
            sb.AppendLine();
            sb.AppendLine(themas.Count > 0 ? "■ 테마: " + string.Join(", ", themas) : "■ 테마: 없음");
            if (peerShoot != null)
            {
                // SelfShoot decides between the "riding with the theme" line and the "late entry
                // point" line.
                bool self = MarketTrendAnalyzer.SelfShoot(code, asOf, out int selfDk);
                sb.AppendLine(self
                    ? $"■ 순환매: 테마동반 주행(피어{peerShoot.Peers}·첫D-{peerShoot.FirstDk}·본종목 D-{selfDk} 기슈팅)"
                    : $"■ 순환매: 후발 진입점(피어{peerShoot.Peers}·첫D-{peerShoot.FirstDk}·최근D-{peerShoot.LastDk}) — 본 종목 20일 내 미슈팅");
            }
            else if (themas.Count > 0)
            {
                // Reached only when themes exist but none has a preceding peer shot.
                sb.AppendLine("■ 순환매: 선행 피어 없음 — 단독 or 테마 첫 점화(선발) 후보");
            }
            if (pg != null)
            {
                sb.AppendLine("■ 판례부합: " + pg.Label);
                var detail = string.Join(" · ", pg.Detail);
                // Warnings are joined with ⚠. A separator comes before them only when detail text
                // already exists.
                if (pg.Warns.Count > 0) detail += (detail.Length > 0 ? " · " : "") + "⚠" + string.Join(" ⚠", pg.Warns);
                if (detail.Length > 0) sb.AppendLine("   " + detail);
                // The format +0;-0;0 prints 3 as "+3", -2 as "-2" and 0 as "0".
                sb.AppendLine($"   [7규칙 {pg.Score:+0;-0;0}점{(pg.ScoreDetail.Count > 0 ? ": " + string.Join("·", pg.ScoreDetail) : "")}]");
                if (pg.ExitReminder)
                    sb.AppendLine("   ↳ 청산: 예약이벤트 당일=고점 · 재료 공식화=고점 · 정치 후보확정=즉사 · 런레이트 소멸=반납");
            }
            return sb.ToString();
        }

        /// <summary>위원회 체크리스트 — 7항목 증거 목록.
        /// 표식: O=근거 있음, X=근거 없음, U=판단불가, M=확인필요(⑥ 타테마는 수동 대조).</summary>
        private static void AppendChecklist(StringBuilder sb, string code, string extractLabel,
            MarketTrendAnalyzer.PallyeGradeInfo pg, List<int> themeIds, List<SThemaInfo> themaList,
            string finAxis, bool 흑자)
        {
            // Converts a fraction to a signed percent, so 0.123 becomes "+12.3%" and NaN becomes
            // "-".
            string PV(double v) => double.IsNaN(v) ? "-" : ((v * 100).ToString("+0.0;-0.0") + "%");
            // Each of the seven sections adds exactly one row, and the row index picks the circled
            // numeral in the output. An eighth row would index past that string.
            var rows = new List<(char M, string Tag, string Txt)>(); // M: O=근거 있음 X=근거 없음 U=판단불가 M=확인필요
            // ① 지수레짐
            if (pg == null || !pg.IdxData)
                rows.Add(('U', "지수", "지수 일봉 없음"));
            else
                rows.Add((pg.IdxHigh || pg.IdxRet20 > 0 ? 'O' : 'X', "지수",
                    (pg.IdxKospi ? "코스피" : "코스닥") + " 20d " + PV(pg.IdxRet20) + (pg.IdxHigh ? " · 신고가권" : "")));
            // ② 돌파·걸침 — 추출 시점에 이미 계산된 라벨 사용
            string li = extractLabel ?? "";
            // A label containing 유지 is not treated as a breakout even if it contains 돌파; it then
            // falls through to the 걸침 check or to X.
            bool 돌파 = li.Contains("돌파") && !li.Contains("유지");
            bool 걸침 = li.Contains("걸침") || li.Contains("근접");
            if (돌파)
                rows.Add(('O', "종목", li + " — 돌파"));
            else if (걸침)
                rows.Add(('O', "종목", li + " — 돌파 대기"));
            else if (li.Length == 0)
                rows.Add(('U', "종목", "추출 라벨 없음"));
            else
                rows.Add(('X', "종목", li + " — 돌파·걸침 아님"));
            // ③ 테마군집 — 완주 회차의 돌파·걸침 종목과 테마 교집합
            var hits = _lastRoundHits;
            // _lastRoundHits being null means no round has completed, so the result is U rather
            // than X.
            if (hits == null)
                rows.Add(('U', "테마군집", "완주 회차 없음"));
            else if (themeIds == null || themeIds.Count == 0)
                rows.Add(('X', "테마군집", "소속 테마 없음"));
            else
            {
                var myThemes = new HashSet<int>(themeIds);
                var cluster = new Dictionary<int, List<string>>(); // themaId → 동반 종목명
                foreach (var h in hits)
                {
                    // The stock itself is skipped, and only other hits labelled 돌파 or 걸침 count as
                    // companions.
                    if (h.종목코드 == code) continue;
                    if (!(h.라벨.Contains("돌파") || h.라벨.Contains("걸침"))) continue;
                    var hids = MySocket.GetThemaIdsByShcode(h.종목코드);
                    if (hids == null) continue;
                    foreach (var id in hids)
                        if (myThemes.Contains(id))
                        {
                            if (!cluster.TryGetValue(id, out var l)) cluster[id] = l = new List<string>();
                            l.Add(h.종목명);
                        }
                }
                // The theme with the most companions wins, and ties keep the first one enumerated.
                // Names are capped at 3, followed by an ellipsis.
                int best = 0; string bestTxt = null;
                foreach (var kv in cluster)
                    if (kv.Value.Count > best)
                    {
                        best = kv.Value.Count;
                        // If the theme id has no name in themaList, it is shown as "테마" followed
                        // by the id.
                        var tn = themaList?.FirstOrDefault(t => t.id == kv.Key)?.themaName ?? ("테마" + kv.Key);
                        bestTxt = $"{tn} 동반{kv.Value.Count}: {string.Join("·", kv.Value.Take(3))}{(kv.Value.Count > 3 ? "…" : "")}";
                    }
                // best is at least 1 exactly when any theme collected a companion.
                if (best >= 1)
                    rows.Add(('O', "테마군집", bestTxt));
                else
                    rows.Add(('X', "테마군집", "이번 회차 동반 돌파·걸침 없음"));
            }
            // ④ 순환매
            if (pg == null)
                rows.Add(('U', "순환매", "판정 불가"));
            else if (pg.Peers < 0)
                rows.Add(('X', "순환매", "선행 피어 없음 — 단독·선발 후보"));
            else if (pg.SelfShot)
                rows.Add(('X', "순환매", "본 종목 기슈팅(동반주행) — 후발 아님"));
            else
            {
                // A warning starting with 순환매꼬리 marks a late-tail entry and adds a caution to the
                // O row.
                bool tail = pg.Warns.Any(w => w.StartsWith("순환매꼬리"));
                rows.Add(('O', "순환매", $"후발 진입점(피어{pg.Peers}·첫D-{pg.FirstDk}·최근D-{pg.LastDk}){(tail ? " ⚠꼬리(막차 주의)" : "")}"));
            }
            // ⑤ 대장 — 주테마 대장 데이터
            if (pg == null || pg.LeaderName == null)
                rows.Add(('U', "대장", "주테마 대장 데이터 없음"));
            else
                rows.Add((pg.LeaderStrong ? 'O' : 'X', "대장",
                    pg.ThemaName + " 대장 " + pg.LeaderName + " 20d " + PV(pg.LeaderRet20)));
            // ⑥ 타테마 — 수동 대조
            string cross = (pg != null && pg.ThemaName != null)
                ? "주테마 " + pg.ThemaName + " " + (pg.Phase ?? "?") + (pg.Headwind ? "·역풍" : "") + " — 아래 주도섹터와 사슬 인접성 대조"
                : "아래 보드 주도섹터와 사슬 인접성 대조";
            // This row is always M, so it is left out of the denominator below.
            rows.Add(('M', "타테마", cross));
            // ⑦ 결격
            if (finAxis == "재무없음")
                rows.Add(('U', "결격", "재무 데이터 없음"));
            else
                rows.Add((흑자 ? 'O' : 'X', "결격", 흑자 ? "연간 영업익 흑자" : "연간 영업손실(적자) — 결격"));
            // U rows count in the denominator but not as passes. For example, 4 O, 1 X, 1 U and
            // the M row print "체크 4/6".
            int ok = rows.Count(r => r.M == 'O');
            int denom = rows.Count(r => r.M != 'M'); // ⑥은 확인필요라 분모 제외
            sb.AppendLine($"■ 체크 {ok}/{denom} · ⑥수동");
            for (int i = 0; i < rows.Count; i++)
            {
                // O is shown as ✓, X as ✗, M as ⚠, and U as ─.
                string mk = rows[i].M == 'O' ? "✓" : rows[i].M == 'X' ? "✗" : rows[i].M == 'M' ? "⚠" : "─";
                sb.AppendLine($" {"①②③④⑤⑥⑦"[i]} {mk} {rows[i].Tag} — {rows[i].Txt}");
            }
        }


        private static string FinanceLine(List<SFinanceInfo> fin, out string axis, out bool 흑자, out bool 흑자성장)
        {
            // These defaults are what callers see when there is no data at all.
            axis = "재무없음"; 흑자 = false; 흑자성장 = false;
            if (fin == null || fin.Count == 0) return "데이터 없음";
            // 연간 확정(D) 우선, 없으면 공시잠정(B)으로 대체
            Func<string, List<SFinanceInfo>> annual = rpt => fin
                .Where(f => f.rptType == rpt && f.term == "A" && !f.isEst)
                .OrderBy(f => f.period, StringComparer.Ordinal).ToList();
            // Uses annual (term "A"), non-estimate rows sorted by period string. Report type D is
            // preferred, and B is used only if D has none.
            var fs = annual("D"); if (fs.Count == 0) fs = annual("B");
            if (fs.Count == 0) return "연간 확정 데이터 없음";
            // After the ordinal sort, the last row is the latest period as long as period strings
            // sort chronologically, for example "2023" before "2024".
            var cur = fs[fs.Count - 1];
            var prv = fs.Count >= 2 ? fs[fs.Count - 2] : null;
            // A NaN operating income counts as not profitable, so the axis becomes 정성축.
            흑자 = !double.IsNaN(cur.op) && cur.op > 0;
            axis = 흑자 ? "정량축" : "정성축";
            string s;
            if (흑자)
            {
                // Growth requires both years to be positive and the current year to be higher.
                흑자성장 = prv != null && !double.IsNaN(prv.op) && prv.op > 0 && cur.op > prv.op;
                s = $"({cur.period}) 매출 {FmtAmt(cur.sales)}";
                if (prv != null) { var d = Pct(cur.sales, prv.sales); if (d != "") s += $" ({d})"; }
                s += $", 영업익 {FmtAmt(cur.op)}";
                // When the previous year was not positive, the text shows 흑전 instead of a YoY
                // percentage.
                if (prv != null && !double.IsNaN(prv.op) && prv.op <= 0) s += " 흑전";
                else if (prv != null) { var d = Pct(cur.op, prv.op); if (d != "") s += $" ({d})"; }
                if (!double.IsNaN(cur.roe)) s += $", ROE {cur.roe:N1}%";
            }
            else
            {
                s = $"적자 ({cur.period} 영업손실 {FmtAmt(cur.op)}";
                if (!double.IsNaN(cur.roe)) s += $", ROE {cur.roe:N1}%";
                s += ") — 실적축 명분 없음";
            }
            // 전망(E): 연간 컨센서스. 당해 부풀림과 추정 광기 방지용 가드.
            var est = fin.Where(f => f.isEst && f.term == "A" && f.rptType == "D").OrderBy(f => f.period, StringComparer.Ordinal).LastOrDefault()
                   ?? fin.Where(f => f.isEst && f.term == "A").OrderBy(f => f.period, StringComparer.Ordinal).LastOrDefault();
            if (est != null)
            {
                // An estimate is kept only if its sales are at most 1.8 times current sales and,
                // when both figures are known and current income is positive, its operating income
                // is at most 3 times current. For example, current sales of 1000 and estimated
                // sales of 2000 exceed 1800, so the estimate is excluded.
                bool plausible = !double.IsNaN(est.sales) && !double.IsNaN(cur.sales) && cur.sales > 0
                                 && est.sales <= cur.sales * 1.8
                                 && (double.IsNaN(est.op) || double.IsNaN(cur.op) || cur.op <= 0 || est.op <= cur.op * 3);
                s += plausible ? $" / {est.period}E 전망 영업익 {FmtAmt(est.op)}"
                               : $" / {est.period}E 전망 비현실적(제외)";
            }
            return s;
        }
        private static string FmtAmt(double v)
        {
            if (double.IsNaN(v)) return "-";
            // Amounts are in 억, and 10000 or more is shown in 조: 12345 becomes "1.2조" and 850
            // becomes "850억".
            if (Math.Abs(v) >= 10000) return (v / 10000).ToString("N1") + "조";
            return v.ToString("N0") + "억";
        }
        private static string Pct(double cur, double prev)
        {
            // Returns empty when the base is zero or either value is NaN. For example, 120 against
            // 100 gives "YoY +20.0%".
            if (double.IsNaN(cur) || double.IsNaN(prev) || prev == 0) return "";
            return "YoY " + ((cur / prev - 1) * 100).ToString("+0.0;-0.0") + "%";
        }

        #region 검수 게이트 — 유틸·문구
        // LLM 검수 on/off = GlobalSetting 설정값.
        private bool 검수게이트ON { get { return GlobalSetting.LlmReviewChecked; } }

        // 공용 회차번호 — 포맷 yyyyMMddHHmmssfff 17자, 같은 ms에 발급되면 +1로 단조증가 보장.
        internal static string 새회차번호()
        {
            lock (_회차번호락)
            {
                // The 17-digit timestamp fits in a long, so a simple numeric comparison gives the
                // order.
                var 번호 = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // Two calls in the same millisecond, or a clock that moves backward, get the
                // previous number plus 1. For example, two calls at ...123 return ...123 and
                // ...124.
                if (번호 <= _회차번호이전) 번호 = _회차번호이전 + 1;
                _회차번호이전 = 번호;
                return 번호.ToString();
            }
        }

        // 결과행 검수 컬럼 표시 문구.
        private static string 검수표시문구(검수판정 판정)
        {
            // A failed verdict shows 불합격. A pass shows 합격, with the confidence appended when it is
            // present.
            if (!판정.통과) return "불합격";
            return string.IsNullOrEmpty(판정.신뢰도) ? "합격" : "합격·" + 판정.신뢰도;
        }

        // 검수 게이트 상태 날짜 경계 — 날짜 바뀌면 전량 초기화.
        private void 검수날짜경계확인()
        {
            // The date is checked without the lock, and the reset happens under it.
            if (_검수상태날짜 == DateTime.Today) return;
            lock (_검수락)
            {
                _검수상태날짜 = DateTime.Today;
                _검수큐.Clear();
                _검수회차이력.Clear();
                _검수캐시DAY.Clear();
                _검수캐시MIN.Clear();
                _마지막판정도착 = DateTime.MinValue;
            }
        }
        #endregion

        /// <summary>일봉 회차 결과행을 검수 캐시로 분류한다.
        /// 캐시 합격 종목은 표시문구를 달아 반환하고, 같은 라벨로 불합격한 종목은 건너뛰며,
        /// 나머지(라벨이 바뀐 불합격 포함)는 검수큐["DAY"]에 등록한다. 이미 대기 중이던 종목은 원 등록 시각을 보존한다.</summary>
        private List<ViewItem> 검수분류_일봉(string 회차번호, bool 어제기준, List<ViewItem> mainPend, List<ViewItem> prePend, bool 자동런)
        {
            var pass = new List<ViewItem>();
            var miss = new List<검수대상항목>();
            var 등록 = DateTime.Now; // 등록 시각
            lock (_검수락)
            {
                // The previous DAY round is read only to keep the original registration times of
                // stocks that were already waiting.
                _검수큐.TryGetValue("DAY", out var 기존);
                foreach (var it in mainPend)
                {
                    if (_검수캐시DAY.TryGetValue(it.종목코드, out var c))
                    {
                        // A cached pass gets its display text and is returned to the caller
                        // instead of being queued.
                        if (c.통과) { it.검수 = 검수표시문구(c.판정); pass.Add(it); continue; }
                        // A stock that failed with the same label is neither returned nor queued.
                        if (c.라벨 == it.라벨) continue; // 같은 라벨 불합격 — 재심사 생략
                        // 라벨 변경 불합격 → 재큐잉
                    }
                    // 재진입 시 원 등록 시각 보존
                    var 보존 = (DateTime?)null;
                    if (기존 != null)
                    {
                        var 이전항목 = 기존.대상.Find(p => p.Item.종목코드 == it.종목코드);
                        if (이전항목 != null) 보존 = 이전항목.등록시각;
                    }
                    miss.Add(new 검수대상항목 { Item = it, 등록시각 = 보존 ?? 등록, 자동런 = 자동런 });
                }
                var inf = new 검수회차정보 { 회차번호 = 회차번호, 종류 = 어제기준 ? "어제" : "오늘", 생성시각 = 등록, 대상 = miss };
                // The list is copied, but the items themselves are shared.
                if (prePend != null) inf.예비참고 = new List<ViewItem>(prePend); // 리스트 복사(항목은 공유)
                // The whole DAY entry is replaced, so stocks pending from an earlier round but
                // missing from mainPend drop out. An empty round removes the entry.
                if (miss.Count > 0) _검수큐["DAY"] = inf; else _검수큐.Remove("DAY");
                // The history maps the round number to its queue kind.
                _검수회차이력[회차번호] = "DAY";
            }
            if (miss.Count > 0 || pass.Count > 0)
                MyLog.AddLogMM($"[LLM검수] 회차 {회차번호}({(어제기준 ? "어제" : "오늘")}) 검수대기 {miss.Count} · 캐시합격 표시 {pass.Count}");
            // Only cached passes come back; queued items do not.
            return pass;
        }

        /// <summary>분봉 회차 결과행을 검수큐["MIN"]에 등록한다(자동 검수).
        /// 검수 게이트가 꺼져 있으면 "무검수"로 즉시 그리드에 반영한다. 이미 대기 중이던 종목은 원 등록 시각을 보존한다.</summary>
        private void 검수큐등록_분봉(string 회차번호, List<ViewItem> 대기목록)
        {
            // A null list is treated as empty.
            if (대기목록 == null) 대기목록 = new List<ViewItem>();
            if (!검수게이트ON)
            {   // off=즉시 렌더+카운터
                // With the gate off, each row is marked 무검수 and upserted straight into the grid.
                // Nothing is queued or recorded in the history.
                foreach (var itf in 대기목록)
                {
                    itf.검수 = "무검수";
                    그리드업서트(listViewMin, itf, _roundMinCodes);
                }
                // The resistance map and the count label are refreshed only when rows were added.
                if (대기목록.Count > 0) { 분봉저항선맵재구축(); lblCount_MIn.Text = listViewMin.Count.ToString("#,0"); }
                return;
            }
            var 등록 = DateTime.Now;
            var miss = new List<검수대상항목>();
            lock (_검수락)
            {
                _검수큐.TryGetValue("MIN", out var 기존);
                foreach (var itf in 대기목록)
                {
                    // 재진입 시 원 등록 시각 보존
                    var 보존 = (DateTime?)null;
                    if (기존 != null)
                    {
                        var 이전항목 = 기존.대상.Find(p => p.Item.종목코드 == itf.종목코드);
                        if (이전항목 != null) 보존 = 이전항목.등록시각;
                    }
                    // Minute rounds are always marked as automatic.
                    miss.Add(new 검수대상항목 { Item = itf, 등록시각 = 보존 ?? 등록, 자동런 = true });
                }
                var inf = new 검수회차정보 { 회차번호 = 회차번호, 종류 = "분봉", 생성시각 = 등록, 대상 = miss };
                if (miss.Count > 0) _검수큐["MIN"] = inf; else _검수큐.Remove("MIN");
                _검수회차이력[회차번호] = "MIN";
            }
            if (miss.Count > 0)
                MyLog.AddLogMM($"[LLM검수] 분봉 회차 {회차번호} 검수대기 {miss.Count}");
            // The counter label is updated after the lock is released.
            검수카운트라벨갱신();
        }

        /// <summary>특정일자 회차 결과행을 수동 검수 대상으로 검수큐["TEST"]에 등록한다.</summary>
        private void 검수큐등록_특정일자(string 회차번호, DateTime 기준일, List<ViewItem> 대기목록, List<ViewItem> 예비류)
        {
            var 등록 = DateTime.Now;
            lock (_검수락)
            {
                var miss = new List<검수대상항목>();
                foreach (var itf in 대기목록)
                    miss.Add(new 검수대상항목 { Item = itf, 등록시각 = 등록, 자동런 = false });
                // The base date is stored as a yyyy-MM-dd string.
                var inf = new 검수회차정보 { 회차번호 = 회차번호, 종류 = "특정일자", 생성시각 = 등록, 기준일 = 기준일.ToString("yyyy-MM-dd"), 대상 = miss };
                if (예비류 != null) inf.예비참고 = new List<ViewItem>(예비류);
                if (miss.Count > 0) _검수큐["TEST"] = inf; else _검수큐.Remove("TEST");
                _검수회차이력[회차번호] = "TEST";
            }
            // This log is written even when the waiting count is zero.
            MyLog.AddLogMM($"[LLM검수] 특정일자({기준일:yyyy-MM-dd}) 회차 {회차번호} 검수대기 {대기목록.Count}");
        }
    }
}
