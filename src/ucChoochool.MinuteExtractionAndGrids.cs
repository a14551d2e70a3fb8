/*
 * Runs minute-bar extraction for this control and wires its grids to the chart. A toggle starts a
 * background pass over a snapshot of the stock dictionary. The pass filters by market cap, trading
 * value, the exclusion list, bar counts and a near-resistance screen, then classifies and labels
 * each stock. A completion step on the UI thread merges the results into the minute grid, rebuilds
 * the resistance map, speaks an alert, records history and writes a text file. A generation
 * counter shared by the toggle, the loop and the UI marshaler discards stale work. A timer can
 * re-trigger the toggle on an interval, and grid events select the focused stock and push its
 * chart line.
 */
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using static HEALER.GlobalCurrent;
using static HEALER.GlobalSetting;
using static HEALER.GlobalValue;

namespace HEALER
{
    public partial class ucChoochool : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Moves every item whose label contains "돌파유지" to the front of listView2. OrderBy is
        /// stable, so the relative order inside each group is kept.
        /// </summary>
        private void 예비돌파유지상단정렬()
        {
            // A list of zero or one item cannot change order.
            if (listView2.Count < 2) return;
            var ordered = listView2.OrderBy(v => (v.라벨 ?? "").Contains("돌파유지") ? 0 : 1).ToList();
            bool same = true;
            // Compares slot by slot by reference; if every slot holds the same object, nothing
            // moved and the rebuild is skipped.
            for (int i = 0; i < listView2.Count; i++) { if (!ReferenceEquals(listView2[i], ordered[i])) { same = false; break; } }
            if (same) return;
            // 키 변경 예약을 리셋으로 무효화 — 재정렬이 UI를 스스로 유발하는 강조 점멸 루프 차단
            listView2.RaiseListChangedEvents = false;
            // Clears and re-adds with change events off, then calls ResetBindings once in finally,
            // so bindings refresh even if re-adding throws.
            try { listView2.Clear(); foreach (var x in ordered) listView2.Add(x); }
            finally { listView2.RaiseListChangedEvents = true; listView2.ResetBindings(); }
        }

        /// <summary>
        /// Resets extraction state: spinIDX becomes read-only at -1, both round code sets are
        /// emptied, and every JM's 추출딕션 is cleared.
        /// </summary>
        private void 초기화()
        {

            spinIDX.Properties.ReadOnly = true;
            spinIDX.Value = -1;
            _roundMainCodes.Clear();
            _roundPreCodes.Clear();
            foreach (var item in jmDic.Values)
            {
                item.추출딕션.Clear();
            }
        }

        // ═════ 분봉 추출 ═════
        private void 분봉추출토글()
        {
            // Each call flips the running flag: true starts a new pass, false stops the current
            // one.
            시작Min = !시작Min;
            if (시작Min)
            {
                // Bumping the generation invalidates any earlier pass. The loop and the UI
                // callbacks both compare their gen to this value.
                int gen = System.Threading.Interlocked.Increment(ref _extractGenMin);
                string 회차번호 = 새회차번호();
                // Settings are copied into fields before the task starts, so the background loop
                // reads one fixed snapshot.
                bool 검수모드 = 검수게이트ON;
                _roundMinCodes.Clear();
                jmListMin = GlobalValue.jmDic.Values.ToList();
                // The spin value is in 억 (10^8). For example, 5000 becomes 500,000,000,000 and is
                // compared with jm.시가총액.
                시가총액제한억Min = (double)spinSichongLimit_Min.Value * 100000000;
                // The spin value is multiplied by 100. For example, 50 becomes 5000 and is
                // compared with jm.거래대금.
                거래대금제한Min = (double)spinGuraedaegumLimit_Min.Value * 100;
                시총이하모드Min = _시총이하_Min;
                표시셋Min = GlobalSetting.MinDispLabels; // 표시 체크한 라벨만 추출
                spinSichongLimit_Min.Enabled = false;
                spinGuraedaegumLimit_Min.Enabled = false;
                btnStart_Min.Text = "추출중..";

                // The scan runs off the UI thread. Only failures are handled here; normal
                // completion restores the controls through 분봉완료.
                Task.Run(new Action(() =>
                {
                    try
                    {
                        분봉추출_전체대상(gen, 회차번호, 검수모드);
                    }
                    catch (Exception ex)
                    {
                        try { MyLog.WriteNetLog("[분봉추출] 루프 예외 — 중단·상태복구: " + ex); } catch { }
                        // Restores the flag and the controls through the gen-checked marshaler, so
                        // a failing pass that has been superseded leaves a newer pass's UI alone.
                        ExtractUiInvokeMin(gen, new Action(() =>
                        {
                            시작Min = false;
                            spinSichongLimit_Min.Enabled = true;
                            spinGuraedaegumLimit_Min.Enabled = true;
                            btnStart_Min.Text = "추출";
                        }));
                    }
                }));
            }
            else
            {
                // Stopping bumps the generation. The loop breaks at its next check, and its queued
                // completion is skipped.
                System.Threading.Interlocked.Increment(ref _extractGenMin);
                spinSichongLimit_Min.Enabled = true;
                spinGuraedaegumLimit_Min.Enabled = true;
                btnStart_Min.Text = "추출";
            }
        }

