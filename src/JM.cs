using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace HEALER
{
    public class JM
    {
        public string 종목코드;
        public string 종목명;
        public string 시장구분;
        public string etf구분;

        // ── 가격 필드 (KRX+NXT 통합 단일 피드) ──
        // 64-bit double 원자 read/write tear 방지 (ARM64/x86 모두 non-atomic 통과).
        private long _현재가Bits, _현재가KrxBits, _현재가NxtBits, _현재가UBits;
        private long _등락률Bits, _시가Bits, _고가Bits, _저가Bits, _거래량Bits, _거래대금Bits;

        public double 현재가 { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _현재가Bits));    set => Interlocked.Exchange(ref _현재가Bits,    BitConverter.DoubleToInt64Bits(value)); }
        public double 현재가Krx { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _현재가KrxBits)); set => Interlocked.Exchange(ref _현재가KrxBits, BitConverter.DoubleToInt64Bits(value)); }
        public double 현재가Nxt { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _현재가NxtBits)); set => Interlocked.Exchange(ref _현재가NxtBits, BitConverter.DoubleToInt64Bits(value)); }
        public double 현재가U   { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _현재가UBits));  set => Interlocked.Exchange(ref _현재가UBits,  BitConverter.DoubleToInt64Bits(value)); }
        public double 등락률   { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _등락률Bits));    set => Interlocked.Exchange(ref _등락률Bits,    BitConverter.DoubleToInt64Bits(value)); }
        public double 시가     { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _시가Bits));      set => Interlocked.Exchange(ref _시가Bits,      BitConverter.DoubleToInt64Bits(value)); }
        public double 고가     { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _고가Bits));      set => Interlocked.Exchange(ref _고가Bits,      BitConverter.DoubleToInt64Bits(value)); }
        public double 저가     { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _저가Bits));      set => Interlocked.Exchange(ref _저가Bits,      BitConverter.DoubleToInt64Bits(value)); }
        public double 거래량   { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _거래량Bits));    set => Interlocked.Exchange(ref _거래량Bits,    BitConverter.DoubleToInt64Bits(value)); }
        public double 거래대금 { get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _거래대금Bits));  set => Interlocked.Exchange(ref _거래대금Bits,  BitConverter.DoubleToInt64Bits(value)); }
        public double 상장주식수 { get; set; }
        public double 시가총액 { get; set; }

        /// <summary>NXT 가격이 실제 수신된 적이 있는지. H0NXCNT 무수신/장전 relist 등 NXT 미거래 종목은 false.</summary>
        public bool isNxt { get; set; } = false;

        public double 기준가;
        public double 상한가;
        public double 하한가;

        public JM(string _종목코드, string _종목명, string _시장구분, string _etf구분, double _기준가, double _상한가, double _하한가)
        {
            종목코드 = _종목코드;
            종목명 = _종목명;
            시장구분 = _시장구분;
            etf구분 = _etf구분;
            기준가 = _기준가;
            상한가 = _상한가;
            하한가 = _하한가;
            // Before the first tick, the price starts at the base price, so price checks can pass
            // before any live data arrives.
            현재가 = _기준가;
            have = new HAVE(this);
            // The general slice is registered under the empty key, so the snapshot and the
            // combined holdings include it.
            haveDic[""] = have;
            _매매설정 = new 매매설정(this);
        }

        // ── 해외주식 마커 ── "" = 국내주식, 그 외 = 거래소코드
        // G3104 으로 종목 최초 추가 시 한 번 설정되어 종목 단위 불변.
        // 값: "NAS" / "NYS" / "AMS" / "HKEX" / "SEHK" / "TSE" / "SSE" / "SZSE"
        public string 해외거래소코드 = "";

        // ── 해외주식 분기 helper ──
        public bool 미국주식 => 해외거래소코드.Length > 0;

        //보유잔고———————————————————————————————————————
        /// <summary>KRX 원거래 보유 잔고 (일반계좌 기본 슬라이스). 생성자에서 만들어 haveDic[""] 에도 등록.</summary>
        public HAVE have { get; set; }
        public double 이동평균5일 { get; set; } = -1;

        /// <summary>당초(1단계) MA계산용 5일치 종가 합산 (4일 종가 합계)</summary>
        public double 최근4일종가합산 { get; set; } = -1;

        /// <summary>종목별 시나리오 주가배열 문자열/파일경로</summary>
        public string scenario { get; set; } = "";

        /// <summary>신용 분석 차트 기준 증거금율 (%), 서버 ChartDailyInfo.CreditMarginRate</summary>
        public long 신용증거금율 { get; set; } = 100;

        /// <summary>일반현금 매수 증거금율 (%), API 현물증거금율 또는 ChartDailyInfo.NormalMarginRate</summary>
        public long 위탁증거금율 { get; set; } = 100;

        /// <summary>신용 분석 MA 계산용 컬럼명 (예: 종가종목, 시가평균)</summary>
        public string customMa { get; set; } = "";

        // ── 키별 슬라이스 보유 잔고 (키 유일 원칙) ──
        //   일반계좌  : key=""              (== `have`)
        //   신용 슬라이스 : key=신용구분코드 (예 "0","1","2","3") — 대출일자는 **차단**
        //   대출 슬라이스 : key=대출일자  "YYYYMMDD" (단일주문 행마다 독립)
        //   대주 슬라이스 : key=777 (is대주=true 플래그 + 대출만기일 사용)
        //
        // Dictionary 단일 저장소. `HaveSlicesSnapshot()` 으로 잠금 보호된 순회.
        public System.Collections.Generic.Dictionary<string, HAVE> haveDic { get; } = new System.Collections.Generic.Dictionary<string, HAVE>();

        // haveDic 키 추가/삭제는 _haveDicLock 으로 보호.
        // 읽기(순회)는 HaveSlicesSnapshot() 이 lock 후 복사해 반환.
        private readonly object _haveDicLock = new object();

        /// <summary>슬라이스 존재하면 반환, 없으면 생성해서 Dictionary 삽입. _is신용=false 시 `have` 직접 반환.</summary>
        public HAVE GetOrCreateHave(bool _is신용, string _신용구분코드, string _대출일자)
        {
            // Non-credit holdings always use the general slice; the code and date arguments are
            // ignored.
            if (!_is신용) return have;
            string key = HAVE.MakeSliceKey(true, _신용구분코드, _대출일자);
            lock (_haveDicLock)
            {
                if (!haveDic.TryGetValue(key, out var h))
                {
                    h = new HAVE(this) { is신용 = true, 신용구분코드 = _신용구분코드, 대출일자 = _대출일자 };
                    haveDic[key] = h;
                }
                return h;
            }
        }

        /// <summary>슬라이스 조회 (신규 생성하지 않음). 없으면 null.</summary>
        public HAVE FindHave(string sliceKey)
        {
            // A null or empty key means the general slice, which is always present.
            if (string.IsNullOrEmpty(sliceKey)) return have;
            lock (_haveDicLock)
                return haveDic.TryGetValue(sliceKey, out var h) ? h : null;
        }

        /// <summary>StateLock 하에서 순회용 스냅샷 반환.</summary>
        public System.Collections.Generic.List<HAVE> HaveSlicesSnapshot()
        {
            lock (_haveDicLock)
                return new System.Collections.Generic.List<HAVE>(haveDic.Values);
        }

        /// <summary>슬라이스 제거 (잔고 0 되면 호출). 일반계좌 ""는 허용 안 함.</summary>
        public void RemoveHaveSlice(string sliceKey)
        {
            // The general slice is kept for the life of the object, because `have` and haveDic[""]
            // must stay the same instance.
            if (string.IsNullOrEmpty(sliceKey)) return;  // 일반계좌는 제거 불가
            lock (_haveDicLock)
                haveDic.Remove(sliceKey);
        }

        /// <summary>통합 view (읽기 전용). 각 슬라이스의 HAVE 계산 규칙으로 수량·평단·손익 합산.
        /// 평단 재계산: Σ매입금액 / Σ보유수량. 실제 dictionary 엔트리 아니라 임시 HAVE 타입 인스턴스.</summary>
        public HAVE 통합have
        {
            get
            {
                HAVE sum = new HAVE(this);
                long tSum = 0, tOrdSum = 0, tBuySum = 0;
                foreach (var h in HaveSlicesSnapshot())
                {
                    // Empty slices and 대주 slices are left out, so the average covers long
                    // positions only.
                    if (h.보유수량 <= 0) continue;
                    if (h.is대주) continue; // 대주는 매수평단 평균에서 제외
                    tSum    += h.보유수량;
                    tOrdSum += h.매도가능수량;
                    tBuySum += h.매입금액;
                }
                // With no long holdings, an empty HAVE with default values is returned.
                if (tSum <= 0) return sum;
                // Integer division truncates. Example: 1,000,005 bought over 3 shares gives an
                // average of 333,335. The evaluation also truncates the price to a long.
                long tAvg = tBuySum / tSum;
                long price = (long)this.현재가;
                sum.보유수량    = tSum;
                sum.매도가능수량 = tOrdSum;
                sum.평균매수단가 = tAvg;
                sum.매입금액    = tBuySum;
                sum.평가금액    = tSum * price;
                sum.평가손익    = (price - tAvg) * tSum;
                if (tAvg > 0 && price > 0)
                    sum.수익률  = (price - tAvg) * 100.0 / tAvg - GlobalSetting.수수료율;
                return sum;
            }
        }
        //———————————————————————————————————————

        public 매매설정 _매매설정 { get; set; }

        //VI 정적 기준가 (VI 해제 시 refload로 설정되는 기준 가격)
        public long vi정적기준가격 { get; set; } = 0;
        //VI 발동가격 (VI 발동 시점의 실제 가격: 상방=ZoneUp, 하방=ZoneDown)
        public long vi발동가격 { get; set; } = 0;
        //VI 구분 (issconversion JSON의 VI_GUBUN): 0=하방정적, 1=상방정적, 2=상방동적, 3=하방동적
        public string vi구분 { get; set; } = "0";
        //VI 발동 시점 (VI가 발동되어 거래정지된 시점)
        public DateTime vi발동시각pc = DateTime.Now.AddMinutes(-30);
        //VI 해제 예정 시점 (VI 발동시각 + 2분)
        public DateTime vi해제예정시각pc = DateTime.Now.AddMinutes(-30);
        //VI 예상 상방발동가격 (정적VI 갱신주기 시 발동가격 계산)
        public long vi예상상방발동가 { get; set; } = -1;
        //VI 예상 상방발동 등락률 (발동가격 = 전일종가 + 전일종가*12%)
        public double vi예상상방발동등락률 { get; set; } = -1;
        //VI 예상 하방발동가격
        public long vi예상하방발동가 { get; set; } = -1;
        //VI 예상 하방발동 등락률 (발동가격 = 전일종가 - 전일종가*10%)
        public double vi예상하방발동등락률 { get; set; } = -1;

        // 분석시점 집계 슬롯 (10:00 ~ 16:00 30분 단위 7개)
        public List<SReasonInfo> reasonList { get; set; }

        // ── 당일등락사유 (서버 select_reason_tbl 최신 row) ──
        // SymbolSubscription 폴링 스레드가 갱신. tooltip 표시는 UI 라벨링 스레드가 그대로 읽음.
        public string 오늘등락사유 { get; set; }
        public DateTime 오늘등락사유일자 { get; set; } = DateTime.MinValue;

        //추출1  2  Market.xDate1 , Market.yValue1      Market.xDate2 , Market.yValue2
        public DateTime xDate1 { get; set; } = DateTime.MinValue;
        public double yValue1 { get; set; } = -1;
        public DateTime xDate2 { get; set; } = DateTime.MinValue;
        public double yValue2 { get; set; } = -1;

        // Market.sendJmData (호가잔량) 회전 인덱스 — 이 종목에 대해 진행 중인 빈박스 사이클 시작 시각
        public Dictionary<DateTime, DateTime> 추출딕션 { get; set; } = new Dictionary<DateTime, DateTime>();

        //분석시점 중요이벤트 - 지지/저항/돌파/하락  merge-before-clear 스냅샷
        public List<SJminforInfo> jminforList { get; set; }

        //lock
        public readonly object chartLock = new object();
        public List<BongDay> dayList { get; set; } = new List<BongDay>();       //진입점YData 40 배열 때문에 일자리스트 유지

        //주문 로그 (static 리스트 — lock(_logLock)으로 보호)
        private static readonly object _logLock = new object();
        public static List<string> 주문로그리스트 { get; set; } = new List<string>();
        public void AddLogMM(string _txt) { lock (_logLock) 주문로그리스트.Add(DateTime.Now.ToString("HH:mm:ss") + " " + _txt); }

        //호가 (시장구분별 분리)
        public HOGA hogaKrx { get; set; } = new HOGA();
        public HOGA hogaNxt { get; set; } = new HOGA();
        public HOGA hogaU { get; set; } = new HOGA();

        // ── 일/주/월봉 서버 캐시 ──
        // 일봉은 첫 진입 시 select_balchae_list 백필해 분석의 "전일/3일 평균" 기준으로 사용한다.
        // 주월봉은 명시 요청/조합 전용. 백그라운드 prefetch로 채우지 않는다.
        public DataTable cachedDayChart { get; set; }           // date,open,high,low,close,jdiff_vol,value
        public bool cachedDayFromApi { get; set; } = false;   // 일봉 차트 API 응답 여부
        public bool cachedDayBig { get; set; } = false;       // main(big=true) 차트 여부 (서버 전송용)
        /// <summary>일봉 캐시 마지막 응답의 page 경계값 — incremental 모드(JminforSend.cs)에서 cts_date 로 사용</summary>
        public string cachedDayCtsDate  { get; set; }
        /// <summary>일봉 캐시 마지막 응답의 page 경계 시각 — main/sub 공통 incremental cts_time</summary>
        public string cachedDayCtsTime  { get; set; }
        public DataTable cachedWeekChart { get; set; }   // date:lendate,open,high,low,close,jdiff_vol,value
        public string cachedWeekCtsDate  { get; set; }
        public string cachedWeekCtsTime  { get; set; }
        /// <summary>주봉 캐시에 오늘 분봉 데이터 머지 시 저장한 일봉 데이터일 (추측 금지 원칙)</summary>
        public DateTime cachedWeekSavedDate { get; set; } = DateTime.MinValue;
        /// <summary>머지 시점 일봉 거래량·거래대금 — 라이브 갱신 시 증가분만 더하기 위한 기준</summary>
        public double cachedWeekSavedDayVol { get; set; } = 0;
        public double cachedWeekSavedDayValue { get; set; } = 0;
        public DataTable cachedMonthChart { get; set; }  // date:lendate,open,high,low,close,jdiff_vol,value
        public string cachedMonthCtsDate  { get; set; }
        public string cachedMonthCtsTime  { get; set; }
        public DateTime cachedMonthSavedDate { get; set; } = DateTime.MinValue;
        /// <summary>월봉 캐시 머지 시점 일봉 거래량·거래대금 (주봉과 동일 패턴)</summary>
        public double cachedMonthSavedDayVol { get; set; } = 0;
        public double cachedMonthSavedDayValue { get; set; } = 0;

        /// <summary>서버 일봉 리스트 (DB 기반 — cachedDayChart 대체)</summary>
        public List<BongDay> serverDayList { get; set; }

        /// <summary>체결 시세 반영 — 가격·잔고 평가·서버 일봉 오늘 봉·1분봉 누적.</summary>
        public void SetCheValue(double _price, double _rate, double _High, double _Low, double _Volume, double _Value, double _시가 = 0, string _체결시각 = null)
        {
            현재가 = _price;
            등락률 = _rate;
            고가 = _High;
            저가 = _Low;
            거래량 = _Volume;
            거래대금 = _Value;
            if (_시가 > 0) 시가 = _시가;
            시가총액 = 상장주식수 * _price;
            // This is recalculated on every tick from the stored sum of the prior 4 closes. It
            // stays unchanged until that sum has been set.
            Calc이동평균5일(_price);

            have?.현재가수신((long)_price);
            // The snapshot is taken only when there is more than the general slice, which saves a
            // copy on every tick. The general slice was already updated above.
            if (haveDic.Count > 1)
            {
                foreach (var slice in HaveSlicesSnapshot())
                {
                    if (slice.is신용) slice.현재가수신((long)_price);
                }
            }

            lock (chartLock)
            {
                if (serverDayList != null && serverDayList.Count > 0)
                {
                    BongDay lastDay = serverDayList[serverDayList.Count - 1];
                    // Only today's bar follows the tick. A list that ends before today gets a new
                    // bar, but only once open, high and low are all positive. A last bar dated in
                    // the future is left alone.
                    if (lastDay.날자.Date == DateTime.Today)
                    {
                        lastDay.고가 = _High;
                        lastDay.저가 = _Low;
                        lastDay.종가 = _price;
                        lastDay.거래량 = _Volume;
                        lastDay.거래대금 = _Value;
                        if (_시가 > 0 && lastDay.시가 <= 0) lastDay.시가 = _시가;
                    }
                    else if (lastDay.날자.Date < DateTime.Today)
                    {
                        // A tick without an open falls back to the last known open, so a bar can
                        // still be created if an open was seen earlier.
                        double open = _시가 > 0 ? _시가 : 시가;
                        if (open > 0 && _High > 0 && _Low > 0)
                            serverDayList.Add(new BongDay(DateTime.Today, open, _High, _Low, _price, _Volume, 0, _Value, 0L, 0, 0, ""));
                    }
                }
            }

            // This runs after the price fields are set, so any reader of the bar sees the price
            // that goes with it.
            AccumulateMinuteBar(_price, _Volume, _체결시각);
        }

        /// <summary>t8407 현재가 조회 결과 반영 — 오늘 일봉(서버 리스트 우선, 없으면 일봉 캐시) 갱신/추가.</summary>
        public void SetCheValueT8407(double _price, double _rate, double _open, double _High, double _Low, double _Volume, double _Value)
        {
            현재가 = _price;
            등락률 = _rate;
            시가 = _open;
            고가 = _High;
            저가 = _Low;
            거래량 = _Volume;
            거래대금 = _Value;
            시가총액 = 상장주식수 * _price;

            // Without an open price the day charts are left untouched, so a pre-market response
            // cannot create a bar of zeros.
            if (_open > 0)
            {
                lock (chartLock)
                {
                    if (serverDayList != null && serverDayList.Count > 0)
                    {
                        BongDay lastDay = serverDayList[serverDayList.Count - 1];
                        if (lastDay.날자.Date == DateTime.Today)
                        {
                            lastDay.시가 = _open;
                            lastDay.고가 = _High;
                            lastDay.저가 = _Low;
                            lastDay.종가 = _price;
                            lastDay.거래량 = _Volume;
                            lastDay.거래대금 = _Value;
                        }
                        // 휴장일(직전 봉 = 현재 시세)·미래 일자 봉 뒤에는 오늘 봉을 붙이지 않는다
                        else if (lastDay.날자.Date < DateTime.Today && !Is휴장잔존스냅(lastDay.시가, lastDay.고가, lastDay.저가, lastDay.종가, lastDay.거래량))
                        {
                            serverDayList.Add(new BongDay(DateTime.Today, _open, _High, _Low, _price, _Volume, 0, _Value, 0L, 0, 0, ""));
                        }
                    }
                    else if (cachedDayChart != null && cachedDayChart.Rows.Count > 0)
                    {
                        DataRow lastRow = cachedDayChart.Rows[cachedDayChart.Rows.Count - 1];
                        DateTime lastDate = lastRow["date"] is DateTime dt ? dt.Date : DateTime.MinValue;
                        if (lastDate == DateTime.Today)
                        {
                            lastRow["open"] = _open;
                            lastRow["high"] = _High;
                            lastRow["low"] = _Low;
                            lastRow["close"] = _price;
                            lastRow["jdiff_vol"] = _Volume;
                            lastRow["value"] = _Value;
                        }
                        else if (lastDate < DateTime.Today && !Is휴장잔존스냅(lastRow["open"] is double o ? o : 0, lastRow["high"] is double h ? h : 0, lastRow["low"] is double l ? l : 0, lastRow["close"] is double c ? c : 0, lastRow["jdiff_vol"] is double v ? v : 0))
                        {
                            DataRow row = cachedDayChart.NewRow();
                            row["date"] = DateTime.Today;
                            row["open"] = _open;
                            row["high"] = _High;
                            row["low"] = _Low;
                            row["close"] = _price;
                            row["jdiff_vol"] = _Volume;
                            row["value"] = _Value;
                            row["jongchk"] = 0L;
                            row["rate"] = 0d;
                            row["pricechk"] = 0;
                            row["ratevalue"] = 0d;
                            row["sign"] = "";
                            cachedDayChart.Rows.Add(row);
                        }
                    }
                }
            }

            Calc이동평균5일(_price);
        }

        /// <summary>주어진 OHLCV 가 현재 시세와 완전히 같으면 true (휴장일에 남은 직전 스냅샷).</summary>
        public bool Is휴장잔존스냅(double o, double h, double l, double c, double vol)
        {
            // Exact equality is intended: on a day the market is closed, the last bar repeats the
            // feed's stale values unchanged.
            return 시가 == o && 고가 == h && 저가 == l && 현재가 == c && 거래량 == vol;
        }

        /// <summary>일봉 캐시의 오늘 봉을 현재 시세로 갱신하거나, 없으면 오늘 봉을 추가.</summary>
        public void 캐시오늘봉백필()
        {
            // This waits until a price has arrived. The constructor's base-price default is still
            // positive, so it passes this check.
            if (현재가 <= 0) return;
            lock (chartLock)
            {
                if (cachedDayChart == null || cachedDayChart.Rows.Count == 0) return;
                DataRow lastRow = cachedDayChart.Rows[cachedDayChart.Rows.Count - 1];
                DateTime lastDate = lastRow["date"] is DateTime dt ? dt.Date : DateTime.MinValue;

                if (lastDate == DateTime.Today)
                {
                    if (거래량 <= 0) return;
                    double rowVol = lastRow["jdiff_vol"] is double v ? v : 0;
                    // Lower live cumulative volume means the cache is newer, so a stale feed
                    // cannot roll the row backward.
                    if (거래량 < rowVol) return;   // 캐시가 더 최신이면 유지
                    if (고가 > 0) lastRow["high"] = 고가;
                    if (저가 > 0) lastRow["low"] = 저가;
                    lastRow["close"] = 현재가;
                    lastRow["jdiff_vol"] = 거래량;
                    if (거래대금 > 0) lastRow["value"] = 거래대금;
                    lastRow["sjopen"] = 0d;
                    return;
                }

                if (시가 > 0)
                {
                    double rowOpen = lastRow["open"] is double o ? o : 0;
                    double rowHigh = lastRow["high"] is double h ? h : 0;
                    double rowLow = lastRow["low"] is double l ? l : 0;
                    double rowClose = lastRow["close"] is double c ? c : 0;
                    double rowVol = lastRow["jdiff_vol"] is double v ? v : 0;
                    // If the last row is exactly the current snapshot, the quote is a leftover
                    // from a closed day, and no today bar is added.
                    if (!Is휴장잔존스냅(rowOpen, rowHigh, rowLow, rowClose, rowVol))
                    {
                        DataRow row = cachedDayChart.NewRow();
                        row["date"] = DateTime.Today;
                        row["open"] = 시가;
                        row["high"] = 고가 > 0 ? 고가 : 현재가;
                        row["low"] = 저가 > 0 ? 저가 : 현재가;
                        row["close"] = 현재가;
                        row["jdiff_vol"] = 거래량;
                        row["value"] = 거래대금;
                        row["jongchk"] = 0L;
                        row["rate"] = 0d;
                        row["pricechk"] = 0;
                        row["ratevalue"] = 0d;
                        row["sign"] = "";
                        cachedDayChart.Rows.Add(row);
                    }
                }
            }
        }

        /// <summary>주봉(joogi=3)/월봉 캐시의 마지막 봉이 이번 주/월이면 현재 시세 반영. 이번 주/월 봉이 없으면 false.</summary>
        public bool 캐시주월봉백필(int joogi)
        {
            lock (chartLock)
            {
                DataTable table = joogi == 3 ? cachedWeekChart : cachedMonthChart;
                if (table == null || table.Rows.Count == 0) return false;
                DataRow lastRow = table.Rows[table.Rows.Count - 1];
                DateTime lastDate = lastRow["date"] is DateTime dt ? dt.Date : DateTime.MinValue;
                DateTime today = DateTime.Today;

                if (joogi == 3)
                {
                    int dow = (int)today.DayOfWeek;
                    // The Monday of this week, treating Sunday as the end of the week. Example:
                    // Sunday the 14th gives Monday the 8th.
                    DateTime monday = today.AddDays(dow == 0 ? -6 : -(dow - 1));
                    if (lastDate < monday) return false;
                }
                else if (lastDate.Year != today.Year || lastDate.Month != today.Month)
                {
                    return false;
                }

                // The period bar exists but there is no price to merge yet, so true is still
                // returned.
                if (현재가 <= 0) return true;

                double rowHigh = Convert.ToDouble(lastRow["high"]);
                double rowLow = Convert.ToDouble(lastRow["low"]);
                if (고가 > 0 && 고가 > rowHigh) lastRow["high"] = 고가;
                if (저가 > 0 && 저가 < rowLow) lastRow["low"] = 저가;
                lastRow["close"] = 현재가;

                if (joogi == 3)
                {
                    // Only the increase since the last merge is added to the period volume.
                    // Example: the saved value is 1,000, live volume is 1,500, and the row grows
                    // by 500. A drop below the saved value is ignored until it catches up.
                    if (거래량 > 0 && 거래량 >= cachedWeekSavedDayVol)
                    {
                        lastRow["jdiff_vol"] = Convert.ToDouble(lastRow["jdiff_vol"]) + (거래량 - cachedWeekSavedDayVol);
                        cachedWeekSavedDayVol = 거래량;
                    }
                    if (거래대금 > 0 && 거래대금 >= cachedWeekSavedDayValue)
                    {
                        lastRow["value"] = Convert.ToDouble(lastRow["value"]) + (거래대금 - cachedWeekSavedDayValue);
                        cachedWeekSavedDayValue = 거래대금;
                    }
                }
                else
                {
                    if (거래량 > 0 && 거래량 >= cachedMonthSavedDayVol)
                    {
                        lastRow["jdiff_vol"] = Convert.ToDouble(lastRow["jdiff_vol"]) + (거래량 - cachedMonthSavedDayVol);
                        cachedMonthSavedDayVol = 거래량;
                    }
                    if (거래대금 > 0 && 거래대금 >= cachedMonthSavedDayValue)
                    {
                        lastRow["value"] = Convert.ToDouble(lastRow["value"]) + (거래대금 - cachedMonthSavedDayValue);
                        cachedMonthSavedDayValue = 거래대금;
                    }
                }
                lastRow["sjopen"] = 0d;
            }
            return true;
        }

        private void Calc이동평균5일(double currentPrice)
        {
            // -1 means the sum of the prior 4 closes is unknown. Example: a sum of 40,000 and a
            // price of 10,500 give 10,100.
            if (최근4일종가합산 > -1)
                이동평균5일 = (최근4일종가합산 + currentPrice) / 5;
        }

        /// <summary>1분봉 하나 (라벨 시각 + OHLCV).</summary>
        public sealed class MinBar
        {
            public DateTime 시각;
            public double 시가, 고가, 저가, 종가, 거래량;
        }

        /// <summary>종목별 분봉 업로드 커서(처리 범위 끝). 업로드 성공 시 전진 → 재업로드 방지.</summary>
        private DateTime _minUploadedThrough = DateTime.MinValue;

        // ── 분봉 누적기 (SetCheValue 에서 체결 누적) ──
        // 정상 틱 스트림에서 1분봉을 틱마다 누적. 뷰어가 3/5/30분봉은 리샘플해 쓴다.
        // volume = Σ(체결량) → 차트의 Σjdiff_vol 합계와 일치.
        private static long _전역최근틱Ticks;               // 전 종목 공통 마지막 체결 수신 시각(Ticks)
        private readonly object _minBarLock = new object();
        private List<MinBar> _minBars;                  // 닫힌 봉 (시간순 오름차순)
        private MinBar _minCur;                         // 진행 중 봉 (아직 닫히지 않음)
        private double _minBaseCumVol = -1;             // 현재 봉 시작 시점 누적거래량
                                                        // → volume_i = cumVol_now - _minBaseCumVol.
        private double _minLastCumVol = -1;             // 마지막 누적거래량 (cumVol 하강 리셋 감지)
        private DateTime _minLiveStart = DateTime.MaxValue; // 라이브 체결로 직접 만든 첫 봉 라벨.
                                                             // 업로드 시 skipFirstLive 로 제외할 수 있다.
        private HashSet<DateTime> _min제외라벨;           // 재관측 경계 봉 라벨 — 업로드 대상에서 제외
        private bool _min재관측대기;                        // 다음 새 봉을 경계 봉으로 표시할지

        private DateTime _minInjectedThrough = DateTime.MinValue;  // 서버 t8452 백필 end — 백필 큐 권위 (캐시/디스크값은 참고용)

        /// <summary>전 종목 공통 마지막 체결 수신 시각.</summary>
        internal static DateTime 분봉전역최근틱 => new DateTime(Interlocked.Read(ref _전역최근틱Ticks));

        /// <summary>체결 1건을 1분봉에 누적. 라벨은 구간 끝 분(정각 체결은 그 분), 09:00~15:40 만.</summary>
        private void AccumulateMinuteBar(double price, double cumVol, string cheTime = null)
        {
            if (price <= 0) return;
            Interlocked.Exchange(ref _전역최근틱Ticks, DateTime.Now.Ticks);

            DateTime tickTime = DateTime.Now;
            if (cheTime != null && cheTime.Length >= 6
                && int.TryParse(cheTime.Substring(0, 2), out int hh) && hh >= 0 && hh < 24
                && int.TryParse(cheTime.Substring(2, 2), out int mm) && mm >= 0 && mm < 60
                && int.TryParse(cheTime.Substring(4, 2), out int ss) && ss >= 0 && ss < 60)
            {
                tickTime = new DateTime(tickTime.Year, tickTime.Month, tickTime.Day, hh, mm, ss);
            }

            TimeSpan timeOfDay = tickTime.TimeOfDay;
            // Only ticks from 09:00:00 up to but not including 15:40:00 build bars. Anything
            // outside that window is dropped after the global last-tick time has already been
            // updated.
            if (timeOfDay < new TimeSpan(9, 0, 0) || timeOfDay >= new TimeSpan(15, 40, 0)) return;

            DateTime minuteStart = new DateTime(tickTime.Year, tickTime.Month, tickTime.Day, tickTime.Hour, tickTime.Minute, 0);
            // The label is the end of the minute. A tick at 09:05:00 belongs to the 09:05 bar, and
            // a tick at 09:05:01 belongs to the 09:06 bar.
            DateTime label = tickTime.Second == 0 ? minuteStart : minuteStart.AddMinutes(1);

            lock (_minBarLock)
            {
                // 이미 닫힌 마지막 봉 구간의 늦은 체결 → 그 봉에 반영
                if (_minCur == null && _minBars != null && _minBars.Count > 0 && label <= _minBars[_minBars.Count - 1].시각)
                {
                    MinBar last = _minBars[_minBars.Count - 1];
                    // Volume is added only when the cumulative volume has grown since the last
                    // tick. If cumVol falls or repeats, or no earlier cumVol is known, nothing is
                    // added, so a reset feed cannot make the volume negative.
                    double addVol = cumVol > 0 && _minLastCumVol >= 0 && cumVol > _minLastCumVol ? cumVol - _minLastCumVol : 0;
                    if (cumVol > 0)
                    {
                        if (_minBaseCumVol < 0 || cumVol < _minBaseCumVol) _minBaseCumVol = cumVol;
                        _minLastCumVol = cumVol;
                    }
                    // The bar is replaced with a new instance rather than edited in place, so
                    // earlier Get분봉Snapshot copies, which share the MinBar references, keep their
                    // values.
                    _minBars[_minBars.Count - 1] = new MinBar
                    {
                        시각 = last.시각,
                        시가 = last.시가,
                        고가 = price > last.고가 ? price : last.고가,
                        저가 = price < last.저가 ? price : last.저가,
                        종가 = price,
                        거래량 = last.거래량 + addVol
                    };
                    return;
                }

                // A label that is equal to or older than the open bar falls through and updates
                // the open bar. Only a strictly later label closes the open bar and opens a new
                // one.
                if (_minCur == null || label > _minCur.시각)
                {
                    if (_minCur != null)
                    {
                        if (_minBars == null) _minBars = new List<MinBar>(400);
                        _minBars.Add(_minCur);
                        TrimMinBars();
                    }
                    // The new bar's base is the last cumulative volume seen, so its volume counts
                    // only trades after the previous tick. Example: the last cumVol is 10,000 and
                    // a tick arrives with 10,300, so this bar's volume is 300.
                    _minBaseCumVol = _minLastCumVol;
                    _minCur = new MinBar { 시각 = label, 시가 = price, 고가 = price, 저가 = price, 종가 = price, 거래량 = 0 };
                    // This is set only once, at the first bar built from live ticks. Inject서버분봉
                    // keeps server bars only before this label.
                    if (_minLiveStart == DateTime.MaxValue) _minLiveStart = label;
                    // After 분봉재관측시작, the first new bar is a boundary bar. Its volume base was
                    // cleared, so it is marked to be left out of uploads.
                    if (_min재관측대기)
                    {
                        if (_min제외라벨 == null) _min제외라벨 = new HashSet<DateTime>();
                        _min제외라벨.Add(label);
                        _min재관측대기 = false;
                    }
                }

                if (price > _minCur.고가) _minCur.고가 = price;
                if (price < _minCur.저가) _minCur.저가 = price;
                _minCur.종가 = price;
                if (cumVol > 0)
                {
                    // A base of -1, or a cumVol below the base (a feed reset), re-anchors the base
                    // at this tick. This keeps the bar volume at zero or above.
                    if (_minBaseCumVol < 0 || cumVol < _minBaseCumVol) _minBaseCumVol = cumVol;
                    _minLastCumVol = cumVol;
                    _minCur.거래량 = cumVol - _minBaseCumVol;
                }
            }
        }

        private void TrimMinBars()
        {
            // Trimming starts once there are more than 560 bars and cuts back to the newest 500.
            // This keeps the list from being rebuilt on every single bar.
            if (_minBars != null && _minBars.Count > 560)
                _minBars.RemoveRange(0, _minBars.Count - 500);
        }

        /// <summary>
        /// 서버 t8452 분봉을 기존 로컬 분봉에 병합. 첫 라이브 봉 이전의 서버분만 시간순으로 채택하고
        /// 그 마지막 라벨을 _minInjectedThrough 로 설정한다.
        /// </summary>
        public void Inject서버분봉(List<MinBar> serverBars)
        {
            if (serverBars == null || serverBars.Count == 0) return;
            lock (_minBarLock)
            {
                // Bars at or after the first live label stay local. If no live bar exists yet,
                // this is DateTime.MaxValue and every server bar is eligible.
                DateTime injectStart = _minLiveStart; // 실데이터 첫 라이브 봉부터 새 분봉 계산 루트로 시작

                // server bars: 과거 구간만 채택 (live 첫봉 이전)
                var merged = new List<MinBar>(serverBars.Count + 8);
                DateTime serverMaxLabel = DateTime.MinValue;
                foreach (var b in serverBars)
                {
                    // Only strictly increasing labels are kept, so duplicates and out-of-order
                    // server bars are dropped. This relies on serverBars arriving in ascending
                    // order.
                    if (b == null || b.시각 >= injectStart || b.시각 <= serverMaxLabel) continue;
                    merged.Add(b);
                    serverMaxLabel = b.시각;
                }
                // If there is no usable server bar, the local bars and the backfill boundary are
                // left untouched.
                if (merged.Count == 0) return;

                DateTime newInjEnd = serverMaxLabel;

                // 기존 live 봉 중 새 경계(_minLiveStart) 이후분만 append
                if (_minBars != null)
                {
                    foreach (var lb in _minBars)
                    {
                        // Local bars older than the first live label are discarded here and
                        // replaced by the server bars.
                        if (lb.시각 >= injectStart)
                            merged.Add(lb);
                    }
                }

                // The server bars come first and the live bars follow, so the list stays in
                // ascending order.
                _minBars = merged;

                // _minInjectedThrough 갱신 (정확한 백필 경계)
                if (newInjEnd > _minInjectedThrough)
                    _minInjectedThrough = newInjEnd;

                TrimMinBars();
            }
        }

        /// <summary>현재봉이 라벨 후 90초 넘게 갱신이 없으면(정지종목) 닫음.</summary>
        public void Close스테일분봉(DateTime now)
        {
            lock (_minBarLock)
            {
                // Because the label is the minute's end, 90 seconds past the label means no tick
                // has come for at least that long. The bar is closed so it can be uploaded even
                // when no further ticks arrive.
                if (_minCur == null || now < _minCur.시각.AddSeconds(90)) return;
                if (_minBars == null) _minBars = new List<MinBar>(400);
                _minBars.Add(_minCur);
                _minCur = null;
                TrimMinBars();
            }
        }

        /// <summary>재관측 시작 — 진행 중 봉과 다음 새 봉을 업로드 제외로 표시하고 누적거래량 기준을 초기화.</summary>
        public void 분봉재관측시작()
        {
            lock (_minBarLock)
            {
                // Calling this again while a previous restart is still waiting does nothing, so
                // the cleared volume base is not reset twice.
                if (_min재관측대기) return;
                if (_min제외라벨 != null)
                    _min제외라벨.RemoveWhere(t => t <= _minUploadedThrough);
                if (_minCur != null)
                {
                    if (_min제외라벨 == null) _min제외라벨 = new HashSet<DateTime>();
                    _min제외라벨.Add(_minCur.시각);
                }
                _min재관측대기 = true;
                // Clearing both bases makes the next cumVol anchor a fresh base. The following bar
                // then starts its volume at zero instead of taking a jump across the gap.
                _minBaseCumVol = -1;
                _minLastCumVol = -1;
            }
        }

        /// <summary>백필/업로드 경계 이후의 닫힌 봉 중 업로드할 봉 목록. 없으면 null. lastLabel 은 그 중 마지막 라벨.</summary>
        public List<MinBar> Get업로드대기분봉(bool skipFirstLive, out DateTime lastLabel)
        {
            lastLabel = DateTime.MinValue;
            lock (_minBarLock)
            {
                if (_minBars == null || _minBars.Count == 0) return null;
                List<MinBar> pending = null;
                foreach (var bar in _minBars)
                {
                    // A bar already covered by the server backfill or already uploaded is skipped.
                    // Only closed bars are scanned, never the open one.
                    if (bar.시각 <= _minInjectedThrough || bar.시각 <= _minUploadedThrough) continue;
                    // The first live bar may have started partway through its minute, so the
                    // caller can leave it out.
                    if (skipFirstLive && bar.시각 == _minLiveStart) continue;
                    if (_min제외라벨 != null && _min제외라벨.Contains(bar.시각)) continue;
                    if (pending == null) pending = new List<MinBar>();
                    pending.Add(bar);
                    if (bar.시각 > lastLabel) lastLabel = bar.시각;
                }
                return pending;
            }
        }

        /// <summary>업로드 성공 확정 — 커서 전진.</summary>
        public void Min업로드확정(DateTime through)
        {
            lock (_minBarLock)
            {
                // The cursor never moves backward, so an out-of-order confirmation cannot cause
                // bars to be uploaded again.
                if (through > _minUploadedThrough) _minUploadedThrough = through;
            }
        }

        /// <summary>분봉 복사본. 진행봉포함 시 진행 중 봉의 복사본도 끝에 붙인다.</summary>
        public List<MinBar> Get분봉Snapshot(bool 진행봉포함 = true)
        {
            lock (_minBarLock)
            {
                // The list is new, but the closed MinBar objects are shared. This is harmless
                // because the accumulator replaces closed bars rather than changing them.
                var snapshot = _minBars != null ? new List<MinBar>(_minBars) : new List<MinBar>();
                if (진행봉포함 && _minCur != null)
                {
                    // The open bar is still being changed under the lock, so it is copied field by
                    // field.
                    snapshot.Add(new MinBar
                    {
                        시각 = _minCur.시각,
                        시가 = _minCur.시가,
                        고가 = _minCur.고가,
                        저가 = _minCur.저가,
                        종가 = _minCur.종가,
                        거래량 = _minCur.거래량
                    });
                }
                return snapshot;
            }
        }
    }
}
