/*
 * Loads stock chart bars into the chartDt table, copies them into parallel Full arrays sized ahead
 * of time, and runs the chart control's scrolling, period switching and toolbar actions.
 * RequestChart sends a request, and the 8410/8412 receive handlers move to the UI thread and drop
 * replies whose code or period no longer matches. Matching replies go to ApplyChartItems, which
 * replaces or prepends chartDt and then calls SoojungApply. SoojungApply fills the sj price
 * columns, allocates the Full arrays, runs 최대최소구하기, loads diagonals in the background and then
 * calls InitializeControls, which sets up the scroll bar and draws. SliceViewArrays copies the
 * visible window out of the Full arrays and caches it by start, length and _dataVersion.
 */
using DevExpress.XtraEditors;
using System;
using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HEALER
{
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {
        #region [ === 선언부 === ]
        /// <summary>
        /// Row count of chartDt, set in ApplyChartItems. It bounds every loop over chartDt and the
        /// Full arrays and sets the scroll bar maximum.
        /// </summary>
        int totalCnt { get; set; }
        #endregion [ === 선언부 === ]

        #region [ === 최초 실행 === ]
        /// <summary>
        /// The order of steps matters here. The sj columns are filled first because 최대최소구하기 reads
        /// them, and the Full arrays are allocated before that call because it writes into them by
        /// row index.
        /// </summary>
        void SoojungApply()
        {
            _swChart.Restart();
            for (int i = 0; i < totalCnt; i++)
            {
                DataRow dr = chartDt.Rows[i];

                // sjopen(조정가격) 컬럼 존재 여부 + 유효 실수값 여부 구분
                bool hasValidSoojung = false;
                // The pattern only matches a boxed double. A DBNull, a zero, or a value of another
                // numeric type counts as missing, and that row gets all four sj columns
                // overwritten with the raw open/high/low/close.
                if (dr["sjopen"] is double v && v != 0)
                    hasValidSoojung = true;

                if (hasValidSoojung) continue; // 이미 정상 조정값 있음

                // 원본 값 복사
                dr["sjopen"] = Convert.ToDouble(dr["open"]);
                dr["sjhigh"] = Convert.ToDouble(dr["high"]);
                dr["sjlow"] = Convert.ToDouble(dr["low"]);
                dr["sjclose"] = Convert.ToDouble(dr["close"]);
            }
            // FullArray 사전할당
            int allocCount = Math.Max(totalCnt, 256);
            // At least 256 slots are allocated so later growth through EnsureFullCapacity starts
            // from a usable size. For example, 100 rows get 256 slots, while 900 rows get exactly
            // 900.
            FullTime = new DateTime[allocCount];
            FullOpen = new double[allocCount];
            FullHigh = new double[allocCount];
            FullLow = new double[allocCount];
            FullClose = new double[allocCount];
            FullVol = new double[allocCount];
            FullValue = new double[allocCount];
            _fullCapacity = allocCount;
            // Setting the last-slice keys to -1 makes the next SliceViewArrays call recopy,
            // because the arrays now hold new data.
            _lastSliceStart = -1;
            _lastSliceDataVersion = -1;

            최대최소구하기();

            // 대각선 비동기 로드 (UI 블로킹 방지)
            int _snapGroupid = MySocket.GetUserGroupid();
            // Group id, code and period are captured before the background call so the
            // continuation can compare them with the current values. If the user switched stock or
            // period meanwhile, the late diagonal list is discarded.
            string _snapCode = this.currentJmCode;
            string _snapJoogi = joogiStr;
            Task.Run(() => MySocket.GetDiagonals(_snapGroupid, _snapCode, _snapJoogi))
                .ContinueWith(t => {
                    // This continuation runs on the UI context. InitializeControls is called even
                    // when the task faulted or the result was stale, so the chart still draws
                    // using whatever diagonalList already holds.
                    if (!t.IsFaulted && this.currentJmCode == _snapCode && joogiStr == _snapJoogi)
                    {
                        diagonalList = t.Result;
                    }
                    InitializeControls();  // 결과 오면 최초 DrawChart 실행
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Makes one pass over the rows, copying each into the Full arrays at the same index. Along
        /// the way it tracks the lowest sjlow, highest sjhigh and largest jdiff_vol, starting from
        /// row 0. It needs Full arrays at least totalCnt long.
        /// </summary>
        void 최대최소구하기()
        {
            // With no rows it returns before touching chart_Min, chart_Max or chart_MaxJdVol, so
            // they keep their previous values.
            if (chartDt == null || chartDt.Rows.Count == 0) return;

            DataRow dr = chartDt.Rows[0];
            chart_Min = Convert.ToDouble(dr["sjlow"]);  // 최소값
            chart_Max = Convert.ToDouble(dr["sjhigh"]);  // 최대값
            chart_MaxJdVol = Convert.ToDouble(dr["jdiff_vol"]);  // 최대 거래량

            for (int i = 0; i < totalCnt; i++)
            {
                dr = chartDt.Rows[i];
                FullTime[i] = Convert.ToDateTime(dr["date"]);
                FullOpen[i] = Convert.ToDouble(dr["sjopen"]);
                FullHigh[i] = Convert.ToDouble(dr["sjhigh"]);
                FullLow[i] = Convert.ToDouble(dr["sjlow"]);
                FullClose[i] = Convert.ToDouble(dr["sjclose"]);
                FullVol[i] = Convert.ToDouble(dr["jdiff_vol"]);
                FullValue[i] = Convert.ToDouble(dr["value"]);

                if (Convert.ToDouble(dr["sjlow"]) < chart_Min)
                {
                    chart_Min = Convert.ToDouble(dr["sjlow"]);
                }
                if (Convert.ToDouble(dr["sjhigh"]) > chart_Max)
                {
                    chart_Max = Convert.ToDouble(dr["sjhigh"]);
                }
                if (Convert.ToDouble(dr["jdiff_vol"]) > chart_MaxJdVol)
                {
                    chart_MaxJdVol = Convert.ToDouble(dr["jdiff_vol"]);
                }
            }

            // Wegde 세모 차트때문에 고저차이가 작으면 늘려준다
            var gapRatio = chart_Max / chart_Min;
            // Forces chart_Max up to at least 1.5 × chart_Min for joogiInt ≤ 1, or 5 × chart_Min
            // for other periods. For example, a daily range of 1000–1200 has ratio 1.2, so
            // chart_Max becomes 5000; as minute data it would become 1500. When chart_Min is 0 and
            // max is positive, the ratio is infinity and nothing changes.
            if (joogiInt <= 1)
            {
                if (gapRatio < 1.5) chart_Max = chart_Min * 1.5;
            }
            else   // 일,주,월
            {
                if (gapRatio < 5) chart_Max = chart_Min * 5;
            }
        }

        /// <summary>
        /// Walks sj64 in array order. Each entry not larger than the remaining value is subtracted,
        /// and its sjReasonDic text is appended only if it is also in fineList. For example, with
        /// entries 8,4,2,1 and a value of 10, entries 8 and 2 are taken. The text is returned only
        /// when exactly one listed entry matched; zero or several matches give "변동".
        /// </summary>
        string SjString(Int64 _value)
        {
            string _reasonAll = "";
            int _findCnt = 0;

            Int64 _valueNow = _value;

            for (Int64 i = 0; i < sj64.Length; i++)
            {
                if (_valueNow >= sj64[i])
                {
                    if (fineList.Contains(sj64[i]) && sjReasonDic.ContainsKey(sj64[i]))
                    {
                        _reasonAll += sjReasonDic[sj64[i]];
                        _findCnt++;
                    }
                    _valueNow -= sj64[i];
                }
            }

            if (_findCnt == 1) return _reasonAll;

            // 용도: 여러 사건이 합친 것 또는 정속 주가 구간에서 보유기간이 식별이 안되면
            return "변동";
        }

        public bool IsJisuChartMode => _jisuChartMode;

        // FullArray 용량 확보 (부족하면 2배 확장)
        private void EnsureFullCapacity(int requiredCount)
        {
            // All seven Full arrays are resized together so indexes stay aligned, and Array.Resize
            // keeps the existing elements. For example, at capacity 256 a request for 300 grows to
            // 512, and a request for 1200 grows straight to 1200.
            if (requiredCount <= _fullCapacity) return;

            int newCapacity = Math.Max(requiredCount, _fullCapacity * 2);
            // This floor only applies when both the required count and twice the old capacity are
            // under 256, for example starting from capacity 0.
            if (newCapacity < 256) newCapacity = 256;

            Array.Resize(ref FullTime, newCapacity);
            Array.Resize(ref FullOpen, newCapacity);
            Array.Resize(ref FullHigh, newCapacity);
            Array.Resize(ref FullLow, newCapacity);
            Array.Resize(ref FullClose, newCapacity);
            Array.Resize(ref FullVol, newCapacity);
            Array.Resize(ref FullValue, newCapacity);
            _fullCapacity = newCapacity;
        }

        /// <summary>
        /// Overlay selection taken from cBoxJisu's index. It is clamped to 0 because SelectedIndex
        /// is -1 when nothing is selected.
        /// </summary>
        int jisuOverlayMode { get; set; } = 0;

        // 주기별 Y축 축소 비율
        private double CurYScaleDown
        {
            // Each period keeps its own factor, indexed by joogiInt. Any out-of-range joogiInt,
            // such as a negative value, shares slot 2.
            get { return yScaleDownFactors[joogiInt >= 0 && joogiInt < yScaleDownFactors.Length ? joogiInt : 2]; }
            set { yScaleDownFactors[joogiInt >= 0 && joogiInt < yScaleDownFactors.Length ? joogiInt : 2] = value; }
        }
        /// <summary>
        /// Sets every period's factor back to 1.0.
        /// </summary>
        private void ResetYScaleDownAll()
        {
            for (int i = 0; i < yScaleDownFactors.Length; i++)
                yScaleDownFactors[i] = 1.0;
        }
        #endregion

        #region [ === 메인화면 처음 켜질때 실행됨 === ]

        /// <summary>
        /// Needs FullTime loaded. It sets the count inputs and the scroll range and position with
        /// ValueChanged unhooked so those assignments don't trigger draws. It then reattaches the
        /// handler, marks initialization finished and draws once.
        /// </summary>
        public void InitializeControls()
        {
            //구상
            //1. 전체건수 - totalCnt
            //2. 화면 표시 건수 - intCountView
            //3. 슬라이딩 스크롤바의 Max - totalCnt, Min는 0(고정), LargeChange = 화면표시건수
            //4. 슬라이딩 스크롤바를 그림 최초 그리기 : 전체건수(totalCnt) - 화면표시건수(intCountView)

            if (FullTime == null) return;

            // 리스트형이 켜져있으면 꺼준다
            if (lbxJm.Visible)
            {
                lbxJm.Visible = false;
            }
            // Marks the cached line-area width stale. This file resets it to -1 wherever the
            // layout or line display changes.
            _cachedLineAreaPx = -1;

            // 전체&스크롤바 정보
            intInputCnt.Value = totalCnt;
            int intCountView = 표시개수측정();
            _maxVisibleCount = intCountView;
            intInputCntView.Value = intCountView;

            // 처음에만 큰 데이터 그림을 그려준 후에 스크롤바 정보를 넣는다. (차트가 그려주고 스크롤이 그려지는 것이기에 순서가 이게 맞음)
            hScrollBar1.ValueChanged -= hScrollBar1_ValueChanged;  // 스크롤 이벤트 잠시 끔(주석처리하면 지연이 발생하게됨) 
            // With Maximum at totalCnt-1 and LargeChange set to the visible count, the highest
            // value the user can scroll to is totalCnt - intCountView. For example, 500 bars with
            // 100 visible allow values up to 400, which shows bars 400–499.
            hScrollBar1.Maximum = totalCnt - 1;
            hScrollBar1.Minimum = 0;
            hScrollBar1.LargeChange = intCountView;
            hScrollBar1.SmallChange = 1;

            // 증분 업데이트: 신규 데이터 추가 후 스크롤 보정
            if (_isAppendingData)
            {
                // Older bars were placed in front of the existing ones, so the previous view
                // shifts right by the number added. For example, 500 bars growing to 1000 with
                // scroll 400 becomes 900, clamped to 1000-100=900. The append flag is cleared here
                // after being used.
                int _addedCount = totalCnt - _prevTotalCnt;
                int _newScroll = _prevScrollVal + _addedCount;
                if (_newScroll > totalCnt - intCountView) _newScroll = totalCnt - intCountView;
                if (_newScroll < 0) _newScroll = 0;
                hScrollBar1.Value = _newScroll;
                _isAppendingData = false;
            }
            else
            {
                // A fresh load puts the newest bar at the right edge. If there are fewer bars than
                // fit on screen, it starts at 0.
                int _newScroll = totalCnt - intCountView;
                if (_newScroll < 0) _newScroll = 0;
                hScrollBar1.Value = _newScroll;
            }

            // 일자+종목 선택에서 넘어온 경우 해당 날짜로 스크롤 이동
            if (_pendingFmDate.HasValue)
            {
                // The pending date is honored only on the daily period for the same code. It is
                // cleared in every case so it applies at most once.
                if (joogiInt == 2 &&
                    _pendingFmCode == currentJmCode &&
                    totalCnt > 0)
                {
                    int _fmIdx = FindNearestDayIndex(_pendingFmDate.Value);
                    if (_fmIdx >= 0)
                        hScrollBar1.Value = ComputeRightAlignedScroll(_fmIdx, intCountView);
                }
                _pendingFmDate = null;
                _pendingFmCode = null;
            }

            hScrollBar1.ValueChanged += hScrollBar1_ValueChanged;  // 스크롤 이벤트 다시 연결

            // The scroll handler ignores changes until this flag is set.
            hasFinishedInitial = true;

            // 스크롤바 활성화
            hScrollBar1.Enabled = true;

            DrawChart();
        }

        /// <summary>
        /// In jisu mode this redraws the whole jisu chart; otherwise it draws only after
        /// InitializeControls has run.
        /// </summary>
        private void hScrollBar1_ValueChanged(object sender, EventArgs e)
        {
            if (_jisuChartMode) { DrawJisuFullChart(); return; }
            if (hasFinishedInitial == true) DrawChart();
        }

        /// <summary>라인그룹 변경 알림 핸들러</summary>
        private void OnLineNotifyReceived(int notiGroupid, string notiShcode)
        {
            // Calls from other threads are re-posted to the UI thread. A BeginInvoke failure, such
            // as a handle destroyed between the check and the call, is ignored.
            if (!IsHandleCreated || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => OnLineNotifyReceived(notiGroupid, notiShcode))); }
                catch { }
                return;
            }
            // 메인 스레드 진입 → 이 탭이 표시 종목과 일치할 때만 컨텍스트 갱신
            if (currentJmCode == notiShcode)
            {
                // Refreshes the shared line table and then fetches diagonals, in that order, on a
                // background thread. The result is applied only if the control is alive and still
                // shows the same code and period.
                int _gid = MySocket.GetUserGroupid();
                string _code = notiShcode;
                string _joogi = joogiStr;
                Task.Run(() =>
                {
                    MySocket.GetLineGroupShcode(_gid, _code);
                    return MySocket.GetDiagonals(_gid, _code, _joogi);
                }).ContinueWith(t =>
                {
                    if (!t.IsFaulted && !IsDisposed && currentJmCode == _code && joogiStr == _joogi)
                    {
                        diagonalList = t.Result;
                        DrawChart();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
        #endregion

        #region [ === 배열 슬라이싱 (스크롤바 이용하기) === ]

        /// <summary>
        /// Copies the range [startIndex, startIndex+duration) from the Full arrays into newly
        /// allocated view arrays; FullValue is not copied. For example, with totalCnt 500, a start
        /// of 450 and duration 100 is cut to 50, and a start of 600 becomes one bar at 499.
        /// </summary>
        private void SliceViewArrays(int startIndex, int duration)
        {
            // 캐시: 동일한 범위/버전이면 재계산 생략
            if (startIndex == _lastSliceStart &&
                duration == _lastSliceDuration &&
                _dataVersion == _lastSliceDataVersion)
            { return; }

            if (startIndex < 0) startIndex = 0;
            if (duration <= 0) duration = 1;
            if (startIndex + duration > totalCnt)
            {
                duration = totalCnt - startIndex;
                if (duration <= 0)
                {
                    duration = 1;
                    startIndex = Math.Max(0, totalCnt - 1);
                }
            }
            // Second clamp, against the allocated size. If nothing fits, it returns without
            // changing the view arrays or the cache keys.
            if (startIndex + duration > _fullCapacity)
            {
                duration = _fullCapacity - startIndex;
                if (duration <= 0) return;
            }
            viewTime = new DateTime[duration];
            viewOp = new double[duration];
            viewHi = new double[duration];
            viewLo = new double[duration];
            viewCl = new double[duration];
            viewVo = new double[duration];

            // 정식 배열로 대체
            Array.Copy(FullTime, startIndex, viewTime, 0, duration);
            Array.Copy(FullOpen, startIndex, viewOp, 0, duration);
            Array.Copy(FullHigh, startIndex, viewHi, 0, duration);
            Array.Copy(FullLow, startIndex, viewLo, 0, duration);
            Array.Copy(FullClose, startIndex, viewCl, 0, duration);
            Array.Copy(FullVol, startIndex, viewVo, 0, duration);

            // 캐시 갱신
            _lastSliceStart = startIndex;
            _lastSliceDuration = duration;
            _lastSliceDataVersion = _dataVersion;
        }
        #endregion
            #region [ === 차트 조회 / 수신 === ]

        // 현재 종목·주기로 차트 요청 (일/주/월 = t8410, 분 = t8412). 연속조회면 cts 키를 넘긴다.
        private void RequestChart(bool isNext)
        {
            // The code and period recorded below let the receive handlers reject late replies for
            // an earlier selection.
            if (string.IsNullOrEmpty(currentJmCode) || curJm == null) return;
            _pendingChartCode = currentJmCode;
            _chartExpectJoogi = joogiInt;
            // 같은 TR은 1초에 한 번 — 막히면 재시도 타이머가 그때의 종목·주기로 마지막 요청을 보낸다
            _chartRetryNext = isNext;
            // The minute period is checked against 8412 and every other period against 8410. When
            // throttled, only the retry timer is started, and _chartRetryNext has already recorded
            // whether this was a continuation.
            if (!ClassEbest.CheckRequestTime(joogiInt == 1 ? 8412 : 8410)) { _chartRetryTimer.Enabled = true; return; }
            _chartRetryTimer.Stop();
            // 레이더의 일자 선택으로 온 경우 그 날짜까지 닿도록 더 많이 받는다
            string cnt = _pendingFmDate.HasValue && _pendingFmCode == currentJmCode ? FM_DAILY_CNT : DEFAULT_DAILY_CNT;
            // Minute requests pass joogiMin as the interval and flag whether the chosen date is
            // today or later. Continuation keys are sent only when isNext is true.
            if (joogiInt == 1)
            {
                DateTime day = dateEdit1.DateTime;
                ClassEbest.Get8412(currentJmCode, joogiMin.ToString(), day.Date >= DateTime.Today, day, cnt, isNext,
                    isNext ? chart_cts_date : "", isNext ? chart_cts_time : "");
            }
            else
                ClassEbest.Get8410(currentJmCode, joogiInt.ToString(), cnt, isNext, isNext ? chart_cts_date : "");
        }

        /// <summary>
        /// Daily, weekly and monthly replies are dropped while in jisu mode, while the minute
        /// period is selected, or when the code or period differs from what RequestChart recorded.
        /// </summary>
        private void ClassEbest_EbestChartReceive8410(ChartItems _chartItems)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => ClassEbest_EbestChartReceive8410(_chartItems))); }
                catch { }
                return;
            }
            // 요청한 종목·주기가 아닌 응답(종목을 빨리 바꾼 경우의 늦은 응답)은 버린다
            if (_chartItems == null || _chartItems.Table == null || _jisuChartMode) return;
            if (_chartItems.Shcode != _pendingChartCode || (int)_chartItems.Period != _chartExpectJoogi || joogiInt == 1) return;
            ApplyChartItems(_chartItems);
        }

        private void ClassEbest_EbestChartReceive8412(ChartItems _chartItems)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => ClassEbest_EbestChartReceive8412(_chartItems))); }
                catch { }
                return;
            }
            if (_chartItems == null || _chartItems.Table == null || _jisuChartMode) return;
            // Minute replies are matched on their Ncnt, so a reply for a different minute interval
            // than the current joogiMin is dropped.
            if (_chartItems.Shcode != _pendingChartCode || joogiInt != 1 || _chartItems.Ncnt != joogiMin) return;
            ApplyChartItems(_chartItems);
        }

        // 수신 테이블(오래된 것 먼저)을 chartDt로 — 연속조회(더 보기)면 과거 봉을 앞에 붙인다
        private void ApplyChartItems(ChartItems ci)
        {
            // The received table holds older bars. Copying it first and importing the existing
            // rows after it keeps chartDt oldest-first. For example, 500 existing rows plus 500
            // received gives 1000 rows with the old ones last. The append flag stays set so
            // InitializeControls can shift the scroll position.
            if (_isAppendingData)   // 마지막 페이지(이어받을 키 없음)도 붙인다
            {
                DataTable merged = ci.Table.Copy();
                foreach (DataRow dr in chartDt.Rows) merged.ImportRow(dr);
                chartDt = merged;
            }
            else
            {
                _isAppendingData = false;
                chartDt = ci.Table;
            }
            // The stored continuation keys feed the next "more data" request, and btnDataPlus
            // refuses to act when chart_cts_date is empty.
            totalCnt = chartDt.Rows.Count;
            chart_cts_date = ci.CtsDate;
            chart_cts_time = ci.CtsTime;
            sanghanga = curJm != null ? curJm.상한가 : 0;
            // Bumping the version invalidates the SliceViewArrays cache even if the same range is
            // requested again.
            _dataVersion++;
            _drawnCount = -1;
            // With FullTime null, InitializeControls and btnAutoViewCnt_Click return early until
            // bars arrive.
            if (totalCnt < 1)
            {
                // 봉이 없으면 이전 종목의 그림이 남지 않도록 비운다
                FullTime = null;
                formsPlotPrice.Plot.Clear(); formsPlotVolume.Plot.Clear();
                formsPlotPrice.Refresh(); formsPlotVolume.Refresh();
                return;
            }
            SoojungApply();
        }

        // 앱 전역 현재 종목 변경 → 차트 요청, 라인/토큰/알람/매매설정 갱신
        private void ClassCurrent_CurrentJmcodeChanged(JM _jm)
        {
            // All per-stock state, including continuation keys, the append flag, diagonals and the
            // selected line, is reset before RequestChart. This keeps the new reply from mixing
            // with the previous stock's data.
            if (_jm == null || IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => ClassCurrent_CurrentJmcodeChanged(_jm))); }
                catch { }
                return;
            }
            if (_jisuChartMode) ExitJisuChartMode(false);

            curJm = _jm;
            currentJmCode = _jm.종목코드;
            상승사유리스트 = _jm.reasonList ?? new List<SReasonInfo>();
            lbxJm.Visible = false;
            txtJmCode.Text = _jm.종목코드;
            CancelDiagonalMode();
            선택된사선 = null;
            panelControl3.Visible = false;
            diagonalList = new List<DiagonalItem>();
            _lastPullVol = double.NaN; _lastPullPrice = double.NaN;
            chart_cts_date = ""; chart_cts_time = "";
            _isAppendingData = false;
            _cachedLineAreaPx = -1;

            SetJmNameLabel(_jm);
            토큰추가(_jm.종목코드, _jm.종목명);
            Refresh알람설정정보(_jm.종목코드);
            Refresh매매설정정보(_jm.종목코드);
            // 공유 라인테이블을 이 종목의 라인으로 다시 채운다
            MySocket.GetLineGroupShcode(MySocket.GetUserGroupid(), _jm.종목코드);
            RequestChart(false);
        }

        // 레이더에서 종목+일자 선택 → 일봉으로 바꾸고 그 날짜가 보이게 스크롤
        private void OnFmDateSelected(string code, DateTime date)
        {
            // The pending date and code are read by RequestChart, which asks for FM_DAILY_CNT
            // bars, and by InitializeControls, which scrolls to that date. SetJoogi is called with
            // request=false so only the branch below sends a request.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => OnFmDateSelected(code, date))); }
                catch { }
                return;
            }
            _pendingFmDate = date;
            _pendingFmCode = code;
            if (joogiInt != 2) SetJoogi(2, joogiMin, false);
            if (code == currentJmCode && !_jisuChartMode) RequestChart(false);
            else GlobalCurrent.종목선정(code);
        }

        #endregion

        #region [ === 주기 / 표시 버튼 === ]

        /// <summary>
        /// Set while SetJoogi updates buttons and the minute input, so their change handlers return
        /// instead of calling SetJoogi again.
        /// </summary>
        private bool _joogiSyncing = false;

        // 주기 변경: joogiInt/joogiStr 를 함께 바꾸고, 버튼 체크를 맞춘 뒤 다시 조회
        private void SetJoogi(int joogi, int min, bool request = true)
        {
            // 1 is minute, 3 week and 4 month; every other value is treated as day. A minute
            // interval is stored only for the minute period with a positive value.
            joogiInt = joogi;
            joogiStr = joogi == 1 ? "분" : joogi == 3 ? "주" : joogi == 4 ? "월" : "일";
            if (joogi == 1 && min > 0) joogiMin = min;
            _joogiSyncing = true;
            try
            {
                btnDay.Checked = joogi == 2;
                btnWeek.Checked = joogi == 3;
                btnMonth.Checked = joogi == 4;
                // A 30-minute interval is shown on btn30s, and every other minute interval on
                // btnMin.
                btnMin.Checked = joogi == 1 && joogiMin != 30;
                btn30s.Checked = joogi == 1 && joogiMin == 30;
                if (joogi == 1 && iptMin.Value != joogiMin) iptMin.Value = joogiMin;
            }
            finally { _joogiSyncing = false; }
            // Changing the period drops continuation keys and the append state so the next reply
            // replaces chartDt.
            chart_cts_date = ""; chart_cts_time = "";
            _isAppendingData = false;
            _cachedLineAreaPx = -1;
            선택된사선 = null;
            panelControl3.Visible = false;
            if (request) RequestChart(false);
        }

        private void PeriodButton_CheckedChanged(object sender, EventArgs e)
        {
            // 지수 모드의 일/분 버튼은 생성자의 Click 람다가 처리한다
            if (_joogiSyncing || _jisuChartMode) return;
            CheckButton b = (CheckButton)sender;
            // Unchecking also raises this event. Only the newly checked button acts.
            if (!b.Checked) return;
            if (b == btnDay) SetJoogi(2, joogiMin);
            else if (b == btnWeek) SetJoogi(3, joogiMin);
            else if (b == btnMonth) SetJoogi(4, joogiMin);
            else if (b == btn30s) SetJoogi(1, 30);
            else if (b == btnMin) SetJoogi(1, Math.Max(1, (int)iptMin.Value));
        }

        private void iptMin_EditValueChanged(object sender, EventArgs e)
        {
            if (_joogiSyncing || _jisuChartMode) return;
            // Values below 1 become 1. Outside the minute period the value is only remembered for
            // the next switch to minutes.
            int m = Math.Max(1, (int)iptMin.Value);
            if (joogiInt == 1 && m != joogiMin) SetJoogi(1, m);
            else if (joogiInt != 1) joogiMin = m;
        }

        private void dateEdit1_EditValueChanged(object sender, EventArgs e)
        {
            // 분봉일 때만 그 날짜의 분봉을 다시 받는다 (지수 모드는 btnMin 이 처리)
            if (_jisuChartMode || joogiInt != 1 || curJm == null) return;
            RequestChart(false);
        }

        /// <summary>
        /// Redraws through the jisu path in jisu mode, or through DrawChart once initialization has
        /// finished.
        /// </summary>
        private void Redraw()
        {
            if (_jisuChartMode) DrawJisuFullChart();
            else if (hasFinishedInitial) DrawChart();
        }

        private void btnLogScale_CheckedChanged(object sender, EventArgs e) { logScaleCheck = btnLogScale.Checked; _cachedLineAreaPx = -1; Redraw(); }
        private void btnScaleY_CheckedChanged(object sender, EventArgs e) { allScaleCheck = btnScaleY.Checked; Redraw(); }
        private void btnLineDisplay_CheckedChanged(object sender, EventArgs e) { isDispLine = btnLineDisplay.Checked; _cachedLineAreaPx = -1; Redraw(); }
        private void Indicator_CheckedChanged(object sender, EventArgs e) => Redraw();
        private void spinMaQuestion2_EditValueChanged(object sender, EventArgs e) { if (btnMaQuestion.Checked) Redraw(); }
        /// <summary>
        /// A SelectedIndex of -1 is stored as 0.
        /// </summary>
        private void cBoxJisu_SelectedIndexChanged(object sender, EventArgs e) { jisuOverlayMode = Math.Max(0, cBoxJisu.SelectedIndex); Redraw(); }

        private void btnYscaleDwn_Click(object sender, EventArgs e)
        {
            // 누를 때마다 위쪽 여백을 0.5배씩 늘려 캔들을 아래로 누르고, 3배를 넘으면 원래대로
            CurYScaleDown = CurYScaleDown >= 3 ? 1 : CurYScaleDown + 0.5;
            Redraw();
        }

        // 과거 봉 더 받기(연속조회)
        private void btnDataPlus_Click(object sender, EventArgs e)
        {
            // An empty chart_cts_date means there is no older page to fetch. The current count and
            // scroll value are saved so InitializeControls can keep the same bars in view after
            // the older ones are prepended.
            if (_jisuChartMode || curJm == null || totalCnt < 1 || string.IsNullOrEmpty(chart_cts_date)) return;
            _isAppendingData = true;
            _prevTotalCnt = totalCnt;
            _prevScrollVal = hScrollBar1.Value;
            RequestChart(true);
        }

        private void btnAutoViewCnt_Click(object sender, EventArgs e)
        {
            if (_jisuChartMode || FullTime == null) return;
            // Resetting the candle width to 5 and re-running InitializeControls recomputes how
            // many candles fit and scrolls back to the newest bar.
            캔들너비 = 5;
            InitializeControls();
        }

        private void intInputCntView_EditValueChanged(object sender, EventArgs e)
        {
            int n = (int)intInputCntView.Value;
            // Skips unchanged counts and anything before the first initialization. The handler is
            // then unhooked so the two scroll assignments cause only the single Redraw below.
            if (n < 1 || n == hScrollBar1.LargeChange || !hasFinishedInitial) return;
            int total = _jisuChartMode ? _jisuTotalCnt : totalCnt;
            // Keeps the right edge fixed. For example, Value 400 and LargeChange 100 give right =
            // 500; with n = 50 and a total of 500 the new value is 450.
            int right = hScrollBar1.Value + hScrollBar1.LargeChange;
            hScrollBar1.ValueChanged -= hScrollBar1_ValueChanged;
            hScrollBar1.LargeChange = n;
            hScrollBar1.Value = Math.Max(0, Math.Min(right - n, total - n));
            hScrollBar1.ValueChanged += hScrollBar1_ValueChanged;
            _cachedLineAreaPx = -1;
            Redraw();
        }

        // 하단(거래량) 차트 숨김/크기, 왼쪽 라인 패널 숨김
        private void chkedBtnHadan_CheckedChanged(object sender, EventArgs e) { splitChart.Panel2Collapsed = chkedBtnHadan.Checked; Redraw(); }
        private void chkedBtnLeft_CheckedChanged(object sender, EventArgs e)
        {
            splitContainerControlLineSognal.Collapsed = chkedBtnLeft.Checked;   // 고정 패널(왼쪽 라인 패널) 접기
            _cachedLineAreaPx = -1;
            Redraw();
        }
        private void btnHadanUp_Click(object sender, EventArgs e) => MoveHadan(-30);
        private void btnHadanDown_Click(object sender, EventArgs e) => MoveHadan(30);
        /// <summary>
        /// Shifts the splitter by dy pixels. It refuses positions under 60 or within 40 of the
        /// bottom, so a height of 500 allows 60–460.
        /// </summary>
        private void MoveHadan(int dy)
        {
            int d = splitChart.SplitterDistance + dy;
            if (d < 60 || d > splitChart.Height - 40) return;
            splitChart.SplitterDistance = d;
            Redraw();
        }

        private void btnSetting_Click(object sender, EventArgs e)
        {
            using (var f = new FrmChartSetting())
                f.ShowDialog(this);
        }

        #endregion

        #region [ === 종목 검색 선택 === ]

        // lbxJm 항목("code name") 또는 입력한 6자리 코드로 종목 선정
        private void PickSearchResult()
        {
            // A visible list selection wins, taking the text before the first space. Otherwise the
            // typed text is used only if it is a key in jmDic. The list is hidden in either case.
            string code = null;
            if (lbxJm.Visible && lbxJm.SelectedItem != null)
                code = lbxJm.SelectedItem.ToString().Split(' ')[0];
            else if (GlobalValue.jmDic.ContainsKey(txtJmCode.Text.Trim()))
                code = txtJmCode.Text.Trim();
            lbxJm.Visible = false;
            if (string.IsNullOrEmpty(code)) return;
            GlobalCurrent.종목선정(code);
        }

        private void txtJmCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; PickSearchResult(); }
            else if (e.KeyCode == Keys.Escape) lbxJm.Visible = false;
            else if (lbxJm.Visible && lbxJm.Items.Count > 0 && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up))
            {
                // The index is clamped to the list, so pressing Down with no selection (-1)
                // selects item 0.
                int i = lbxJm.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1);
                lbxJm.SelectedIndex = Math.Max(0, Math.Min(lbxJm.Items.Count - 1, i));
                e.Handled = true;
            }
        }

        private void lbxJm_MouseClick(object sender, MouseEventArgs e) => PickSearchResult();

        #endregion

        #region [ === 표시 개수 / 인덱스 계산 === ]

        // 현재 캔들너비로 차트 폭(라인 라벨 영역 제외)에 들어가는 캔들 수
        private int 표시개수측정()
        {
            // Enforces and writes back a minimum candle width of 5. Each candle takes its width
            // plus 1 px after removing 55 px and 라인영역px. For example, an 800 px plot with a 100 px
            // line area gives 645/6 = 107 candles. The result is never below 20.
            if (캔들너비 < 5) 캔들너비 = 5;
            double w = formsPlotPrice.Width - 55 - 라인영역px;
            int n = (int)(w / (캔들너비 + 1));
            return Math.Max(20, n);
        }

        // 그 날짜 또는 그 이전의 가장 가까운 봉 (범위 밖이면 -1)
        private int FindNearestDayIndex(DateTime date)
        {
            // Relies on FullTime being oldest-first. Scanning backwards returns the last bar dated
            // on or before the day; for bars on Monday and Wednesday, a Tuesday date returns
            // Monday. Dates outside the loaded range return -1.
            if (FullTime == null || totalCnt < 1) return -1;
            DateTime d = date.Date;
            if (d < FullTime[0].Date || d > FullTime[totalCnt - 1].Date) return -1;
            for (int i = totalCnt - 1; i >= 0; i--)
                if (FullTime[i].Date <= d) return i;
            return -1;
        }

        // index 봉이 화면 오른쪽 끝에 오게 하는 스크롤 값
        private int ComputeRightAlignedScroll(int index, int viewCount)
        {
            // For example, with 500 bars and 100 visible, index 300 gives 201. Index 480 gives
            // 381, clamped to 400, and small indexes give 0.
            int v = index - viewCount + 1;
            if (v > totalCnt - viewCount) v = totalCnt - viewCount;
            return v < 0 ? 0 : v;
        }

        // spinMaQuestion2 "7,15 100" → 최대 MA_CUSTOM_MAX_COUNT개, 각 2..MA_CUSTOM_MAX_PERIOD
        private List<int> ParseCustomMaPeriods()
        {
            // Parts are split on comma, space, semicolon or slash. Only integers from 2 to
            // MA_CUSTOM_MAX_PERIOD are kept, first occurrence only. For example, "7;7/1,abc"
            // yields just [7].
            var list = new List<int>();
            foreach (string part in (spinMaQuestion2.Text ?? "").Split(new[] { ',', ' ', ';', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part, out int p) && p >= 2 && p <= MA_CUSTOM_MAX_PERIOD && !list.Contains(p))
                    list.Add(p);
                if (list.Count == MA_CUSTOM_MAX_COUNT) break;
            }
            return list;
        }

        #endregion
    }
}