        /// <summary>
        /// Collects two lists. plainAccum is later upserted into the minute grid, and pendAccum
        /// holds items waiting for review. Both go to 분봉완료 in that parameter order.
        /// </summary>
        private void 분봉추출_전체대상(int gen, string 회차번호, bool 검수모드)
        {
            var plainAccum = new List<ViewItem>();
            var pendAccum = new List<ViewItem>();
            var 전체_Min = jmListMin;
            int total = 전체_Min.Count;

            for (int j = 0; j < total; j++)
            {
                // Checked once per stock. After a stop or a newer start, the loop exits and its
                // completion callback is dropped by the gen check.
                if (!시작Min || gen != System.Threading.Volatile.Read(ref _extractGenMin)) break;
                JM jm = 전체_Min[j];
                // In 시총이하 mode only caps at or below the limit pass; otherwise only caps at or
                // above it pass.
                if (시총이하모드Min ? jm.시가총액 > 시가총액제한억Min : jm.시가총액 < 시가총액제한억Min) continue;
                if (jm.거래대금 < 거래대금제한Min) continue;

                bool exclude;
                // The exclusion list is shared, so it is read under its lock. An entry excludes
                // the stock through the whole of its 제한날짜 day.
                lock (_추출제외락)
                {
                    var f = 추출제외리스트.Find(x => x.종목코드 == jm.종목코드);
                    exclude = (f != null) && (DateTime.Now.Date <= f.제한날짜.Date);
                }
                if (exclude) continue;

                var allBars = jm.Get분봉Snapshot(true);
                if (allBars.Count == 0) continue;
                // Stocks with fewer than 분봉최소봉수 bars are skipped.
                if (allBars.Count < 분봉최소봉수) continue;

                // Only the last 분봉기간봉수 bars are converted and used below.
                var allCandles = ToCandleDataMin(allBars, 분봉기간봉수);

                // 오늘 분봉이 2개 이상인 종목만 추출 대상
                int todayMinBars = 0;
                DateTime today = DateTime.Today;
                // Walks back from the last candle while the date is today. For example, three
                // trailing bars from today with the fourth from yesterday gives 3.
                for (int i = allCandles.Count - 1; i >= 0 && allCandles[i].Date.Date == today; i--) todayMinBars++;
                if (todayMinBars <= 1) continue;

                // A cheap pre-screen, so that Classify only runs on candidates.
                if (!PatternClassifier.NearResistanceScreen(allCandles, 120, 분봉MinRally, true)) continue;

                JudgeResult minJudge = PatternClassifier.Classify(allCandles);
                string label = 분봉라벨(minJudge, allCandles, 표시셋Min);
                if (label == null) continue;
                // Percent distance of the last close from resistance. Close 10,200 against
                // resistance 10,000 gives +2.0; with no resistance it is 0.
                double dist = (minJudge != null && minJudge.Resistance > 0)
                    ? (double)((allCandles[allCandles.Count - 1].Close / minJudge.Resistance - 1m) * 100m)
                    : 0;

                // 부합은 일봉 코퍼스 비교 — 분봉을 넣으면 같은 날 봉이 하나로 접혀 ≈0이 되므로 일봉으로 계산
                var 일봉 = 일봉슬라이스(jm, false);
                // Without a daily slice, 부합 is 0.
                double 부합 = 일봉 != null ? 정답지부합률(ToCandleData(일봉)) : 0;

                // Outside review mode, every labeled stock goes straight into the grid list.
                if (!검수모드)
                {
                    plainAccum.Add(new ViewItem(jm, minJudge, DateTime.Now, dist, label, 부합));
                    continue;
                }

                var 뷰 = new ViewItem(jm, minJudge, DateTime.Now, dist, label, 부합);
                // The review cache is shared with other threads, so the lookup takes its lock.
                검수기록 기록; lock (_검수락) _검수캐시MIN.TryGetValue(뷰.종목코드, out 기록);
                // A stock that already passed review goes to the grid with its verdict text.
                if (기록 != null && 기록.통과)
                {
                    뷰.검수 = 검수표시문구(기록.판정);
                    plainAccum.Add(뷰);
                    continue;
                }
                // A reviewed, unpassed stock is dropped while its label is unchanged; a new label
                // queues it for review again.
                if (기록 != null && 기록.라벨 == 뷰.라벨) continue;
                pendAccum.Add(뷰);
            }

            분봉완료(gen, 회차번호, 검수모드, pendAccum, plainAccum);
        }

