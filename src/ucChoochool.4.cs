using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        private void BtnStart_Test_Click(object sender, EventArgs e)
        {
            // Re-entry guard. Every exit path of the background task clears _testRunning,
            // including the no-handle and exception paths.
            if (_testRunning) return;

            DateTime? target = 특정일자파싱(txtDate_Test.Text);
            if (target == null)
            {
                XtraMessageBox.Show("날짜 형식이 올바르지 않습니다. yyMMdd 또는 yyyyMMdd로 입력하세요.", "특정일자 추출");
                return;
            }
            DateTime 기준일 = target.Value;

            // 영업일 검증 — 삼성전자를 일봉 날짜 존재 종목(대장 프로브)으로 사용. 휴장일은 토글 대신 취소.
            if (jmDic.TryGetValue("005930", out JM probe) && probe.serverDayList != null)
            {
                // When the probe stock or its daily list is missing, this validation is skipped
                // and the scan runs anyway.
                bool 영업일 = false;
                lock (probe.chartLock)
                {
                    var sdl = probe.serverDayList;
                    // This walks backward from the newest bar and stops at the first older date,
                    // so it assumes serverDayList is in ascending date order.
                    for (int i = sdl.Count - 1; i >= 0; i--)
                    {
                        var d = sdl[i].날자.Date;
                        if (d == 기준일) { 영업일 = true; break; }
                        if (d < 기준일) break;
                    }
                }
                if (!영업일)
                {
                    XtraMessageBox.Show($"{기준일:yyyy-MM-dd}은(는) 일봉에 없는 날짜입니다(휴장일 또는 보유 범위 밖).", "특정일자 추출");
                    return;
                }
            }

            _testRunning = true;
            string 회차번호 = 새회차번호();
            btnStart_Test.Text = "추출중";
            btnStart_Test.Enabled = false;
            listViewTest.Clear();
            spinIDX_Test.Value = 0;

            // The spin value is in units of 100,000,000. For example, 500 gives a limit of
            // 50,000,000,000.
            double 시총제한 = (double)spinSichongLimit_Test.Value * 100000000.0d;
            // The mode, the limit and the stock snapshot are read on the UI thread before
            // Task.Run, because the background loop must not touch controls.
            bool 이하모드 = _시총이하_Test;
            List<JM> 대상 = jmDic.Values.ToList();
            lblTotal_Test.Text = string.Format("/ {0:#,#}", 대상.Count);
            lblCount_Test.Text = "0";

            Task.Run(() =>
            {
                try
                {
                    var 메인ts = new List<ViewItem>();
                    var 예비ts = new List<ViewItem>();
                    for (int i = 0; i < 대상.Count; i++)
                    {
                        var jm = 대상[i];

                        // Progress is posted every 32 stocks (i = 0, 32, 64…). prog copies i so
                        // each queued update shows its own value.
                        if ((i & 31) == 0 && this.IsHandleCreated)
                        {
                            int prog = i;
                            this.BeginInvoke(new Action(() => { spinIDX_Test.Value = prog; }));
                        }

                        // Below-mode keeps caps at or under the limit, and the other mode keeps
                        // caps at or over it. A cap exactly equal to the limit passes in both
                        // modes.
                        if (이하모드 ? (jm.시가총액 > 시총제한) : (jm.시가총액 < 시총제한)) continue;

                        bool 제외중;
                        lock (_추출제외락)
                        {
                            var ex = 추출제외리스트.Find(f => f.종목코드 == jm.종목코드);
                            // The exclusion is compared against today, not 기준일. It stays active
                            // through 제한날짜 inclusive.
                            제외중 = ex != null && DateTime.Now.Date <= ex.제한날짜.Date;
                        }
                        if (제외중) continue;

                        List<BongDay> 슬라이스 = null;
                        if (jm.serverDayList != null)
                        {
                            lock (jm.chartLock)
                            {
                                var sdl = jm.serverDayList;
                                int 앵커 = -1;
                                for (int k = sdl.Count - 1; k >= 0; k--)
                                {
                                    DateTime d = sdl[k].날자.Date;
                                    if (d == 기준일) { 앵커 = k; break; }
                                    if (d < 기준일) break;
                                }
                                if (앵커 >= 0)
                                {
                                    // The window holds up to 기간일수 bars and ends at the anchor
                                    // inclusive. For example, anchor 300 with 기간일수 120 gives 시작
                                    // 181 and 120 bars. With fewer bars, it starts at 0.
                                    int 시작 = 앵커 + 1 - 기간일수;
                                    if (시작 < 0) 시작 = 0;
                                    슬라이스 = sdl.GetRange(시작, 앵커 + 1 - 시작);
                                    // GetRange returns a new list. The last slot is replaced with
                                    // the CloneBong result so the slice's anchor bar is a separate
                                    // object from the one held in jm.serverDayList.
                                    슬라이스[슬라이스.Count - 1] = 슬라이스[슬라이스.Count - 1].CloneBong();
                                }
                            }
                        }
                        // A stock with no bar on 기준일 has no anchor and is skipped.
                        if (슬라이스 == null || 슬라이스.Count == 0) continue;
                        if (Is거래정지평봉(슬라이스)) continue; // 거래정지 평봉 더미 — 가짜 패턴 라벨 방지

                        var cs = ToCandleData(슬라이스);
                        if (PatternClassifier.NearResistanceScreen(cs, 120, 1.3m, true)) // 템플릿 근접 추출 조건
                        {
                            var jd = PatternClassifier.Classify(cs);
                            // Main list means a signal label that is not demoted. Everything else
                            // goes to the reserve list only if it matches one of the listed labels
                            // or notes.
                            if (특정일자신호라벨(jd.Label) && !jd.Demote)
                            {
                                메인ts.Add(new ViewItem(jm, jd, 기준일, 0, null, 정답지부합률(cs)));
                            }
                            else if (jd.Demote
                                     || (jd.Family == PatternFamily.기타 && jd.Label == "수평")
                                     || jd.Label == "사선선아래"
                                     || jd.Label == "돌파유지"
                                     || jd.Label == "신고가랠리"
                                     || (jd.Family == PatternFamily.제외 && jd.Note != null && jd.Note.Contains("보류")))
                            {
                                var close = cs[cs.Count - 1].Close;
                                // 종가 대비 저항선 거리(%)
                                double 거리 = jd.Resistance > 0 ? (double)((close / jd.Resistance - 1m) * 100m) : 0;
                                // Only demoted items get an override label from 예비라벨.
                                예비ts.Add(new ViewItem(jm, jd, 기준일, 거리, jd.Demote ? 예비라벨(jd) : null, 정답지부합률(cs)));
                            }
                        }

                    }
                    // Descending distance puts closes above resistance first, then the ones just
                    // below it.
                    예비ts.Sort((a, b) => b.거리.CompareTo(a.거리));

                    // The main count is taken before the merge so the count label can show
                    // main+reserve.
                    int 메인수 = 메인ts.Count;
                    메인ts.AddRange(예비ts);
                    // OrderBy is stable, so within one rank the main-before-reserve order and the
                    // distance order above are kept.
                    List<ViewItem> 적재 = 메인ts.OrderBy(f => 특정일자라벨순위(f.라벨)).ToList();

                    // If the handle is gone, the flag is cleared and no results are shown.
                    if (this.IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            List<ViewItem> 메인적재 = 적재;
                            List<ViewItem> 예비적재 = null;
                            // With the gate on, signal-label rows go to the review queue and only
                            // the rest reach the grid. The count label still shows the pre-split
                            // counts.
                            if (검수게이트ON)
                            {
                                예비적재 = 적재.Where(v => 특정일자신호라벨(v.라벨)).ToList();
                                메인적재 = 적재.Where(v => !특정일자신호라벨(v.라벨)).ToList();
                            }
                            // Per-add notifications are suppressed, and one ResetBindings
                            // refreshes the grid afterward.
                            listViewTest.RaiseListChangedEvents = false;
                            listViewTest.Clear();
                            foreach (ViewItem vi in 메인적재) listViewTest.Add(vi);
                            listViewTest.RaiseListChangedEvents = true;
                            listViewTest.ResetBindings();
                            lblCount_Test.Text = string.Format("{0:#,0}+{1:#,0}", 메인수, 예비ts.Count);
                            if (예비적재 != null) 검수큐등록_특정일자(회차번호, 기준일, 예비적재, 메인적재);
                            검수카운트라벨갱신();
                            spinIDX_Test.Value = 대상.Count;
                            btnStart_Test.Text = "추출";
                            btnStart_Test.Enabled = true;
                            _testRunning = false;
                        }));
                    }
                    else _testRunning = false;
                }
                catch (Exception ex)
                {
                    MyLog.WriteNetLog("[특정일자추출] 예외: " + ex.Message);
                    // BeginInvoke can still throw if the handle is destroyed after the check. The
                    // inner catch makes sure the flag is cleared anyway.
                    try
                    {
                        if (this.IsHandleCreated)
                            this.BeginInvoke(new Action(() =>
                            {
                                lblCount_Test.Text = "오류";
                                btnStart_Test.Text = "추출";
                                btnStart_Test.Enabled = true;
                                _testRunning = false;
                            }));
                        else _testRunning = false;
                    }
                    catch { _testRunning = false; }
                }
            });
        }

        // 날짜 텍스트의 거래일 한 칸 이동 (dir: -1=앞, +1=다음) — 일봉 날짜 집합 기준, 범위 밖이면 현재 날짜 유지
        private void 특정일자거래일이동(int dir)
        {
            var target = 특정일자파싱(txtDate_Test.Text);
            if (target == null)
            {
                XtraMessageBox.Show("날짜 형식이 올바르지 않습니다. yyMMdd 또는 yyyyMMdd로 입력하세요.", "특정일자 추출");
                return;
            }
            // Without the probe stock's daily list, the date is silently left unchanged.
            if (!jmDic.TryGetValue("005930", out JM probe) || probe.serverDayList == null) return;
            List<DateTime> 날짜목록;
            lock (probe.chartLock)
            {
                var sdl = probe.serverDayList;
                날짜목록 = new List<DateTime>(sdl.Count);
                for (int i = 0; i < sdl.Count; i++) 날짜목록.Add(sdl[i].날자.Date);
            }
            if (날짜목록.Count == 0) return;
            DateTime? 이동 = null;
            // The typed date need not be a trading day. The nearest earlier or later listed date
            // is chosen.
            if (dir < 0)
            {
                for (int i = 날짜목록.Count - 1; i >= 0; i--)
                    if (날짜목록[i] < target.Value) { 이동 = 날짜목록[i]; break; }
            }
            else
            {
                for (int i = 0; i < 날짜목록.Count; i++)
                    if (날짜목록[i] > target.Value) { 이동 = 날짜목록[i]; break; }
            }
            if (이동 == null) return;
            txtDate_Test.Text = 이동.Value.ToString("yyMMdd");
        }

        private void 특정일자행선택(ViewItem vii)
        {
            if (vii == null || string.IsNullOrEmpty(vii.종목코드)) return;
            // Row selection is ignored while an extraction is running.
            if (_testRunning) return;
            추출라인적용(vii);
            GlobalCurrent.FM날짜선정(vii.종목코드, vii.날자);
        }

        private void gridViewExceptionJm_RowCellClick(object sender, DevExpress.XtraGrid.Views.Grid.RowCellClickEventArgs e)
        {
            // Only non-negative row handles (data rows) trigger linking.
            if (e.RowHandle > -1)
                종목연동코드((gridViewExceptionJm.GetFocusedRow() as ExepJmView)?.종목코드);
        }

        private void gridViewExceptionJm_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            if (e.FocusedRowHandle > -1)
                종목연동코드((gridViewExceptionJm.GetFocusedRow() as ExepJmView)?.종목코드);
        }

        private void ShowMyungbun(ViewItem vii)
        {
            if (_gridApplying) return;
            if (vii == null) return;
            string code = vii.종목코드;
            if (string.IsNullOrEmpty(code)) return;
            // _myungbunCode marks the latest request. A background result is shown only while it
            // still matches. The review note from LLM검수소견 is never cached; it is appended at
            // display time.
            _myungbunCode = code;
            // 캐시 히트
            if (_myungbunCache.TryGetValue(code, out string cached)) { _stockText = cached + LLM검수소견(code); RenderMyungbunPanel(); return; }
            string name = vii.종목명 ?? "";
            string extractLabel = vii.라벨 ?? "";
            // A date before 2000 is treated as unset and replaced by today.
            DateTime asOf = vii.날자.Year < 2000 ? DateTime.Today : vii.날자;
            _stockText = $"[{name}] 명분 생성 중...";
            RenderMyungbunPanel();
            Task.Run(() =>
            {
                string text;
                try { text = BuildMyungbun(code, name, asOf, extractLabel); }
                catch (Exception ex) { text = "명분 생성 오류: " + ex.Message; }
                // The text is stored before the currency check, so a result for a stock the user
                // has left is reused when they return.
                _myungbunCache[code] = text;
                if (_myungbunCode != code) return;
                try
                {
                    if (memoEditMyungbun.IsHandleCreated && !memoEditMyungbun.IsDisposed)
                        memoEditMyungbun.BeginInvoke(new Action(() =>
                        {
                            // The check runs again on the UI thread, because the selection may
                            // change between queuing and running.
                            if (_myungbunCode == code) { _stockText = text + LLM검수소견(code); RenderMyungbunPanel(); }
                        }));
                }
                catch { }
            });
        }

        static string BuildMyungbun(string code, string name, DateTime asOf, string extractLabel = "")
        {
            string fin = FinanceLine(MySocket.GetFinanceByShcode(code), out string finAxis, out bool 과거매수, out bool 촉매오늘);
            bool 정성축 = finAxis == "정성축";
            // Only catalysts strictly before asOf are used, newest first.
            var reasons = (MySocket.GetReasonViewFromServer(code) ?? new List<SReasonInfo>())
                        .Where(r => r.mydate.Date < asOf.Date).OrderByDescending(r => r.mydate).ToList();
            // A recent catalyst is one within 30 days before asOf. For example, asOf March 31 and
            // a catalyst on March 1 still count.
            bool catOk = reasons.Any(r => (asOf.Date - r.mydate.Date).TotalDays <= 30);

            var themaIds = MySocket.GetThemaIdsByShcode(code) ?? new List<int>();
            var themaList = MySocket.ServerThema ?? new List<SThemaInfo>();
            var themaStrs = new List<string>();
            MarketTrendAnalyzer.PeerShootInfo bestPeer = null;
            // Duplicate theme ids are dropped and unnamed themes are skipped. After eight names,
            // later themes are not scanned for peers at all.
            foreach (int tid in themaIds.Distinct())
            {
                if (themaStrs.Count >= 8) break;
                string tn = themaList.FirstOrDefault(t => t.id == tid)?.themaName;
                if (string.IsNullOrWhiteSpace(tn)) continue;
                var pk = MarketTrendAnalyzer.PeerShooting(tid, code, asOf);
                if (pk == null) themaStrs.Add(tn);
                else
                {
                    themaStrs.Add($"{tn}(슈팅{pk.Peers}·첫D-{pk.FirstDk}: {string.Join("·", pk.Names)})");
                    // The best peer is the one with the most peers. On a tie, the first one found
                    // is kept.
                    if (bestPeer == null || pk.Peers > bestPeer.Peers) bestPeer = pk;
                }
            }
            // 촉매등급: 🔥강=최근 촉매+(촉매 인정 또는 정성축) / 중=최근 촉매 또는 흑자 / ⚠약=그 외
            string 촉매등급 = catOk && (촉매오늘 || 정성축) ? "🔥강" : (catOk || 과거매수 ? "중" : "⚠\uFE0F약");
            // The catalyst flag passed here is the same condition used for the 🔥강 grade.
            var pallye = MarketTrendAnalyzer.PallyeGrade(
                code, themaIds, catOk, 촉매오늘 || 정성축, extractLabel, asOf);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{name}]");
            sb.AppendLine($"{finAxis} · {촉매등급}");
            sb.AppendLine();

            AppendChecklist(sb, code, extractLabel, pallye, themaIds, themaList, finAxis, 과거매수);
            sb.AppendLine();

            sb.AppendLine("■ 재무: " + fin);
            sb.AppendLine();
            if (reasons.Count > 0)
            {
                sb.AppendLine("■ 촉매 (기준일 이전, 최근순):");
                foreach (var r in reasons.Take(8))
                {
                    // A zero rate is omitted. Otherwise it is shown with a sign, e.g. " (+3.2%)".
                    string rt = r.rate == 0 ? "" : $" ({r.rate:+0.0;-0.0}%)";
                    sb.AppendLine($"  {r.mydate:MM-dd}{rt} {(r.sayoo ?? "").Trim()}");
                }
            }
            else sb.AppendLine("■ 촉매: 최근 없음 (차트만으로 추출)");
            sb.AppendLine();

            sb.AppendLine(themaStrs.Count > 0
                ? "■ 테마: " + string.Join(", ", themaStrs)
                : "■ 테마: 없음");
            if (bestPeer != null)
            {
                // The self-shoot check runs only when some theme has a leading peer.
                bool self = MarketTrendAnalyzer.SelfShoot(code, asOf, out int selfDk);
                sb.AppendLine(self
                    ? $"■ 순환매: 테마동반 주행(피어{bestPeer.Peers}·첫D-{bestPeer.FirstDk}·본종목 D-{selfDk} 기슈팅)"
                    : $"■ 순환매: 후발 진입점(피어{bestPeer.Peers}·첫D-{bestPeer.FirstDk}·최근D-{bestPeer.LastDk}) — 본 종목 20일 내 미슈팅");
            }
            else if (themaStrs.Count > 0)
            {
                sb.AppendLine("■ 순환매: 선행 피어 없음 — 단독 or 테마 첫 점화(선발) 후보");
            }
            if (pallye != null)
            {
                sb.AppendLine($"■ 판례부합: {pallye.Label}");
                string cond = string.Join(" · ", pallye.Detail);
                if (pallye.Warns.Count > 0) cond += (cond.Length > 0 ? " · " : "") + "⚠" + string.Join(" ⚠", pallye.Warns);
                if (cond.Length > 0) sb.AppendLine("   " + cond);
                // The score is formatted as +3, -2 or 0.
                sb.AppendLine($"   [7규칙 {pallye.Score:+0;-0;0}점{(pallye.ScoreDetail.Count > 0 ? ": " + string.Join("·", pallye.ScoreDetail) : "")}]");
                if (pallye.ExitReminder) sb.AppendLine("   ↳ 청산: 예약이벤트 당일=고점 · 재료 공식화=고점 · 정치 후보확정=즉사 · 런레이트 소멸=반납");
            }
            return sb.ToString();
        }

        // 판례 체크리스트 ①~⑦ — O/X/U/M 마커, ⑥은 수동 판단 항목
        static void AppendChecklist(System.Text.StringBuilder sb, string code, string extractLabel,
            MarketTrendAnalyzer.PallyeGradeInfo pg, List<int> themeIds, List<SThemaInfo> themaList,
            string finAxis, bool 흑자)
        {
            // bd is a fraction. For example, 0.053 gives "+5.3%" and NaN gives "-".
            string P(double bd) => double.IsNaN(bd) ? "-" : (bd * 100).ToString("+0.0;-0.0") + "%";
            var rows = new List<(char M, string K, string V)>();
            // ① 지수
            if (pg == null || !pg.IdxData)
                rows.Add(('U', "지수", "지수 일봉 없음"));
            else
                rows.Add((pg.IdxHigh || pg.IdxRet20 > 0 ? 'O' : 'X', "지수",
                         (pg.IdxKospi ? "코스피" : "코스닥") + " 20d " + P(pg.IdxRet20) + (pg.IdxHigh ? " · 신고가권" : "")));
            // ② 종목 — 추출라벨이 돌파 또는 걸침·근접이면 O
            string lb = extractLabel ?? "";
            // Labels that also contain 유지 (for example 돌파유지) do not count as a breakout here.
            bool 돌파 = lb.Contains("돌파") && !lb.Contains("유지");
            bool 걸침 = lb.Contains("걸침") || lb.Contains("근접");
            if (돌파) rows.Add(('O', "종목", lb + " — 돌파"));
            else if (걸침) rows.Add(('O', "종목", lb + " — 돌파 대기"));
            else rows.Add((lb.Length == 0 ? 'U' : 'X', "종목", lb.Length == 0 ? "추출 라벨 없음" : lb + " — 돌파·걸침 아님"));
            // 테마군집 — 완주 회차 명단 교집합(같은 회차·같은 테마에 돌파·걸침 동반자 존재)
            var rh = _lastRoundHits;
            // _lastRoundHits is read once into a local so the whole check uses one list.
            if (rh == null) rows.Add(('U', "테마군집", "완주 회차 없음"));
            else if (themeIds == null || themeIds.Count == 0) rows.Add(('X', "테마군집", "소속 테마 없음"));
            else
            {
                var set = new HashSet<int>(themeIds);
                var byThema = new Dictionary<int, List<string>>();
                foreach (var r in rh)
                {
                    // The stock itself is skipped. Unlike ②, any label containing 돌파 counts here,
                    // including ones with 유지.
                    if (r.Code == code || !(r.Label.Contains("돌파") || r.Label.Contains("걸침"))) continue;
                    var ids = MySocket.GetThemaIdsByShcode(r.Code);
                    if (ids == null) continue;
                    foreach (int tid in ids)
                    {
                        if (!set.Contains(tid)) continue;
                        if (!byThema.TryGetValue(tid, out var lst)) byThema[tid] = lst = new List<string>();
                        lst.Add(r.Name);
                    }
                }
                // The theme with the most companions wins, with ties keeping the first one
                // enumerated. At most three names are shown.
                int 최대 = 0; string 보드 = null;
                foreach (var kv in byThema)
                    if (kv.Value.Count > 최대) { 최대 = kv.Value.Count; string tn = themaList?.FirstOrDefault(t => t.id == kv.Key)?.themaName ?? ("테마" + kv.Key); 보드 = $"{tn} 동반{kv.Value.Count}: {string.Join("·", kv.Value.Take(3))}{(kv.Value.Count > 3 ? "…" : "")}"; }
                rows.Add(최대 >= 1 ? ('O', "테마군집", 보드) : ('X', "테마군집", "이번 회차 동반 돌파·걸침 없음"));
            }
            // 순환매 — 선행피어 유무 → 후발 진입점
            if (pg == null) rows.Add(('U', "순환매", "판정 불가"));
            else if (pg.Peers < 0) rows.Add(('X', "순환매", "선행 피어 없음 — 단독·선발 후보"));
            else if (pg.SelfShot) rows.Add(('X', "순환매", "본 종목 기슈팅(동반주행) — 후발 아님"));
            else rows.Add(('O', "순환매", $"후발 진입점(피어{pg.Peers}·첫D-{pg.FirstDk}·최근D-{pg.LastDk})" + (pg.Warns.Any(w => w.StartsWith("순환매꼬리")) ? " ⚠꼬리(막차 주의)" : "")));
            // 대장 — 주테마 대장 20d, 대장 귀속 없음은 판정불가(U)
            if (pg == null || pg.LeaderName == null) rows.Add(('U', "대장", "주테마 대장 데이터 없음"));
            else rows.Add((pg.LeaderStrong ? 'O' : 'X', "대장", pg.ThemaName + " 대장 " + pg.LeaderName + " 20d " + P(pg.LeaderRet20)));
            // ⑥ 타테마 — 수동축
            string dom = pg != null && pg.ThemaName != null
                ? "주테마 " + pg.ThemaName + " " + (pg.Phase ?? "?") + (pg.Headwind ? "·역풍" : "") + " — 아래 주도섹터와 사슬 인접성 대조"
                : "아래 보드 주도섹터와 사슬 인접성 대조";
            // M marks a manual item. It is excluded from the judged count below.
            rows.Add(('M', "타테마", dom));
            // ⑦ 결격 — 재무축: 영업흑자/영업손실(적자) 구분
            if (finAxis == "재무없음") rows.Add(('U', "결격", "재무 데이터 없음"));
            else rows.Add((흑자 ? 'O' : 'X', "결격", 흑자 ? "연간 영업익 흑자" : "연간 영업손실(적자) — 결격"));
            int 명중 = rows.Count(r => r.M == 'O');
            // U rows stay in the denominator. For example, 4 O, 2 X or U and 1 M give "체크 4/6".
            int 판정수 = rows.Count(r => r.M != 'M');
            sb.AppendLine($"■ 체크 {명중}/{판정수} · ⑥수동");
            for (int i = 0; i < rows.Count; i++)
            {
                string m = rows[i].M == 'O' ? "✓" : rows[i].M == 'X' ? "✗" : rows[i].M == 'M' ? "⚠" : "─";
                // This indexes a seven-symbol string, so rows must never exceed seven. Each block
                // above adds exactly one row.
                sb.AppendLine($" {"①②③④⑤⑥⑦"[i]} {m} {rows[i].K} — {rows[i].V}");
            }
        }
    }
}
