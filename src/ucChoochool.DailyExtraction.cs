/*
 * Scans every stock in jmDic on a background task in two ways. One is a start/stop toggle that
 * judges today's or yesterday's last daily bar. The other is a one-shot run anchored at a typed
 * date. Both apply the same chain: market-cap filter, an exclusion check under _추출제외락, a bar slice
 * copied under the stock's chartLock, a halted-bar skip, NearResistanceScreen, then Classify.
 * Results split into main items (signal label, not demoted) and reserve items sorted by distance
 * from resistance. The toggle is keyed by the _extractGen generation, so a stop or restart makes
 * the running loop return without calling 완료; the dated run is guarded by _testRunning and posts
 * its results with BeginInvoke.
 */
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
        /// <summary>일봉 추출 시작/중지 토글 — 오늘(어제기준=false) 또는 어제 봉 기준으로 jmList 전체를 판정해
        /// 메인(신호 라벨·비강등)과 예비(거리 내림차순)로 나눈 뒤 완료()로 넘긴다.</summary>
        private void 추출토글(bool 어제기준)
        {
            // One method serves both buttons: flipping 시작 picks start or stop, so a click while
            // running falls into the stop branch.
            시작 = !시작;
            if (!시작)
            {
                // 세대를 올려 돌던 루프를 끊고 그 완료 콜백을 폐기
                System.Threading.Interlocked.Increment(ref _extractGen);
                btnStart.Text = CAP_오늘추출;
                btnStartYesterday.Text = CAP_어제추출;
                spinIDX.Enabled = true;
                spinSichongLimit.Enabled = true;
                return;
            }
            초기화();
            // This gen is compared with _extractGen before every stock; any later Increment, from
            // stop or a new start, ends this loop at its next iteration.
            int gen = System.Threading.Interlocked.Increment(ref _extractGen);
            string 회차번호 = 새회차번호();
            // 설정값은 Task.Run 전에 UI 스레드에서 복사
            double 시총제한 = (double)spinSichongLimit.Value * 1e8;
            bool 이하모드 = _시총이하;
            // The loop runs over this snapshot, so stocks added to jmDic during the round are not
            // scanned.
            jmList = jmDic.Values.ToList();
            lblTotal.Text = "/ " + jmList.Count.ToString("#,0");
            var 대상 = jmList;
            spinIDX.Enabled = false;
            spinSichongLimit.Enabled = false;
            (어제기준 ? btnStartYesterday : btnStart).Text = "추출중..";

            Task.Run(() =>
            {
                try
                {
                    var mainPend = new List<ViewItem>();
                    var prePend = new List<ViewItem>();
                    var roundHits = new List<(string 종목코드, string 종목명, string 라벨)>();
                    int n스캔 = 0, n시총 = 0, n일봉 = 0, n스크린 = 0, n라벨 = 0;
                    for (int i = 0; i < 대상.Count; i++)
                    {
                        if (!시작 || gen != System.Threading.Volatile.Read(ref _extractGen)) return;   // 중지 — 완료 없음
                        var jm = 대상[i];
                        시작인덱스전달(gen, i);
                        n스캔++;
                        // A stock exactly at the limit passes in both modes. Example: a spin value
                        // of 500 gives a limit of 5e10; a stock with 3e10 is kept only in 이하 mode.
                        if (이하모드 ? jm.시가총액 > 시총제한 : jm.시가총액 < 시총제한) continue;
                        n시총++;
                        bool 제외중;
                        lock (_추출제외락)
                        {
                            var f = 추출제외리스트.Find(x => x.종목코드 == jm.종목코드);
                            // The exclusion still holds on its 제한날짜 itself because the comparison
                            // is <= on dates without time.
                            제외중 = f != null && DateTime.Now.Date <= f.제한날짜.Date;
                        }
                        if (제외중) continue;

                        var days = 일봉슬라이스(jm, 어제기준);
                        if (days == null) continue;
                        n일봉++;
                        if (Is거래정지평봉(days)) continue;
                        var cs = ToCandleData(days);
                        // Same screen arguments as the dated run, so both paths filter
                        // identically.
                        if (!PatternClassifier.NearResistanceScreen(cs, 120, 1.3m, true)) continue;
                        n스크린++;
                        var jd = PatternClassifier.Classify(cs);
                        // A null classification is skipped here before its label is read.
                        if (jd == null) continue;
                        // With 어제기준 this is the date of the last bar that is not today.
                        DateTime 기준일 = days[days.Count - 1].날자;
                        // 메인/예비 분리는 특정일자 추출(BtnStart_Test_Click)과 같은 규칙
                        if (특정일자신호라벨(jd.Label) && !jd.Demote)
                        {
                            mainPend.Add(new ViewItem(jm, jd, 기준일, 0, null, 정답지부합률(cs)));
                            roundHits.Add((jm.종목코드, jm.종목명, jd.Label));
                            n라벨++;
                        }
                        else if (예비대상(jd))
                        {
                            var close = cs[cs.Count - 1].Close;
                            // Percent of the close above resistance: a close of 11,000 against
                            // 10,000 gives (1.1 − 1) × 100 = 10. A non-positive resistance yields
                            // 0 instead of dividing by zero.
                            double 거리 = jd.Resistance > 0 ? (double)((close / jd.Resistance - 1m) * 100m) : 0;
                            prePend.Add(new ViewItem(jm, jd, 기준일, 거리, jd.Demote ? 예비라벨(jd) : null, 정답지부합률(cs)));
                            n라벨++;
                        }
                    }
                    // Descending, so reserves farthest above resistance come first.
                    prePend.Sort((x, y) => y.거리.CompareTo(x.거리));
                    // Each counter rises only after its stage passes, so the figures shrink stage
                    // by stage; 라벨 counts main and reserve items together.
                    string 층분해 = string.Format("층분해: 스캔 {0:#,0} · 시총통과 {1:#,0} · 일봉보유 {2:#,0} · 스크린통과 {3:#,0} · 라벨 {4:#,0}",
                        n스캔, n시총, n일봉, n스크린, n라벨);
                    // 완주했는데 신호 0건이면 상류(서버 DB·일봉 적재) 장애로 보고 결과 확정을 보류
                    bool 확정보류 = mainPend.Count == 0;
                    // Reached only when the loop ran to the end with no generation change.
                    완료(gen, 어제기준, 확정보류, 층분해, roundHits, mainPend, prePend, 회차번호);
                }
                catch (Exception ex)
                {
                    // The log call has its own catch so a logging failure cannot skip the UI reset
                    // below.
                    try { MyLog.WriteNetLog("[일봉추출] 루프 예외 — 중단·상태복구: " + ex); } catch { }
                    // Besides the buttons, this also clears _autoRun, so an automatic cycle does
                    // not continue after the failure.
                    ExtractUiInvoke(gen, () =>
                    {
                        시작 = false;
                        _autoRun = false;
                        btnStart.Text = CAP_오늘추출;
                        btnStartYesterday.Text = CAP_어제추출;
                        spinIDX.Enabled = true;
                        spinSichongLimit.Enabled = true;
                    });
                }
            });
        }

        /// <summary>최근 기간일수 개 일봉 복사본(어제기준이면 오늘 봉 제외). 일봉이 없으면 null.</summary>
        private List<BongDay> 일봉슬라이스(JM jm, bool 오늘제외)
        {
            // Checked outside the lock; the list is read again inside it.
            if (jm.serverDayList == null) return null;
            lock (jm.chartLock)
            {
                var sdl = jm.serverDayList;
                int end = sdl.Count;
                // Only a last bar dated today is dropped; if there is no bar for today, the newest
                // bar stays and the slice equals the normal run's.
                if (오늘제외 && end > 0 && sdl[end - 1].날자.Date == DateTime.Today) end--;
                if (end <= 0) return null;
                // If 기간일수 were 120 and end were 300, st = 180 and the last 120 bars are returned;
                // with fewer bars than 기간일수, all of them are.
                int st = Math.Max(0, end - 기간일수);
                // GetRange builds a new list, so later appends to serverDayList do not shift this
                // slice.
                return sdl.GetRange(st, end - st);
            }
        }

        /// <summary>거래정지 더미 평봉(시=고=저=종, 거래량 0)으로 끝나는지.</summary>
        private static bool Is거래정지평봉(List<BongDay> days)
        {
            // Null or empty input counts as not halted.
            if (days == null || days.Count == 0) return false;
            var b = days[days.Count - 1];
            return b.거래량 == 0 && b.시가 == b.고가 && b.고가 == b.저가 && b.저가 == b.종가;
        }

        private void BtnStart_Test_Click(object sender, EventArgs e)
        {
            // A click during a running dated extraction is ignored silently.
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
                // If the probe stock is missing or has no bars, this check is skipped and the run
                // goes ahead.
                bool 영업일 = false;
                lock (probe.chartLock)
                {
                    var sdl = probe.serverDayList;
                    // Walks back from the newest bar and stops at the first earlier date, relying
                    // on bars being in ascending date order.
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

            // Set on the UI thread before the task starts; cleared only in the completion and
            // error paths below.
            _testRunning = true;
            string 회차번호 = 새회차번호();
            btnStart_Test.Text = "추출중";
            btnStart_Test.Enabled = false;
            listViewTest.Clear();
            spinIDX_Test.Value = 0;

            double 시총제한 = (double)spinSichongLimit_Test.Value * 100000000.0d;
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

                        // Progress is posted once every 32 stocks, when the low five bits of i are
                        // zero, to limit BeginInvoke traffic.
                        if ((i & 31) == 0 && this.IsHandleCreated)
                        {
                            int prog = i;
                            this.BeginInvoke(new Action(() => { spinIDX_Test.Value = prog; }));
                        }

                        if (이하모드 ? (jm.시가총액 > 시총제한) : (jm.시가총액 < 시총제한)) continue;

                        bool 제외중;
                        lock (_추출제외락)
                        {
                            var ex = 추출제외리스트.Find(f => f.종목코드 == jm.종목코드);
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
                                // Finds the bar dated exactly 기준일; stocks without that date get no
                                // slice and are skipped.
                                for (int k = sdl.Count - 1; k >= 0; k--)
                                {
                                    DateTime d = sdl[k].날자.Date;
                                    if (d == 기준일) { 앵커 = k; break; }
                                    if (d < 기준일) break;
                                }
                                if (앵커 >= 0)
                                {
                                    // With the anchor at index 250 and 기간일수 = 120, 시작 = 131 and
                                    // the slice holds bars 131 to 250, ending on 기준일.
                                    int 시작 = 앵커 + 1 - 기간일수;
                                    if (시작 < 0) 시작 = 0;
                                    슬라이스 = sdl.GetRange(시작, 앵커 + 1 - 시작);
                                    // The last element is replaced with a CloneBong copy, so the
                                    // slice's final bar is a separate object from the one in
                                    // serverDayList.
                                    슬라이스[슬라이스.Count - 1] = 슬라이스[슬라이스.Count - 1].CloneBong();
                                }
                            }
                        }
                        if (슬라이스 == null || 슬라이스.Count == 0) continue;
                        if (Is거래정지평봉(슬라이스)) continue; // 거래정지 평봉 더미 — 가짜 패턴 라벨 방지

                        var cs = ToCandleData(슬라이스);
                        if (PatternClassifier.NearResistanceScreen(cs, 120, 1.3m, true)) // 템플릿 근접 추출 조건
                        {
                            var jd = PatternClassifier.Classify(cs);
                            // Same main/reserve split rule as the toggle path.
                            if (특정일자신호라벨(jd.Label) && !jd.Demote)
                            {
                                메인ts.Add(new ViewItem(jm, jd, 기준일, 0, null, 정답지부합률(cs)));
                            }
                            else if (예비대상(jd))
                            {
                                var close = cs[cs.Count - 1].Close;
                                // 종가 대비 저항선 거리(%)
                                double 거리 = jd.Resistance > 0 ? (double)((close / jd.Resistance - 1m) * 100m) : 0;
                                예비ts.Add(new ViewItem(jm, jd, 기준일, 거리, jd.Demote ? 예비라벨(jd) : null, 정답지부합률(cs)));
                            }
                        }

                    }
                    예비ts.Sort((a, b) => b.거리.CompareTo(a.거리));

                    // The main count is taken before reserves are appended so the count label can
                    // show both.
                    int 메인수 = 메인ts.Count;
                    메인ts.AddRange(예비ts);
                    // OrderBy is stable, so within one rank the prior order, mains first then
                    // reserves by distance, is kept.
                    List<ViewItem> 적재 = 메인ts.OrderBy(f => 특정일자라벨순위(f.라벨)).ToList();

                    if (this.IsHandleCreated)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            List<ViewItem> 메인적재 = 적재;
                            List<ViewItem> 검수대기적재 = null;
                            // With the review gate on, signal-labelled items go to the review
                            // queue instead of the list.
                            if (검수게이트ON)
                            {
                                검수대기적재 = 적재.Where(v => 특정일자신호라벨(v.라벨)).ToList();
                                메인적재 = 적재.Where(v => !특정일자신호라벨(v.라벨)).ToList();
                            }
                            // Events are suppressed during the bulk add and one ResetBindings
                            // refreshes the view afterwards.
                            listViewTest.RaiseListChangedEvents = false;
                            listViewTest.Clear();
                            foreach (ViewItem vi in 메인적재) listViewTest.Add(vi);
                            listViewTest.RaiseListChangedEvents = true;
                            listViewTest.ResetBindings();
                            // Shows the counts from before the gate split.
                            lblCount_Test.Text = string.Format("{0:#,0}+{1:#,0}", 메인수, 예비ts.Count);
                            if (검수대기적재 != null) 검수큐등록_특정일자(회차번호, 기준일, 검수대기적재, 메인적재);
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
                    // Only the message is logged, not the stack trace.
                    MyLog.WriteNetLog("[특정일자추출] 예외: " + ex.Message);
                    try
                    {
                        // If the handle no longer exists, the flag is reset directly on the worker
                        // thread so later clicks are not blocked.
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
    }
}