        // 마지막 ≤cap개 MinBar → CandleData 변환
        private static List<CandleData> ToCandleDataMin(List<JM.MinBar> bars, int cap)
        {
            // Start index for the last cap bars. For example, 500 bars with cap 300 gives start
            // 200; with 300 or more as cap, every bar is kept.
            int start = bars.Count > cap ? bars.Count - cap : 0;
            var result = new List<CandleData>(bars.Count - start);
            for (int i = start; i < bars.Count; i++)
            {
                var b = bars[i];
                result.Add(new CandleData
                {
                    Date   = b.시각,
                    Open   = (decimal)b.시가,
                    High   = (decimal)b.고가,
                    Low    = (decimal)b.저가,
                    Close  = (decimal)b.종가,
                    Volume = (long)b.거래량
                });
            }
            return result;
        }

        // 분봉 라벨링 — 체크된 항목만(표시 필터)
        private static string 분봉라벨(JudgeResult j, List<CandleData> candles, HashSet<string> 표시셋Run)
        {
            // A null judgment yields no label, and neither does any judgment label not mapped
            // below.
            if (j == null) return null;
            string result = null;
            // 이중돌파 is reported as 수평돌파, and 돌파유지 is reported as 수평유지.
            if (j.Label == "수평돌파" || j.Label == "이중돌파") result = "수평돌파";
            else if (j.Label == "수평걸침" || j.Label == "사선돌파" || j.Label == "사선걸침" || j.Label == "지지걸침") result = j.Label;
            else if (j.Label == "돌파유지") result = "수평유지";
            else if (j.Family == PatternFamily.수평 && j.Label == "수평" && j.Resistance > 0)
            {
                // A fractional distance: close 9,850 against resistance 10,000 gives -0.015, which
                // is inside the band when 분봉근접밴드 is at least 0.015.
                decimal d = candles[candles.Count - 1].Close / j.Resistance - 1m;
                if (d >= -분봉근접밴드 && d <= 분봉근접밴드) result = "수평근접"; // 저항선 ±2% 관측만
            }
            if (result == null) return null;
            // Falls back to the global display set. The label survives only if that set exists and
            // contains it.
            HashSet<string> set = 표시셋Run ?? GlobalSetting.MinDispLabels;
            return (set != null && set.Contains(result)) ? result : null;
        }

