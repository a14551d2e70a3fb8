using DevExpress.XtraEditors;
using System;
using System.Data;
using System.Threading.Tasks;

namespace HEALER
{
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {
        #region [ === 선언부 === ]
        int totalCnt { get; set; }
        #endregion [ === 선언부 === ]

        #region [ === 최초 실행 === ]
        void SoojungApply()
        {
            _swChart.Restart();
            for (int i = 0; i < totalCnt; i++)
            {
                DataRow dr = chartDt.Rows[i];

                // sjopen(조정가격) 컬럼 존재 여부 + 유효 실수값 여부 구분
                bool hasValidSoojung = false;
                // Only a boxed double that is not zero counts as an existing adjusted price;
                // DBNull, zero or another numeric type all fall through and the raw OHLC is copied
                // in.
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
            FullTime = new DateTime[allocCount];
            FullOpen = new double[allocCount];
            FullHigh = new double[allocCount];
            FullLow = new double[allocCount];
            FullClose = new double[allocCount];
            FullVol = new double[allocCount];
            FullValue = new double[allocCount];
            _fullCapacity = allocCount;
            _lastSliceStart = -1;
            _lastSliceDataVersion = -1;

            최대최소구하기();

            // 대각선 비동기 로드 (UI 블로킹 방지)
            int _snapGroupid = MySocket.GetUserGroupid();
            string _snapCode = this.currentJmCode;
            string _snapJoogi = joogiStr;
            // Group id, code and period are copied into locals first so the background call and
            // the later comparison use the values from the moment of the request.
            Task.Run(() => MySocket.GetDiagonals(_snapGroupid, _snapCode, _snapJoogi))
                .ContinueWith(t => {
                    // The snapshot check drops a result that arrives after the symbol or period
                    // has changed, so an older request cannot overwrite the diagonals of the chart
                    // now shown; InitializeControls still runs so the chart draws even when the
                    // load failed or was dropped.
                    if (!t.IsFaulted && this.currentJmCode == _snapCode && joogiStr == _snapJoogi)
                    {
                        diagonalList = t.Result;
                    }
                    InitializeControls();  // 결과 오면 최초 DrawChart 실행
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void 최대최소구하기()
        {
            if (chartDt == null || chartDt.Rows.Count == 0) return;

            // Extremes are seeded from the first row so the loop only compares; the early return
            // keeps an empty table from reaching Rows[0].
            DataRow dr = chartDt.Rows[0];
            chart_Min = Convert.ToDouble(dr["sjlow"]);  // 최소값
            chart_Max = Convert.ToDouble(dr["sjhigh"]);  // 최대값
            chart_MaxJdValue = Convert.ToDouble(dr["jdiff_vol"]);  // 최대 거래대금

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
                if (Convert.ToDouble(dr["jdiff_vol"]) > chart_MaxJdValue)
                {
                    chart_MaxJdValue = Convert.ToDouble(dr["jdiff_vol"]);
                }
            }

            // Wegde 세모 차트때문에 고저차이가 작으면 늘려준다
            var gapPerec = chart_Max / chart_Min;
            if (joogiInt <= 1)
            {
                if (gapPerec < 1.5) chart_Max = chart_Min * 1.5;
            }
            else   // 일,주,월
            {
                if (gapPerec < 5) chart_Max = chart_Min * 5;
            }
        }

        string SjString(Int64 _value)
        {
            string _reasonAll = "";
            int _findCnt = 0;

            Int64 _valueNow = _value;

            // Each sj64 entry is subtracted once when the remaining value still covers it, which
            // treats _value as a sum of those entries taken in table order.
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

            // A reason string is returned only when exactly one matched entry has a listed reason;
            // zero or several matches both give "변동".
            if (_findCnt == 1) return _reasonAll;

            // 용도: 여러 사건이 합친 것 또는 정속 주가 구간에서 보유기간이 식별이 안되면
            return "변동";
        }

        public bool IsJisuChartMode => _jisuChartMode;

        // FullArray 용량 확보 (부족하면 2배 확장)
        private void EnsureFullCapacity(int requiredCount)
        {
            if (requiredCount <= _fullCapacity) return;

            // Capacity at least doubles, e.g. 300 needed with 256 held gives 512, so repeated
            // appends resize only occasionally; existing elements are kept by Array.Resize.
            int newCapacity = Math.Max(requiredCount, _fullCapacity * 2);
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

        int isDrawJisu { get; set; } = 0;

        // 주기별 Y축 축소 비율
        private double CurYScaleDown
        {
            // A period index outside the table falls back to slot 2, so reads and writes for an
            // unknown period share that slot.
            get { return yScaleDownFactors[joogiInt >= 0 && joogiInt < yScaleDownFactors.Length ? joogiInt : 2]; }
            set { yScaleDownFactors[joogiInt >= 0 && joogiInt < yScaleDownFactors.Length ? joogiInt : 2] = value; }
        }
        private void ResetYScaleDownAll()
        {
            for (int i = 0; i < yScaleDownFactors.Length; i++)
                yScaleDownFactors[i] = 1.0;
        }
        #endregion

        #region [ === 메인화면 처음 켜질때 실행됨 === ]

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
            _cachedLineAreaPx = -1;

            // 전체&스크롤바 정보
            intInputCnt.Value = totalCnt;
            int intCountView = 표시개수측정();
            _maxVisibleCount = intCountView;
            intInputCntView.Value = intCountView;

            // 처음에만 큰 데이터 그림을 그려준 후에 스크롤바 정보를 넣는다. (차트가 그려주고 스크롤이 그려지는 것이기에 순서가 이게 맞음)
            hScrollBar1.ValueChanged -= hScrollBar1_ValueChanged;  // 스크롤 이벤트 잠시 끔(주석처리하면 지연이 발생하게됨) 
            hScrollBar1.Maximum = totalCnt - 1;
            hScrollBar1.Minimum = 0;
            hScrollBar1.LargeChange = intCountView;
            hScrollBar1.SmallChange = 1;

            // 증분 업데이트: 신규 데이터 추가 후 스크롤 보정
            if (_isAppendingData)
            {
                int _addedCount = totalCnt - _prevTotalCnt;
                // When bars are appended, the view moves right by the number of new bars, e.g.
                // previous scroll 100 with 5 new bars gives 105, then it is clamped to [0,
                // totalCnt - intCountView].
                int _newScroll = _prevScrollVal + _addedCount;
                if (_newScroll > totalCnt - intCountView) _newScroll = totalCnt - intCountView;
                if (_newScroll < 0) _newScroll = 0;
                hScrollBar1.Value = _newScroll;
                _isAppendingData = false;
            }
            else
            {
                // The default view is right-aligned on the newest bars; with fewer bars than the
                // view holds the result is negative and is clamped to 0.
                int _newScroll = totalCnt - intCountView;
                if (_newScroll < 0) _newScroll = 0;
                hScrollBar1.Value = _newScroll;
            }

            // 일자+종목 선택에서 넘어온 경우 해당 날짜로 스크롤 이동
            if (_pendingFmDate.HasValue)
            {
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

            hasFinishedInitial = true;

            // 스크롤바 활성화
            hScrollBar1.Enabled = true;

            DrawChart();
        }

        private void hScrollBar1_ValueChanged(object sender, EventArgs e)
        {
            if (_jisuChartMode) { DrawJisuFullChart(); return; }
            if (hasFinishedInitial == true) DrawChart();
        }

        /// <summary>라인그룹 변경 알림 핸들러</summary>
        private void OnLineNotifyReceived(int notiGroupid, string notiShcode)
        {
            // BeginInvoke needs a live handle; the empty catch covers the control being disposed
            // between the check and the call.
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
                int _gid = MySocket.GetUserGroupid();
                string _code = notiShcode;
                string _joogi = joogiStr;
                Task.Run(() =>
                {
                    // The line-group refresh runs first on the same background thread, so the
                    // diagonals are fetched after it finishes.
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

        private void SliceViewArrays(int startIndex, int duration)
        {
            // 캐시: 동일한 범위/버전이면 재계산 생략
            if (startIndex == _lastSliceStart &&
                duration == _lastSliceDuration &&
                _dataVersion == _lastSliceDataVersion)
            { return; }

            if (startIndex < 0) startIndex = 0;
            if (duration <= 0) duration = 1;
            // Length is trimmed to the loaded bar count; if start is past the end, one bar is
            // shown at the last index instead.
            if (startIndex + duration > totalCnt)
            {
                duration = totalCnt - startIndex;
                if (duration <= 0)
                {
                    duration = 1;
                    startIndex = Math.Max(0, totalCnt - 1);
                }
            }
            // A second trim to the allocated capacity keeps Array.Copy inside the Full arrays; if
            // nothing fits, the previous view arrays are kept.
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
    }
}