        private void ExtractUiInvokeMin(int gen, Action act)
        {
            try
            {
                // Dispose 직후 BeginInvoke는 ObjectDisposedException — 추출 스레드 백그라운드 완료 경합 방어(2026-06-02)
                if (!IsHandleCreated || IsDisposed) return;
                // gen is checked again when the action actually runs on the UI thread, so a stop
                // issued after queuing still cancels it. Failures of BeginInvoke itself are
                // swallowed.
                BeginInvoke(new MethodInvoker(() => { if (gen != _extractGenMin) return; act(); }));
            }
            catch { }
        }

        private void 분봉완료(int gen, string 회차번호, bool 검수모드,
            List<ViewItem> 검수대기, List<ViewItem> pend)
        {
            ExtractUiInvokeMin(gen, new Action(() =>
            {
                // While set, 분봉행선택, 추출라인적용 and 종목연동코드 ignore focus changes caused by rows being
                // upserted or removed.
                _gridApplying = true;
                try
                {
                    if (pend != null) foreach (var v in pend) 그리드업서트(listViewMin, v, _roundMinCodes);
                    // The round code set, cleared when the pass began, is handed to both the
                    // upsert and this removal.
                    회차미출현제거(listViewMin, _roundMinCodes);
                }
                finally { _gridApplying = false; }

                lblCount_MIn.Text = listViewMin.Count.ToString("#,0");
                시작Min = false;
                분봉저항선맵재구축();
                spinSichongLimit_Min.Enabled = true;
                spinGuraedaegumLimit_Min.Enabled = true;
                btnStart_Min.Text = "추출";

                // The alert and the highlight read 분봉최근이력없는신규 before 분봉이력기록 restamps history.
                // Swapping the order would make every row look recent and silence both.
                분봉완료음성알림();
                신규강조등록(_신규강조Min, 분봉최근이력없는신규(), listViewMin, gridControlRadarMin);
                분봉이력기록();
                // The file lists the grid rows followed by the items waiting for review.
                분봉추출결과파일저장(검수대기);
                if (검수모드) 검수큐등록_분봉(회차번호, 검수대기);
            }));
        }

        private void 분봉추출결과파일저장(List<ViewItem> 검수대기)
        {
            try
            {
                DateTime now = DateTime.Now;
                string folderName = now.ToString("yyMMdd");
                // Writes to a folder named by the day under a fixed root, creating it when
                // missing. Any I/O error is swallowed.
                string folderPath = Path.Combine(@"C:\Healer-라이브추출", folderName);
                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
                var sb = new StringBuilder();
                Action<ViewItem> 줄 = v =>
                {
                    string res = v.저항선 > 0 ? v.저항선.ToString("#,0") : "-";
                    sb.Append(v.종목명).Append(" · ").Append(v.라벨).Append(" · ").Append(res).Append(" · ")
                      .AppendLine(v.거리.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture));
                };
                foreach (var v in listViewMin) 줄(v);
                if (검수대기 != null) foreach (var v in 검수대기) 줄(v);
                // One file per completion, named by timestamp down to the second.
                string path = Path.Combine(folderPath, string.Format("분봉_오늘_{0:yyMMddHHmmss}.txt", now));
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        private void MinAutoExtractTimer_Tick(object sender, EventArgs e)
        {
            bool on = GlobalSetting.MinExtractAuto;
            // On an off-to-on switch, clears history and the last run time, so the first pass is
            // not delayed and every row counts as new.
            if (on && !_prevMinAutoOn) { _extractHistoryMin.Clear(); _lastAutoExtractMin = DateTime.MinValue; }
            _prevMinAutoOn = on;
            if (!on) return;
            if (추출차단중) return;
            if (시작Min) return;   // 수동추출의 Task.Run 중에는 자동추출 패스 중단 — 이중 실행 방지(2026-06-02)
            // A true result skips this tick.
            if (첫체결날경계리셋()) return;
            long ticksCopy = System.Threading.Interlocked.Read(ref _firstTickTicks);
            // Zero means no first tick time is recorded yet.
            if (ticksCopy == 0) return;

            DateTime now = DateTime.Now;
            // Waits at least one minute past the recorded first tick.
            if (now < new DateTime(ticksCopy).AddMinutes(1)) return;
            int interval = Math.Max(1, GlobalSetting.MinExtractAutoMinutes);
            // The interval is at least 1 minute. For example, last run 09:10 with interval 5 means
            // no run before 09:15.
            if (_lastAutoExtractMin != DateTime.MinValue && now < _lastAutoExtractMin.AddMinutes(interval)) return;
            // Reading Handle creates it, so ExtractUiInvokeMin's IsHandleCreated check passes when
            // the pass completes.
            if (!IsHandleCreated) { var h = Handle; }
            _lastAutoExtractMin = now;
            // 시작Min is false here, so the toggle starts a pass.
            분봉추출토글();
        }

        private void BtnMinAutoExtract_Min_Click(object sender, EventArgs e)
        {
            string raw = (txtMinAutoExtract_Min.Text ?? "").Trim();
            // Accepts whole minutes from 1 to 1440, which is one day.
            if (!int.TryParse(raw, out int v) || v < 1 || v > 1440)
            {
                XtraMessageBox.Show("자동추출 간격은 1~1440 사이의 분(정수)으로 입력하세요.", "분봉 자동추출 간격",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            GlobalSetting.SaveMinExtractAutoMinutes(v);
            lblMinAutoExtract_Min.Text = v.ToString() + " 분 마다";
        }

        /// <summary>
        /// A row counts as new unless it was stamped today within the last hour. For example,
        /// stamped at 10:20: at 11:05 it is skipped, and at 11:30 it is included.
        /// </summary>
        private List<ViewItem> 분봉최근이력없는신규()
        {
            var list = new List<ViewItem>();
            DateTime now = DateTime.Now;
            foreach (ViewItem v in listViewMin)
            {
                if (string.IsNullOrEmpty(v.종목코드)) continue;
                DateTime last;
                if (_extractHistoryMin.TryGetValue(v.종목코드, out last))
                {
                    if (last.Date == now.Date && (now - last) < TimeSpan.FromHours(1)) continue;
                }
                list.Add(v);
            }
            return list;
        }

        private void 분봉완료음성알림()
        {
            if (!chkSound_Min.Checked) return;
            var list = 분봉최근이력없는신규();
            // Drops 수평유지 rows before speaking.
            list.RemoveAll(v => v.라벨 == "수평유지"); // 수평유지는 알림 제외
            if (list.Count == 0) return;
            var sb = new StringBuilder("분봉, ");
            // Speaks at most 10 entries. With 13, the first 10 are followed by " 외 3종목".
            for (int i = 0; i < list.Count && i < 10; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(list[i].종목명).Append(' ').Append(list[i].라벨);
            }
            if (list.Count > 10) sb.Append(" 외 ").Append(list.Count - 10).Append("종목");
            MyTts.Speak(sb.ToString());
        }

        private void 분봉이력기록()
        {
            DateTime now = DateTime.Now;
            foreach (ViewItem v in listViewMin)
            {
                // Restamps every current row. A stock that keeps reappearing within the hour
                // therefore stays out of alerts.
                if (!string.IsNullOrEmpty(v.종목코드)) _extractHistoryMin[v.종목코드] = now;
            }
        }

        private void dgvRadarMin_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            // Negative handles are not data rows.
            if (e.FocusedRowHandle <= -1) return;
            분봉행선택(dgvRadarMin.GetFocusedRow() as ViewItem);
        }

        private void dgvRadarMin_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle <= -1) return;
            분봉행선택(dgvRadarMin.GetFocusedRow() as ViewItem);
        }

        private void dgvRadarMin_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0) return;
            var v = dgvRadarMin.GetRow(e.RowHandle) as ViewItem;
            if (v == null || string.IsNullOrEmpty(v.종목코드)) return;
            // Rows whose code is in GetBookmarkShcodes() are drawn in gold.
            if (GetBookmarkShcodes().Contains(v.종목코드)) e.Appearance.ForeColor = Color.Gold;
        }

        private void 분봉행선택(ViewItem vii)
        {
            if (vii == null) return;
            // The minute grid only switches the stock; it does not touch the chart line.
            if (_gridApplying) return;           // 새로고침 면에서는 종목연동으로 차트가 바뀌지 않음
            if (string.IsNullOrEmpty(vii.종목코드)) return;
            GlobalCurrent.종목선정(vii.종목코드);
        }

        /// <summary>
        /// Maps code to resistance for rows with a positive resistance; a repeated code keeps its
        /// last value.
        /// </summary>
        private void 분봉저항선맵재구축()
        {
            var m = new Dictionary<string, double>(listViewMin.Count);
            foreach (ViewItem v in listViewMin)
            {
                if (!string.IsNullOrEmpty(v.종목코드) && v.저항선 > 0) m[v.종목코드] = (double)v.저항선;
            }
            GlobalCurrent.분봉추출저항선맵설정(m);
        }

        /// <summary>
        /// Selects the whole text on click so typing replaces it.
        /// </summary>
        private void spinIDX_Click(object sender, EventArgs e)
        {
            (sender as SpinEdit)?.SelectAll();
        }

        /// <summary>
        /// Focus applies the chart line, switches the stock, then calls ShowMyungbun; a click on
        /// dgvRadar skips ShowMyungbun.
        /// </summary>
        private void dgvRadar_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            if (e.FocusedRowHandle <= -1) return;
            var vii = dgvRadar.GetFocusedRow() as ViewItem;
            if (vii == null) return;

            추출라인적용(vii);

            종목연동(vii);

            ShowMyungbun(vii);
        }

        private void dgvRadar_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle <= -1) return;

            var vii = dgvRadar.GetFocusedRow() as ViewItem;
            if (vii == null) return;

            추출라인적용(vii);

            종목연동(vii);
        }


        private void dgvRadar2_FocusedRowObjectChanged(object sender, FocusedRowObjectChangedEventArgs e)
        {
            if (e.FocusedRowHandle <= -1) return;

            // A row that is not a ViewItem gives null. With line mode on, that clears the chart
            // line, and the stock switch ignores it.
            var vii = dgvRadar2.GetFocusedRow() as ViewItem;

            추출라인적용(vii);

            종목연동(vii);
        }

        private void dgvRadar2_RowCellClick(object sender, RowCellClickEventArgs e)
        {
            if (e.RowHandle <= -1) return;

            var vii = dgvRadar2.GetFocusedRow() as ViewItem;

            추출라인적용(vii);

            종목연동(vii);
        }


        private void dgvRadar2_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            if (e.RowHandle < 0) return;

            var v = dgvRadar2.GetRow(e.RowHandle) as ViewItem;
            if (v == null || string.IsNullOrEmpty(v.종목코드)) return;

            if (GetBookmarkShcodes().Contains(v.종목코드))
            {
                e.Appearance.ForeColor = Color.Gold;
            }
        }
        private void 종목연동(ViewItem _viewItem)
        {
            종목연동코드(_viewItem?.종목코드);
        }
        // ==================================================
        // 추출리스트 ↔ 차트 라인 연동
        private void ChkChooChoolLine_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking clears the chart line; checking applies it for the focused row of the
            // visible tab.
            if (chkChooChoolLine.Checked)
                추출라인적용(추출라인포커스행());
            else
                GlobalCurrent.추출차트라인설정(null);
        }

        // 현재 보이는 탭의 포커스 행(라인 전용 체크 토글 시 종목 연동 없이 현재 행으로 라인 적용)
        private ViewItem 추출라인포커스행()
        {
            // tabNavigationPage3 shows dgvRadar2; any other page uses dgvRadar.
            return tabPane1.SelectedPage == tabNavigationPage3
                ? dgvRadar2.GetFocusedRow() as ViewItem
                : dgvRadar.GetFocusedRow() as ViewItem;
        }

        private void 추출라인적용(ViewItem vii)
        {
            if (_gridApplying) return; // 새로고침으로 인한 그리드 재배치 면에서는 차트 라인 안 건드림
            if (!chkChooChoolLine.Checked) return;
            GlobalCurrent.추출차트라인설정(추출라인만들기(vii));
        }
        
        // 행(ViewItem) → 차트 라인 변환: 사선 우선(두 날자·가격 모두 있을 때), 없으면 저항선 수평선.
        private static GlobalCurrent.ChoochoolChartLine 추출라인만들기(ViewItem vii)
        {
            JudgeResult j = vii?.Judge;
            if (j == null) return null;

            // The diagonal branch needs only DiagDate1 to be set and DiagPrice2 to be positive;
            // the other two values are taken as they are.
            if (j.Family == PatternFamily.사선 && j.DiagDate1 != default(DateTime) && j.DiagPrice2 > 0)
                return new GlobalCurrent.ChoochoolChartLine
                {
                    종목코드 = vii.종목코드, 사선 = true,
                    날자1 = j.DiagDate1, 가격1 = (double)j.DiagPrice1,
                    날자2 = j.DiagDate2, 가격2 = (double)j.DiagPrice2
                };
            // Otherwise draws a horizontal line at a positive resistance; null clears the line.
            if (j.Resistance > 0)
                return new GlobalCurrent.ChoochoolChartLine { 종목코드 = vii.종목코드, 사선 = false, 저항선 = (double)j.Resistance };
            return null;
        }
        // ==================================================
        private void 종목연동코드(string jmCode)
        {
            if (_gridApplying) return; // 새로고침으로 인한 그리드 재배치 면에서는 차트 전환 안 시킴
            if (string.IsNullOrEmpty(jmCode)) return;
            GlobalCurrent.종목선정(jmCode);
        }

        // 특정일자 신호 라벨 여부
        private static bool 특정일자신호라벨(string label)
        {
            // True only for these six exact labels.
            return label == "수평걸침" || label == "수평돌파" || label == "이중돌파"
                || label == "사선걸침" || label == "사선돌파" || label == "지지걸침";
        }

        // 예비 목록 대상 — 형태강등, 수평 대기, 사선 아래, 돌파유지, 신고가랠리, 제외 중 보류
        private static bool 예비대상(JudgeResult jd)
        {
            return jd.Demote
                || (jd.Family == PatternFamily.수평 && jd.Label == "수평")
                || jd.Label == "사선선아래"
                || jd.Label == "돌파유지"
                || jd.Label == "신고가랠리"
                || (jd.Family == PatternFamily.제외 && jd.Note != null && jd.Note.Contains("보류"));
        }

        // 특정일자 라벨 정렬 순위(작을수록 앞)
        private static int 특정일자라벨순위(string label)
        {
            // Unlisted labels fall through to substring checks. For example, "이중돌파" ranks 5,
            // "사선선아래" ranks 6, and null ranks 7.
            switch (label)
            {
                case "수평돌파": return 0;
                case "사선돌파": return 1;
                case "수평걸침": return 2;
                case "사선걸침": return 3;
                case "지지걸침": return 4;
            }
            if (label != null && label.Contains("돌파")) return 5;
            if (label != null && label.Contains("사선")) return 6;
            return 7;
        }

        // "yyMMdd" 또는 "yyyyMMdd" 입력을 DateTime로 파싱, 실패 시 null
        private static DateTime? 특정일자파싱(string raw)
        {
            string s = (raw ?? "").Trim();
            // A six-digit input gets the prefix "20". Any other length than 6 or 8 after trimming,
            // or an invalid calendar day, gives null.
            if (s.Length == 6) s = "20" + s;                       // 6자리면 20yy 보정
            if (s.Length != 8) return null;
            DateTime dt;
            if (!DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out dt)) return null;
            return dt.Date;
        }
    }
}
