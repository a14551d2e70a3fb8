/*
 * Drives the broker session through XingApiClient: it connects, logs in, loads the stock master
 * and then chains the start-up queries that fill the shared stock dictionary with prices, margin
 * rates, NXT flags and index charts. EbestLogined(true) is raised only after the t8436 master
 * response arrives, while the failure, timeout and disconnect paths raise EbestLogined(false).
 * Most requests go through RawQuery objects built in InitQueries, whose answers return on
 * ReceiveData handlers. Requests for the second market wait 1.1 seconds on one-shot WinForms
 * timers. Chart, balance, fill and order traffic is relayed between Broker.Current and the static
 * events declared here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using XingApiLib;

namespace HEALER
{
    /// <summary>
    /// Holds all state in static fields, so there is one session per process. Each successful login
    /// replaces the client and rebuilds the queries bound to it.
    /// </summary>
    public static class ClassEbest
    {
        /// <summary>
        /// Every layout file is found by appending its file name to this path, so the trailing
        /// backslash is required.
        /// </summary>
        public const string RES_PATH = @"C:\LS_SEC\xingAPI\Res\";

        //--------------------------------------------------------------------------
        // XingApi 객체
        //--------------------------------------------------------------------------
        public static XingApiClient client;

        /// <summary>
        /// These query fields stay null until InitQueries runs after a successful login. GetT1857
        /// and GetJisuMinute check for null so that calls made before login are ignored.
        /// </summary>
        private static RawQuery XAQ8436 = null;               // t8436 종목마스터
        private static RawQuery XAQ_9945 = null;              // t9945 NXT 종목체크
        private static RawQuery XAQ1857 = null;               // t1857 조건검색
        /// <summary>
        /// A new timer is made on every KOSPI t1511 response, and the previous one is stopped and
        /// disposed first. Two quick KOSPI answers therefore leave only one pending KOSDAQ request.
        /// </summary>
        private static System.Windows.Forms.Timer tiKosdaq = null;  // 코스피 → 코스닥 t1511 체이닝 Timer
        // 지수 일봉 전용 쿼리
        private static RawQuery XAQ8429_KOSPI = null;
        private static RawQuery XAQ8429_KOSDAQ = null;
        /// <summary>
        /// Used by the same one-shot pattern in Xing8436_ReceiveData: KOSPI t8429 is sent at once
        /// and KOSDAQ 1.1 seconds later.
        /// </summary>
        private static System.Windows.Forms.Timer tiKosdaq8429 = null;  // 코스피 → 코스닥 t8429 체이닝 Timer
        //--------------------------------------------------------------------------
        // 지수 분봉 전용 쿼리 (t8409)
        //--------------------------------------------------------------------------
        private static RawQuery XAQ8409_KOSPI = null;
        private static RawQuery XAQ8409_KOSDAQ = null;
        /// <summary>
        /// The one-shot timer GetJisuMinute uses to delay the KOSDAQ t8409 request after the KOSPI
        /// one.
        /// </summary>
        private static System.Windows.Forms.Timer tiKosdaq8409 = null;

        // 지수 현재가 (t1511)
        private static RawQuery XAQ1511_KOSPI = null;
        private static RawQuery XAQ1511_KOSDAQ = null;

        // 지수 실시간 IJ_ 레이아웃
        private static ResLayout _layoutIJ = null;

        // 지수 현재값
        private static double _kospiJisu = 0;
        /// <summary>
        /// These four values hold the last known index level and change rate. Both the t1511
        /// answers and the IJ_ realtime handler overwrite them, and a value of zero means nothing
        /// has been received yet, which ReplayJisu relies on.
        /// </summary>
        private static double _kospiDrate = 0;
        private static double _kosdaqJisu = 0;
        private static double _kosdaqDrate = 0;

        /// <summary>
        /// Raised once per market: the bool argument is true for the KOSPI (001) series and false
        /// for KOSDAQ (301). The arrays are already in ascending time order.
        /// </summary>
        public static event MyDelegateJisuMinute EbestJisuMinuteUpdated;

        // 지수 UI 갱신 이벤트
        public static event MyDelegateJisu EbestJisuUpdated;
        // 로그인 이벤트에 대리자 넣어주기
        public static event MyDelegateLogin EbestLogined;
        // 차트 데이터 수신 이벤트에 대리자 넣어주기
        public static event MyDelegate8410 EbestChartReceive8410;
        public static event MyDelegate8412 EbestChartReceive8412;

        // 증권사 차트 결과(ChartItems)를 기존 이벤트로 전달
        private static void OnBrokerDailyChart(ChartItems ci)   { if (EbestChartReceive8410 != null) EbestChartReceive8410(ci); }
        private static void OnBrokerMinuteChart(ChartItems ci)  { if (EbestChartReceive8412 != null) EbestChartReceive8412(ci); }

        // 체결: payload 를 기존 RealChegyul 시그니처로 펼쳐 발화
        private static void OnBrokerChegyul(RealChegyul c) {
            // Only code, price, high, low and cumulative volume are passed on; any other
            // RealChegyul fields are not forwarded to EbestRealChegyul subscribers.
            if (EbestRealChegyul != null) EbestRealChegyul(c.종목코드, c.현재가, c.고가, c.저가, c.누적거래량);
        }

        // Broker.Current 이벤트 → 기존 이벤트 배선
        private static Broker _bridgedBroker = null;
        /// <summary>
        /// Skipped while no broker exists and made idempotent per broker, so handlers are never
        /// attached twice even across relogins; a new Broker.Current gets its own bridge.
        /// </summary>
        public static void WireBrokerEventBridge() {
            if (Broker.Current == null) return;
            if (_bridgedBroker == Broker.Current) return;
            Broker.Current.DailyChartReceived    += OnBrokerDailyChart;   // ← ClassEbest.EbestChartReceive8410
            Broker.Current.MinuteChartReceived   += OnBrokerMinuteChart;  // ← ClassEbest.EbestChartReceive8412
            Broker.Current.CashReceived          += OnBrokerCash;         // ← ClassEbest.ReceiveT22200Cash
            Broker.Current.HaveReceived          += OnBrokerHave;         // ← ClassEbest.ReceiveT0424Have
            Broker.Current.NoneReceived          += OnBrokerNone;         // ← ClassEbest.ReceiveT0425None
            Broker.Current.ChegyulReceived       += OnBrokerChegyul;      // ← ClassEbest.EbestRealChegyul
            // The same fill event also feeds AlarmOperation directly, so alarms run even if nobody
            // subscribes to EbestRealChegyul.
            Broker.Current.ChegyulReceived       += AlarmOperation.OnChegyul;
            // Recording the broker only after all handlers are attached is what makes the guard
            // above skip a second call for the same broker.
            _bridgedBroker = Broker.Current;
        }

        // 주문 경로 — MaemaeTime.eventSndOrd 구독, Broker.Current.SendOrder 로 중계
        private static bool _orderTriggerWired = false;
        /// <summary>
        /// Guarded by one flag for the whole process rather than per broker. OnSendOrder looks up
        /// Broker.Current at send time, so a single subscription to MaemaeTime.eventSndOrd survives
        /// broker changes.
        /// </summary>
        public static void WireOrderTrigger() {
            if (_orderTriggerWired) return;
            MaemaeTime.eventSndOrd += OnSendOrder;                    // → OnSendOrder → Broker.Current.SendOrder
            _orderTriggerWired = true;
        }

        // 실시간 체결
        public static event MyDelegateRealChegyul EbestRealChegyul;

        // 조건검색
        public static event MyDelegate1857 EbestReceive1857;

        //--------------------------------------------------------------------------
        // 실전서버 모의서버 구분값
        //--------------------------------------------------------------------------
        internal static bool isReal = false;
        //--------------------------------------------------------------------------
        // 종목리스트
        //--------------------------------------------------------------------------
        private static ConcurrentDictionary<string, JM> jmDic { get; set; } = GlobalValue.jmDic;

        //--------------------------------------------------------------------------
        // LS 조회제한 속도 구분
        //--------------------------------------------------------------------------
        static DateTime requestTime8410 = DateTime.Now.AddSeconds(-10);
        /// <summary>
        /// Both stamps start ten seconds in the past, so the first CheckRequestTime call for either
        /// chart type passes at once.
        /// </summary>
        static DateTime requestTime8412 = DateTime.Now.AddSeconds(-10);

        /// <summary>
        /// A single search-result table is shared by every t1857 call and handed to
        /// EbestReceive1857 subscribers as the same instance each time.
        /// </summary>
        static DataTable serchjmDt = TableHelper.CreateSerchJongmokTable();

        /// <summary>
        /// False from the start of each t1411 sweep until Request1411 has finished all five jkrate
        /// values.
        /// </summary>
        public static bool 증거금률조회완료 { get; private set; } = false;
        /// <summary>
        /// Set true by LoadServerDayAll only when the reference code's last server daily bar is
        /// dated today. It is false on an empty reply or an exception.
        /// </summary>
        public static bool 서버일봉정상 = false;
        static ClassEbest()
        {
            // The default view sorts condition-search results by the rate column in descending
            // order, so any view bound to the table shows the highest rate first.
            serchjmDt.DefaultView.Sort = "rate DESC";
        }

        /// <summary>
        /// 세션(client)과 연동된 요청 경로 초기화 — 응답 라우팅·쿼리 생성·핸들러 등록.
        /// 로그인 성공 직후 호출.
        /// </summary>
        private static void InitQueries()
        {
            // — 응답 라우팅
            client.OnReceiveData += (s, e) => { RawQuery.DispatchResponse(e.Packet, e.RawData); };
            // Together with the OnReceiveData line above, these three lambdas forward every data,
            // release and message callback of this client into RawQuery's static dispatch. Without
            // them no RawQuery created below would ever receive a response.
            client.OnReleaseData += (s, reqId) => { RawQuery.DispatchRelease(reqId); };
            client.OnMessage += (s, e) => { RawQuery.DispatchMessage(e.RequestID, e.MsgCode, e.Message, e.IsError); };

            // Link data from an external program is only acted on when GlobalSetting.isFromHts is
            // set; see Client_OnReceiveLinkData.
            client.OnReceiveLinkData += Client_OnReceiveLinkData;

            // InitQueries runs on each successful login against the new client, so these queries
            // and the handlers below are bound to that client and not to one already disposed.
            XAQ8436 = new RawQuery(client); XAQ_9945 = new RawQuery(client); XAQ1857 = new RawQuery(client);
            XAQ8436.ResFileName = RES_PATH + "t8436.res";
            // t8436 input is fixed once here with gubun 0, and every later Request reuses it
            // unchanged.
            XAQ8436.SetFieldData("t8436InBlock", "gubun", 0, "0");
            XAQ8436.ReceiveData += Xing8436_ReceiveData;
            XAQ1857.ResFileName = RES_PATH + "t1857.res";
            XAQ1857.ReceiveData += XAQ1857_ReceiveData;
            // The t1857 flags are fixed once; GetT1857 only changes query_index per search.
            XAQ1857.SetFieldData("t1857InBlock", "sRealFlag", 0, "0");
            XAQ1857.SetFieldData("t1857InBlock", "sSearchFlag", 0, "F");
            // The broker's chart and realtime queries are set up on this client before
            // WireBrokerEventBridge. That call does nothing while Broker.Current is null or
            // already bridged.
            LsBroker.Instance.InitChartQueries(client);
            LsBroker.Instance.InitRealtime(client);
            WireBrokerEventBridge();
            // 지수 일봉 전용 쿼리 — t8429 KOSPI/KOSDAQ
            XAQ8429_KOSPI = new RawQuery(client);
            // KOSPI and KOSDAQ each get their own RawQuery on the same layout file. Each response
            // therefore arrives at a handler that already knows its market.
            XAQ8429_KOSPI.ResFileName = RES_PATH + "t8429.res";
            XAQ8429_KOSPI.ReceiveData += XAQ8429_KOSPI_ReceiveData;
            XAQ8429_KOSPI.DropSupersededResponses = true;  // 같은 TR 신규 요청 시 미도달 구응답 폐기
            XAQ8429_KOSDAQ = new RawQuery(client);
            XAQ8429_KOSDAQ.ResFileName = RES_PATH + "t8429.res";
            XAQ8429_KOSDAQ.ReceiveData += XAQ8429_KOSDAQ_ReceiveData;
            XAQ8429_KOSDAQ.DropSupersededResponses = true;
            // 지수 분봉 전용 쿼리 — t8409 KOSPI/KOSDAQ
            XAQ8409_KOSPI = new RawQuery(client);
            XAQ8409_KOSPI.ResFileName = RES_PATH + "t8409.res";
            XAQ8409_KOSPI.ReceiveData += XAQ8409_KOSPI_ReceiveData;
            XAQ8409_KOSPI.DropSupersededResponses = true;
            XAQ8409_KOSDAQ = new RawQuery(client);
            XAQ8409_KOSDAQ.ResFileName = RES_PATH + "t8409.res";
            XAQ8409_KOSDAQ.ReceiveData += XAQ8409_KOSDAQ_ReceiveData;
            XAQ8409_KOSDAQ.DropSupersededResponses = true;
            // 지수 실시간 IJ_ 레이아웃
            _layoutIJ = ResParser.Load(RES_PATH + "IJ_.res");
            // 지수 현재가 t1511 KOSPI/KOSDAQ
            XAQ1511_KOSPI = new RawQuery(client);
            // The t1511 queries do not set DropSupersededResponses, unlike the chart queries
            // above.
            XAQ1511_KOSPI.ResFileName = RES_PATH + "t1511.res";
            XAQ1511_KOSPI.ReceiveData += XAQ1511_KOSPI_ReceiveData;
            XAQ1511_KOSDAQ = new RawQuery(client);
            XAQ1511_KOSDAQ.ResFileName = RES_PATH + "t1511.res";
            XAQ1511_KOSDAQ.ReceiveData += XAQ1511_KOSDAQ_ReceiveData;
            // Order realtime and order queries are set up last, after the broker bridge, and both
            // only act when Broker.Current is an LsBroker.
            주문실시간초기화();
            InitOrder();
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// 실시간 수신 데이터에서 필드 사이의 속성 구분 바이트를 제거해 레이아웃 순서의 레코드로 만든다.
        /// </summary>
        internal static byte[] StripRealAttrSeparators(ResLayout layout, byte[] rawData)
        {
            // Null input passes through unchanged. Only the first output block is used, so the
            // realtime packet is assumed to carry one record.
            if (layout == null || rawData == null)
                return rawData;

            ResBlockDef block = layout.OutputBlocks.FirstOrDefault();
            if (block == null || block.Fields.Count == 0)
                return rawData;

            // The raw packet has one attribute byte after each field. Example: fields of 4 and 2
            // bytes give RecordSize 6 and expected 8, and at least 7 bytes are accepted because
            // the trailing separator after the last field may be missing.
            int expected = block.RecordSize + block.Fields.Count;
            if (rawData.Length < expected - 1)
            {
                MyLog.WriteNetLog($"[StripRealAttrSeparators] {layout.TrCode} rawData 길이 부족: 실제={rawData.Length}, 예상>={expected - 1}");
                return null;
            }

            // Continuing that example: bytes 0 to 3 are copied to 0 to 3, byte 4 is skipped, and
            // bytes 5 to 6 become 4 to 5. The result is exactly RecordSize long, and field offsets
            // from the layout then line up with it.
            byte[] stripped = new byte[block.RecordSize];
            int srcPos = 0;
            int dstPos = 0;
            foreach (ResFieldDef field in block.Fields)
            {
                // A field that runs past the end of the raw data makes the whole record unusable,
                // so null is returned instead of a partial copy.
                if (srcPos + field.ByteSize > rawData.Length)
                {
                    MyLog.WriteNetLog($"[StripRealAttrSeparators] {layout.TrCode} 필드 '{field.Name}' 읽기 실패 srcPos={srcPos} byteSize={field.ByteSize} rawLen={rawData.Length}");
                    return null;
                }
                Array.Copy(rawData, srcPos, stripped, dstPos, field.ByteSize);
                srcPos += field.ByteSize + 1;
                dstPos += field.ByteSize;
            }
            return stripped;
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// 실시간 수신 공용 필드 읽기 — layout + raw 로 출력 블록 필드를 읽는다.
        /// </summary>
        internal static string RealGetField(ResLayout layout, byte[] rawData, string fieldName)
        {
            // Searches every non-input block for the field name and reads at the field's layout
            // offset. The data passed in must already be stripped by StripRealAttrSeparators, or
            // the offsets will not match. A missing field or one out of range yields an empty
            // string.
            if (layout == null || rawData == null)
                return "";

            foreach (ResBlockDef block in layout.Blocks)
            {
                if (!block.IsInput && block.FieldMap.TryGetValue(fieldName, out ResFieldDef field))
                {
                    if (field.Offset + field.ByteSize > rawData.Length)
                        return "";
                    return RealDataHelper.Rs(rawData, field.Offset, field.ByteSize);
                }
            }
            return "";
        }

        internal static double RealGetDouble(ResLayout layout, byte[] rawData, string fieldName)
        {
            // An empty or unparsable field gives 0 here, because TryParse sets the out value to 0
            // on failure.
            double.TryParse(RealGetField(layout, rawData, fieldName), out double value);
            return value;
        }

        internal static long RealGetLong(ResLayout layout, byte[] rawData, string fieldName)
        {
            long.TryParse(RealGetField(layout, rawData, fieldName), out long value);
            return value;
        }

        //--------------------------------------------------------------------------
        // 지수조회 (t1511 코스피 → 1.1초 후 코스닥)
        //--------------------------------------------------------------------------
        public static void GetJisu()
        {
            // Only the KOSPI query (001) is sent here. KOSDAQ (301) is chained from the KOSPI
            // response handler after a 1.1-second delay.
            XAQ1511_KOSPI.SetFieldData("t1511InBlock", "upcode", 0, "001");
            int reqId = XAQ1511_KOSPI.Request(false);
            MyLog.WriteNetLog($"[지수] GetJisu(t1511 코스피) 요청 result={reqId}" + (reqId < 0 ? " ★요청실패(거부/한도)" : ""));
        }

        private static void XAQ1511_KOSPI_ReceiveData(string szTrCode)
        {
            string jisu = XAQ1511_KOSPI.GetFieldData("t1511OutBlock", "pricejisu", 0).Trim();
            string drate = XAQ1511_KOSPI.GetFieldData("t1511OutBlock", "diffjisu", 0).Trim();
            string sign = XAQ1511_KOSPI.GetFieldData("t1511OutBlock", "sign", 0).Trim();
            double.TryParse(jisu, out _kospiJisu);
            double.TryParse(drate, out _kospiDrate);
            // The server may send the level and change without a decimal point, 100 times too
            // large. Example: 265012 is above 10000 and becomes 2650.12, and a change of 152
            // becomes 1.52.
            if (_kospiJisu > 10000) _kospiJisu /= 100;
            if (Math.Abs(_kospiDrate) > 100) _kospiDrate /= 100;
            // 하한/하락 (실시간 IJ_ 와 같게)
            if (sign == "4" || sign == "5") _kospiDrate = -Math.Abs(_kospiDrate);

            // Any pending KOSDAQ timer from an earlier KOSPI response is thrown away, so only one
            // KOSDAQ request follows.
            if (tiKosdaq != null) { tiKosdaq.Stop(); tiKosdaq.Dispose(); }
            tiKosdaq = new System.Windows.Forms.Timer { Interval = 1100 };  // LS 조회제한 안전 마진
            tiKosdaq.Tick += (s, e) =>
            {
                // Stopping and disposing inside Tick makes the timer fire once; without this it
                // would resend KOSDAQ every 1.1 seconds.
                tiKosdaq.Stop();
                tiKosdaq.Dispose();
                XAQ1511_KOSDAQ.SetFieldData("t1511InBlock", "upcode", 0, "301");
                XAQ1511_KOSDAQ.Request(false);
            };
            tiKosdaq.Start();
        }

        private static void XAQ1511_KOSDAQ_ReceiveData(string szTrCode)
        {
            string jisu = XAQ1511_KOSDAQ.GetFieldData("t1511OutBlock", "pricejisu", 0).Trim();
            string drate = XAQ1511_KOSDAQ.GetFieldData("t1511OutBlock", "diffjisu", 0).Trim();
            string sign = XAQ1511_KOSDAQ.GetFieldData("t1511OutBlock", "sign", 0).Trim();
            double.TryParse(jisu, out _kosdaqJisu);
            double.TryParse(drate, out _kosdaqDrate);
            if (_kosdaqJisu > 10000) _kosdaqJisu /= 100;
            if (Math.Abs(_kosdaqDrate) > 100) _kosdaqDrate /= 100;
            if (sign == "4" || sign == "5") _kosdaqDrate = -Math.Abs(_kosdaqDrate);

            // The UI event is raised only after KOSDAQ arrives, so both markets are shown together
            // on the first update.
            FireJisuEvent();

            // 지수 실시간 등록: 코스피 / 코스닥
            client.AdviseReal("IJ_", "001");
            client.AdviseReal("IJ_", "301");
        }

        //--------------------------------------------------------------------------
        /// <summary>
        /// 실시간 지수 수신 (IJ_) — szKey: upcode(001/301)
        /// </summary>
        public static void Handle_IJ(byte[] raw, string szKey)
        {
            // Empty packets and packets the layout cannot strip are dropped without touching the
            // stored index values.
            if (raw == null || raw.Length == 0) return;

            byte[] data = StripRealAttrSeparators(_layoutIJ, raw);
            if (data == null) return;
            // The realtime key normally gives the upcode; the record's own upcode field is read
            // only when the key is empty.
            string upcode = szKey;
            if (string.IsNullOrEmpty(upcode))
                upcode = RealGetField(_layoutIJ, data, "upcode");

            string jisuStr = RealGetField(_layoutIJ, data, "jisu").Trim();
            string drateStr = RealGetField(_layoutIJ, data, "drate").Trim();
            string sign = RealGetField(_layoutIJ, data, "sign").Trim();
            string openStr = RealGetField(_layoutIJ, data, "openjisu").Trim();
            string highStr = RealGetField(_layoutIJ, data, "highjisu").Trim();
            string lowStr = RealGetField(_layoutIJ, data, "lowjisu").Trim();

            double.TryParse(jisuStr, out double jisu);
            // A zero or unparsable index level is treated as no data and nothing is updated or
            // raised.
            if (jisu == 0) return;
            double.TryParse(drateStr, out double drate);
            double.TryParse(openStr, out double open);
            double.TryParse(highStr, out double high);
            double.TryParse(lowStr, out double low);

            // 소수점 없는 값은 100배 정수
            if (!jisuStr.Contains(".") && jisu != 0) jisu /= 100;
            // As with the index level on the line above, each value is divided by 100 only when
            // its text has no decimal point and it is nonzero. Example: "152" becomes 1.52, while
            // "1.52" is kept as is.
            if (!drateStr.Contains(".") && drate != 0) drate /= 100;
            if (!openStr.Contains(".") && open != 0) open /= 100;
            if (!highStr.Contains(".") && high != 0) high /= 100;
            if (!lowStr.Contains(".") && low != 0) low /= 100;

            // 하한/하락
            if (sign == "4" || sign == "5")
                drate = -Math.Abs(drate);

            // Only upcodes 001 and 301 update the stored values and today's candle in GlobalChart.
            // Any other code still raises the event, but with the old values.
            if (upcode == "001")
            {
                _kospiJisu = jisu;
                _kospiDrate = drate;
                GlobalChart.UpdateTodayKospi(open, high, low, jisu);
            }
            else if (upcode == "301")
            {
                _kosdaqJisu = jisu;
                _kosdaqDrate = drate;
                GlobalChart.UpdateTodayKosdaq(open, high, low, jisu);
            }

            FireJisuEvent();
        }

        private static void FireJisuEvent()
        {
            // Example: 2650.12 and -1.52 become "2,650.12" and "-1.52". A change of exactly 0 gets
            // a plus sign and shows as "+0.00".
            string kospiJisu = _kospiJisu.ToString("#,##0.00");
            string kospiDrate = (_kospiDrate >= 0 ? "+" : "") + _kospiDrate.ToString("0.00");
            string kosdaqJisu = _kosdaqJisu.ToString("#,##0.00");
            string kosdaqDrate = (_kosdaqDrate >= 0 ? "+" : "") + _kosdaqDrate.ToString("0.00");
            EbestJisuUpdated?.Invoke(kospiJisu, kospiDrate, kosdaqJisu, kosdaqDrate);
        }

        public static void ReplayJisu()
        {
            // Re-sends the last values to new subscribers, but only once at least one market has a
            // level; before any data it stays silent.
            if (_kospiJisu > 0 || _kosdaqJisu > 0)
                FireJisuEvent();
        }

        //--------------------------------------------------------------------------
        // API 서버 로그인
        //--------------------------------------------------------------------------
        public static void Disconnect()
        {
            // Does nothing when there is no client or it is no longer connected, so a dropped
            // session keeps its client object until the next connect replaces it.
            if (client != null && client.IsConnected())
            {
                // Unhooking first keeps a manual disconnect from reaching Client_Disconnected,
                // which would report a logout and start LsAutoRelogin.
                client.OnDisconnected -= Client_Disconnected;  // 수동 disconnect는 재로그인 트리거 제외
                client.Disconnect();   // 세션 종료
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// The lock guards isLoginHandled and the timeout timer together. Both the XM_LOGIN
        /// callback thread and the timer thread can race to finish the same login attempt.
        /// </summary>
        private static readonly object objLoginTimeout = new object();
        private static System.Threading.Timer tiLoginTimeout = null;
        /// <summary>
        /// Starts as true, so TryClaimLoginHandle returns false when no login is in progress.
        /// </summary>
        private static bool isLoginHandled = true;           // true = 로그인 결과 처리 완료 또는 미진행
        /// <summary>
        /// Holds the t8436 request id while the stock master is pending and -1 otherwise.
        /// Login_OnTimeout only acts on a timeout with this exact id.
        /// </summary>
        private static int _t8436ReqId = -1;

        /// <summary>로그인 결과 처리 플래그 세팅 + 60초 타임아웃 Timer 시작.
        /// XM_LOGIN 콜백 또는 타임아웃 중 먼저 도착한 쪽이 실제 처리를 수행.</summary>
        private static void StartLoginTimeout()
        {
            lock (objLoginTimeout)
            {
                // Clearing the flag opens a new attempt, and any timer left from an earlier
                // attempt is disposed so it cannot end this one.
                isLoginHandled = false;
                if (tiLoginTimeout != null)
                {
                    tiLoginTimeout.Dispose();
                    tiLoginTimeout = null;
                }
                // Fires once after 60 seconds and never repeats, because the period is
                // Timeout.Infinite.
                tiLoginTimeout = new System.Threading.Timer(OnLoginTimeout, null, 60_000, Timeout.Infinite);
            }
        }

        /// <summary>처리 권한 획득. true를 받은 쪽이 실행, false를 받은 쪽은 무시.</summary>
        private static bool TryClaimLoginHandle()
        {
            lock (objLoginTimeout)
            {
                // Only the first caller after StartLoginTimeout gets true, and it also disposes
                // the timer. Example: if XM_LOGIN arrives at 59 seconds, the timer callback at 60
                // seconds sees the flag set and returns.
                if (isLoginHandled) return false;
                isLoginHandled = true;
                if (tiLoginTimeout != null) { tiLoginTimeout.Dispose(); tiLoginTimeout = null; }
                return true;
            }
        }

        /// <summary>60초 타임아웃 콜백. isLoginHandled가 false일 때만 실제 실행.</summary>
        private static void OnLoginTimeout(object state)
        {
            // Losing the claim means the login callback already handled this attempt, so no second
            // failure is reported.
            if (!TryClaimLoginHandle()) return;
            MyLog.AddLogMM("[LS로그인] XM_LOGIN 60초 무응답 타임아웃 — 로그인 실패 처리");
            EbestLogined?.Invoke(false);
        }

        /// <summary>t8436 종목마스터 쿼리 무응답 시 호출. 로그인 실패 처리.</summary>
        private static void Login_OnTimeout(object sender, int reqId)
        {
            // Timeouts of unrelated requests on the same client are ignored; only the pending
            // t8436 request fails the login.
            if (_t8436ReqId >= 0 && reqId == _t8436ReqId)
            {
                _t8436ReqId = -1;
                // Detaching the handler makes sure a late t8436 answer cannot finish the login
                // after failure has been reported.
                XAQ8436.ReceiveData -= Xing8436_ReceiveData;
                MyLog.AddLogMM("[LS로그인] t8436 종목마스터 무응답 타임아웃 — 로그인 실패 처리");
                MyLog.WriteNetLog("[LS로그인] t8436 종목마스터 무응답 타임아웃 — 로그인 실패 처리");
                EbestLogined?.Invoke(false);
            }
        }

        /// <summary>
        /// Set on every TryEbestLogin call and also read later by ClassEbest_Login, so it applies
        /// to the callback of the same attempt.
        /// </summary>
        static bool _silentLogin = false;  // 백그라운드 자동재연결 모드 — 팝업 없이 성공/실패만 보고
        public static string TryEbestLogin(bool _isReal, string _LSid, string _LSpw, string _LScerpw, bool silent = false)
        {
            _silentLogin = silent;
            try
            {
                // 서버 연결
                if (TryEbestConnectServer(_isReal))
                {
                    // The real or demo choice is stored only after the connection succeeds; a
                    // failed connect keeps the previous value.
                    isReal = _isReal;
                    // These handlers are attached to the client just created by
                    // TryEbestConnectServer, so each attempt attaches them once to a fresh client.
                    client.OnLogin += ClassEbest_Login;
                    client.OnTimeout += Login_OnTimeout;   // 무응답 타임아웃 핸들러 등록
                    StartLoginTimeout();   // 60초 타임아웃 Timer 시작 + 결과 처리 플래그 초기화
                    // 결과는 client.OnLogin(ClassEbest_Login) 으로 수신. false 리턴 = 동기 실패.
                    if (!client.Login(_LSid, _LSpw, _LScerpw, 1, string.IsNullOrEmpty(_LScerpw)))
                    {
                        // A synchronous failure claims the attempt at once, which also stops the
                        // 60-second timer.
                        TryClaimLoginHandle();
                        string errMsg = client.GetLastErrorMessage();
                        MyLog.AddLogMM("[LS로그인] 동기 실패: " + errMsg);
                        // silent(자동재연결) 경로에선 메시지박스 보류
                        if (!_silentLogin)
                        {
                            // A temporary TopMost form is used as the owner so the message box
                            // shows above other windows; it is disposed right after the box
                            // closes.
                            using (Form f = new Form() { TopMost = true })
                            {
                                MessageBox.Show(f, "[로그인] 에러: " + errMsg, "LS증권 로그인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                        // The synchronous failure returns the client's last error text to the
                        // caller after raising the failure event.
                        EbestLogined?.Invoke(false);
                        return errMsg;
                    }
                }
                else
                {
                    MyLog.AddLogMM("[LS로그인] 서버 접속 실패");
                    if (!_silentLogin)
                    {
                        using (Form f = new Form() { TopMost = true })
                        {
                            MessageBox.Show(f, "[로그인] LS 서버 접속에 실패했습니다. 네트워크/서버 상태를 확인 후 다시 시도하세요.", "LS증권 로그인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    EbestLogined?.Invoke(false);
                    return "서버 접속 실패";
                }

                // This return only means the request was sent. The real outcome arrives later
                // through EbestLogined from the login callback or one of the timeouts.
                return "로그인 정상 시도";
            }
            catch (Exception ex)
            {
                // Claiming here cancels the 60-second timer, so an exception does not also produce
                // a timeout report.
                TryClaimLoginHandle();
                MyLog.AddLogMM($"[LS로그인] TryEbestLogin 예외: {ex}");
                if (!_silentLogin)
                {
                    using (Form f = new Form() { TopMost = true })
                    {
                        MessageBox.Show(f, "[로그인] 예외 발생: " + ex.Message, "LS증권 로그인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                EbestLogined?.Invoke(false);
                return "로그인 예외: " + ex.Message;
            }
        }

        private static bool TryEbestConnectServer(bool _isReal)
        {
            // Any previous client is torn down without triggering relogin, then replaced; a failed
            // connect still leaves the new client in the field.
            if (client != null)
            {
                client.OnDisconnected -= Client_Disconnected;  // 수동 disconnect는 재로그인 트리거 제외
                client.Disconnect();
                client.Dispose();
                client = null;
            }

            client = new XingApiClient();
            bool isConnect = false;
            // Both servers use port 20001 with the same timeout argument; only the host depends on
            // the real or demo choice.
            if (_isReal)
                isConnect = client.Connect("api.ls-sec.co.kr", 20001, 10000);   // 실서버 XingAPI
            else
                isConnect = client.Connect("demo.ls-sec.co.kr", 20001, 10000);  // 모의서버 XingAPI
            // The disconnect handler is attached only to a connected client, so a failed connect
            // never triggers relogin logic.
            if (isConnect)
                client.OnDisconnected += Client_Disconnected;  // 세션 절단 감지
            return isConnect;
        }

        /// <summary>로그인 결과 처리 핸들러</summary>
        private static void ClassEbest_Login(object sender, LoginEventArgs e)
        {
            // Detached before anything else, so a second callback on this client cannot run the
            // handler again.
            client.OnLogin -= ClassEbest_Login;

            // A callback that loses the claim came after the 60-second timeout or another handled
            // path, and it only writes a log line.
            if (!TryClaimLoginHandle())
            {
                MyLog.AddLogMM("[LS로그인] 타임아웃 처리 후 늦은 XM_LOGIN 콜백 수신 — 무시 Code=" + e.Code);
                return;
            }

            // 로그인 성공
            if (e.Code == "0000")
            {
                // 요청 경로 초기화(쿼리·핸들러 연결)
                InitQueries();

                // 계좌 목록과 계좌명
                Boyoo.계좌리스트.Clear();
                // Both account collections are rebuilt from scratch each login. Blank account
                // numbers are skipped, and an account whose name lookup throws is listed without
                // an entry in the name map.
                Boyoo.계좌명맵.Clear();
                foreach (string acct in client.GetAccountList())
                {
                    if (!string.IsNullOrEmpty(acct))
                    {
                        Boyoo.계좌리스트.Add(acct);
                        try
                        {
                            Boyoo.계좌명맵[acct] = (client.GetAccountName(acct) ?? "").Trim();
                        }
                        catch { /* 계좌명 조회 실패 시 계좌번호만 사용 */ }
                    }
                }

                // Success is not reported here; EbestLogined(true) waits for the t8436 response in
                // Xing8436_ReceiveData.
                GetJmMaster(); // 비동기식
                return;
            }

            MyLog.AddLogMM("[LS로그인] 콜백 실패 Code=" + e.Code + " " + e.Message);
            if (!_silentLogin)
            {
                using (Form f = new Form() { TopMost = true })
                {
                    MessageBox.Show(f, $"로그인 실패\n\nCode: {e.Code}\n{e.Message}", "LS증권 로그인", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            EbestLogined?.Invoke(false);
        }

        private static void Client_Disconnected(object sender, EventArgs e)
        {
            // A disconnect during a pending login closes that attempt, and clearing the t8436 id
            // stops a later timeout from reporting a second failure.
            TryClaimLoginHandle();        // 60초 타임아웃 Timer 해제 + 처리 플래그(로그인 미처리 상태에서 끊긴 경우)
            _t8436ReqId = -1;
            MyLog.AddLogMM("[LS연결] XM_DISCONNECT 수신 — 세션 절단");
            MyLog.WriteNetLog("[LS연결] XM_DISCONNECT 수신 — 세션 절단");
            EbestLogined?.Invoke(false);  // UI: 로그인 상태 해제
            // Every disconnect that reaches this handler is passed to LsAutoRelogin; manual
            // disconnects never get here because they unhook first.
            LsAutoRelogin.OnSessionLost("XM_DISCONNECT");
        }

        private static void Client_OnReceiveLinkData(object sender, LINKDATA_RECV_MSG linkMsg)
        {
            // LS HTS 등 외부 프로그램에서 종목 연동 시 해당 종목을 선정한다.
            string linkName = linkMsg.sLinkName?.Trim() ?? "";
            // Null link name or data become empty strings, so the checks below never throw on
            // missing values.
            string linkData = linkMsg.sLinkData?.Trim() ?? "";

            if (!GlobalSetting.isFromHts) return;

            // Only the &STOCK_CODE link with at least six characters is used, and only its first
            // six characters are taken as the code.
            if (linkName == "&STOCK_CODE" && linkData.Length >= 6)
            {
                string shcode = linkData.Substring(0, 6);
                // UI 스레드에서 실행 보장
                Form mainForm = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f is FrmMain);
                // The selection is sent to the main form's UI thread with BeginInvoke when its
                // handle exists; otherwise it runs on the callback's thread.
                if (mainForm != null && mainForm.IsHandleCreated)
                    mainForm.BeginInvoke((Action)(() => GlobalCurrent.종목선정(shcode)));
                else
                    GlobalCurrent.종목선정(shcode);  // 폼 미생성 fallback
            }
        }
        // 1. 종목마스터
        //--------------------------------------------------------------------------
        public static void GetJmMaster()
        {
            // A negative request id means the request was refused at once, so the login fails now
            // instead of waiting for a timeout.
            int reqId = XAQ8436.Request(false);
            if (reqId < 0)
            {
                // 요청 무효/거부 — 로그인 실패 처리
                XAQ8436.ReceiveData -= Xing8436_ReceiveData;
                MyLog.AddLogMM($"[LS로그인] T8436 종목마스터 요청 실패({reqId}) — 로그인 실패 처리");
                EbestLogined?.Invoke(false);
            }
            else
                _t8436ReqId = reqId;
        }

        private static void Xing8436_ReceiveData(string szTrCode)
        {
            // 종목마스터 수신 완료 → 구독 해제 + 타임아웃 해제
            _t8436ReqId = -1;
            // The handler is removed on the first response, so the stock master is processed once
            // per login; the next login attaches it again in InitQueries.
            XAQ8436.ReceiveData -= Xing8436_ReceiveData;

            int nCount = XAQ8436.GetBlockCount("t8436OutBlock");
            // Rows with a nonzero etfgubun or a spac_gubun other than N are skipped entirely, so
            // ETFs and SPACs never enter the dictionary or get realtime subscriptions.
            if (nCount > 0)
            {
                for (int i = 0; i < nCount; i++)
                {
                    string shcode = XAQ8436.GetFieldData("t8436OutBlock", "shcode", i);
                    string jmName = XAQ8436.GetFieldData("t8436OutBlock", "hname", i).Trim();
                    string gubun = XAQ8436.GetFieldData("t8436OutBlock", "gubun", i);
                    double.TryParse(XAQ8436.GetFieldData("t8436OutBlock", "recprice", i), out double price);
                    double.TryParse(XAQ8436.GetFieldData("t8436OutBlock", "uplmtprice", i), out double uplmtprice);
                    double.TryParse(XAQ8436.GetFieldData("t8436OutBlock", "dnlmtprice", i), out double dnlmtprice);
                    string etfGubun = XAQ8436.GetFieldData("t8436OutBlock", "etfgubun", i).Trim();
                    string spacGubun = XAQ8436.GetFieldData("t8436OutBlock", "spac_gubun", i).Trim();

                    // ETF·스팩 제외
                    if (etfGubun == "0" && spacGubun == "N")
                    {
                        GlobalCurrent.종목넣기(shcode, jmName, gubun, price, uplmtprice, dnlmtprice);
                        // 신규 등록이 아니면 기존 종목의 기준가/상한가/하한가 갱신
                        var refJm = GlobalValue.AddJm(shcode, jmName, gubun, etfGubun, price, uplmtprice, dnlmtprice);
                        // AddJm returns null for an existing code. In that case the stored entry
                        // only has its base, upper and lower limit prices refreshed, and it is
                        // then subscribed like a new one.
                        if (refJm == null && GlobalValue.jmDic.TryGetValue(shcode, out var existJm))
                        { existJm.기준가 = price; existJm.상한가 = uplmtprice; existJm.하한가 = dnlmtprice; refJm = existJm; }
                        if (refJm != null) Broker.Current?.SubscribeReal(refJm.종목코드);  // 종목별 실시간 구독
                    }
                }
            }
            (Broker.Current as LsBroker)?.SubscribeRealVI();  // VI 발동/해제 실시간
            // Start-up order after the master: price seeding and margin sweep start, relogin is
            // armed, and only then is success reported. Subscribers therefore see a filled
            // dictionary.
            멀티현재가받기시작();
            증거금률받기시작();
            LsAutoRelogin.Arm();
            EbestLogined?.Invoke(true);
            // The t9945 handler is attached only on the first call (market 1). The market 2 call
            // reuses it, so both answers go through one handler.
            Get9945(true, "1");
            // The KOSDAQ request waits 1.1 s like the index chains below. The two responses arrive
            // through the same handler.
            var tiKosdaq9945 = new System.Windows.Forms.Timer { Interval = 1100 };  // LS 조회제한 안전 마진
            tiKosdaq9945.Tick += (s, ev) => { tiKosdaq9945.Stop(); tiKosdaq9945.Dispose(); Get9945(false, "2"); };
            tiKosdaq9945.Start();
            // KOSPI daily index goes out now and KOSDAQ 1.1 seconds later. The KOSDAQ answer calls
            // GetJisu, which chains t1511 and then the IJ_ realtime registration.
            Get8429("001", XAQ8429_KOSPI);
            if (tiKosdaq8429 != null) { tiKosdaq8429.Stop(); tiKosdaq8429.Dispose(); }  // 체이닝 Timer 정리
            tiKosdaq8429 = new System.Windows.Forms.Timer { Interval = 1100 };  // LS 조회제한 안전 마진
            tiKosdaq8429.Tick += (s, ev) => { tiKosdaq8429.Stop(); tiKosdaq8429.Dispose(); Get8429("301", XAQ8429_KOSDAQ); };
            tiKosdaq8429.Start();
        }

        //--------------------------------------------------------------------------
        // 서버 분봉/일봉 데이터 로드
        //--------------------------------------------------------------------------
        public static void LoadServerMinbarAll()
        {
            // Bars for codes missing from the dictionary are dropped. A failure is only logged,
            // leaving the stocks without server minute bars.
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var minbar = MySocket.GetMinbarAll();
                if (minbar.Count == 0)
                {
                    MyLog.AddLogMM("[서버분봉] 수신 0종목 — 원장 미가동/첫날(정상 폴백: 오늘 합성만)");
                    return;
                }
                int cnt = 0; long total = 0;
                foreach (var kvp in minbar)
                {
                    if (jmDic.TryGetValue(kvp.Key, out var jm)) { jm.Inject서버분봉(kvp.Value); cnt++; total += kvp.Value.Count; }
                }
                MyLog.AddLogMM($"[서버분봉] 주입 {cnt}종목 {total:#,0}봉 ({sw.ElapsedMilliseconds}ms)");
            }
            catch (Exception ex) { MyLog.WriteNetLog($"[서버분봉] 로드 실패: {ex.Message}"); }
        }

        public static void LoadServerDayAll()
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();

                MyLog.AddLogMM("[서버일봉] 전종목 일봉 요청 시작...");
                // The call blocks until the server's whole reply is in, and the elapsed time is
                // logged.
                var allData = MySocket.GetDayBongAll();
                MyLog.AddLogMM($"[서버일봉] 수신 완료: {allData.Count}종목 ({sw.ElapsedMilliseconds}ms)");

                if (allData.Count == 0)
                {
                    서버일봉정상 = false;
                    return;
                }

                int cnt = 0;
                foreach (var kvp in allData)
                {
                    if (jmDic.TryGetValue(kvp.Key, out var jm))
                    {
                        // The list is swapped under the stock's chart lock so readers never see a
                        // half-set list.
                        lock (jm.chartLock) { jm.serverDayList = kvp.Value; }
                        // 4일 종가합 사전계산
                        var lst = kvp.Value;
                        int n = lst.Count;
                        if (n >= 4)
                        {
                            // 마지막 행이 '오늘'이면 제외하고 그 이전 4봉을 합산
                            bool last오늘 = lst[n - 1].날자.Date == DateTime.Today;
                            // A trailing bar dated today is left out of the four-day close sum.
                            // Example: 10 bars with the last one today sums indices 5 to 8; with 4
                            // bars and the last one today, startIndex is -1 and the sum is
                            // skipped.
                            int startIndex = last오늘 ? n - 5 : n - 4;
                            if (startIndex >= 0)
                            {
                                double sum = 0;
                                for (int j = startIndex; j < startIndex + 4; j++) sum += lst[j].종가;
                                jm.최근4일종가합산 = sum;
                            }
                        }
                        cnt++;
                    }
                }

                MyLog.AddLogMM($"[서버일봉] 할당완료: {cnt}종목 (총 {sw.ElapsedMilliseconds / 1000.0:F1}초)");

                // 서버 데이터 최신성 검증 (기준 종목 005930 의 마지막 일자)
                var refDate = DateTime.MinValue;
                // The freshness check uses only the reference code 005930. If that code is missing
                // or empty, refDate stays MinValue and the flag is false.
                if (allData.TryGetValue("005930", out var refList) && refList.Count > 0)
                    refDate = refList[refList.Count - 1].날자.Date;
                if (refDate == DateTime.Today)
                {
                    서버일봉정상 = true;
                }
                else
                {
                    서버일봉정상 = false;
                }

                // Today's candle is attached whether or not the server data passed the freshness
                // check.
                AppendTodayCandle();

                // 분포 진단
                try
                {
                    // Counts stocks by the date of their last bar. The log then shows the six most
                    // recent dates and how many stocks lag behind the newest one; any error here
                    // is swallowed so it cannot affect the load.
                    var 분포 = new Dictionary<DateTime, int>();
                    DateTime 최신일자 = DateTime.MinValue;
                    foreach (var kvp in allData)
                    {
                        var lst = kvp.Value;
                        if (lst == null || lst.Count == 0) continue;
                        DateTime lastDate = lst[lst.Count - 1].날자.Date;
                        if (lastDate > 최신일자) 최신일자 = lastDate;
                        분포[lastDate] = (분포.TryGetValue(lastDate, out int prev) ? prev : 0) + 1;
                    }
                    int 최신보유 = 분포.TryGetValue(최신일자, out int latestCount) ? latestCount : 0;
                    string 분포문자열 = string.Join(", ", 분포.OrderByDescending(k => k.Key).Take(6).Select(k => string.Format("{0:yyMMdd}={1}", k.Key, k.Value)));
                    string vmDate = allData.TryGetValue("089970", out var vmList) && vmList.Count > 0 ? vmList[vmList.Count - 1].날자.ToString("yyyyMMdd") : "없음";
                    MyLog.AddLogMM(string.Format("[서버일봉진단] 최신일자={0:yyyyMMdd}(당일={1}), 최신보유={2}/{3}종목, 뒤처짐={4}종목. 삼성={5:yyyyMMdd}, 브이엠={6}. 분포[{7}]",
                        최신일자, 최신일자 == DateTime.Today, 최신보유, allData.Count, allData.Count - 최신보유, refDate, vmDate, 분포문자열));
                }
                catch { }
            }
            catch (Exception)
            {
                서버일봉정상 = false;
            }
        }

        /// <summary>
        /// Only stocks with an opening price above 0 are touched. The server list is preferred, and
        /// the cached DataTable is used only when the stock has no server list.
        /// </summary>
        private static void AppendTodayCandle()
        {
            DateTime today = DateTime.Today;
            int appended = 0;
            int 스냅생략 = 0;  // 휴장 잔존 스냅 → 오늘 봉 부착 억제 건수
            foreach (var kvp in jmDic)
            {
                JM jm = kvp.Value;
                // 새 서버 경로
                if (jm.serverDayList != null && jm.serverDayList.Count > 0 && jm.시가 > 0)
                {
                    lock (jm.chartLock)
                    {
                        var last = jm.serverDayList[jm.serverDayList.Count - 1];
                        // A bar already dated today is overwritten with the live values. An older
                        // last bar gets a new today bar, unless Is휴장잔존스냅 rejects it.
                        if (last.날자.Date == today)
                        {
                            last.시가 = jm.시가; last.고가 = jm.고가; last.저가 = jm.저가;
                            last.종가 = jm.현재가; last.거래량 = jm.거래량; last.거래대금 = jm.거래대금;
                        }
                        else if (last.날자.Date < today)
                        {
                            // 휴장 중 남아 있는 스냅이면 오늘 봉을 붙이지 않는다
                            if (jm.Is휴장잔존스냅(last.시가, last.고가, last.저가, last.종가, last.거래량))
                                스냅생략++;
                            else
                                jm.serverDayList.Add(new BongDay(today, jm.시가, jm.고가, jm.저가,
                                    jm.현재가, jm.거래량, 0, jm.거래대금));
                        }
                    }
                    appended++;
                    continue;
                }
                // 구 경로(fallback)
                if (jm.cachedDayChart != null && jm.cachedDayChart.Rows.Count > 0 && jm.시가 > 0)
                {
                    // Same rule on the DataTable path. A date cell that is not a DateTime becomes
                    // MinValue and counts as older than today.
                    lock (jm.chartLock)
                    {
                        int lastIdx = jm.cachedDayChart.Rows.Count - 1;
                        var row = jm.cachedDayChart.Rows[lastIdx];

                        DateTime rowDate = (row["date"] is DateTime dt) ? dt.Date : DateTime.MinValue;
                        if (rowDate == today)
                        {
                            row["open"] = jm.시가; row["high"] = jm.고가; row["low"] = jm.저가;
                            row["close"] = jm.현재가; row["jdiff_vol"] = jm.거래량; row["value"] = jm.거래대금;
                        }
                        else if (rowDate < today)
                        {
                            // Cells that are not doubles are passed as 0 to the snapshot check.
                            if (!jm.Is휴장잔존스냅(
                                row["open"] is double ro ? ro : 0,
                                row["high"] is double rh ? rh : 0,
                                row["low"] is double rl ? rl : 0,
                                row["close"] is double rc ? rc : 0,
                                row["jdiff_vol"] is double rv ? rv : 0))
                            {
                                var newRow = jm.cachedDayChart.NewRow();
                                newRow["date"] = today;
                                newRow["open"] = jm.시가; newRow["high"] = jm.고가; newRow["low"] = jm.저가;
                                newRow["close"] = jm.현재가; newRow["jdiff_vol"] = jm.거래량; newRow["value"] = jm.거래대금;
                                // Adjustment columns of the new row get neutral defaults, since
                                // live values carry no adjustment data.
                                newRow["jongchk"] = 0L; newRow["rate"] = 0.0; newRow["pricechk"] = 0;
                                newRow["ratevalue"] = 0.0; newRow["sign"] = "";
                                jm.cachedDayChart.Rows.Add(newRow);
                            }
                        }
                    }
                    appended++;
                }
            }
            if (스냅생략 > 0)
                MyLog.AddLogMM($"[오늘봉] 휴장 잔존 스냅 감지 — 오늘봉 부착 억제 {스냅생략}종목(유령봉 게이트 ②b, 휴장일 정상 동작)");
        }

        /// <summary>서버 BongDay 리스트 → 차트 DataTable 변환 (t8410 DataTable과 동일 구조)</summary>
        public static DataTable BongDayListToChartTable(List<BongDay> list)
        {
            // Each BongDay becomes one row in the list order. The sj columns repeat the raw OHLC,
            // because BongDay has no separate adjusted prices.
            DataTable dt = TableHelper.CreateChartTable(); // date/open/high/low/close/jdiff_vol/value/jongchk/rate/pricechk/ratevalue/sign
            // BeginLoadData suspends notifications and index upkeep until EndLoadData, which makes
            // bulk adds faster.
            dt.BeginLoadData(); // 대량 Rows.Add 알림 일괄 억제
            foreach (var b in list)
            {
                var row = dt.NewRow();
                row["date"] = b.날자;
                row["open"] = b.시가;
                row["high"] = b.고가;
                row["low"] = b.저가;
                row["close"] = b.종가;
                row["jdiff_vol"] = b.거래량;
                row["value"] = b.거래대금;
                row["jongchk"] = b.수정구분;
                row["rate"] = b.수정비율;
                row["pricechk"] = (int)b.수정주가반영항목;
                row["ratevalue"] = b.수정거래대금;
                row["sign"] = b.부호;
                row["sjopen"] = b.시가;
                row["sjhigh"] = b.고가;
                row["sjlow"] = b.저가;
                row["sjclose"] = b.종가;
                dt.Rows.Add(row);
            }
            dt.EndLoadData();
            return dt;
        }

        private static void Get9945(bool _최초요청여부, string _sijang)
        {
            // The layout file and market input are set on every call; only the handler is attached
            // once, on the first request.
            XAQ_9945.ResFileName = RES_PATH + "t9945.res";
            XAQ_9945.SetFieldData("t9945InBlock", "gubun", 0, _sijang);

            if (_최초요청여부)
                XAQ_9945.ReceiveData += XAQ9945_ReceiveData;
            XAQ_9945.Request(false);
        }

        private static void XAQ9945_ReceiveData(string szTrCode)
        {
            int nCount = XAQ_9945.GetBlockCount("t9945OutBlock");

            if (nCount > 0)
            {
                for (int i = 0; i < nCount; i++)
                {
                    string shcode = XAQ_9945.GetFieldData("t9945OutBlock", "shcode", i).Trim();
                    string nxt_chk = XAQ_9945.GetFieldData("t9945OutBlock", "nxt_chk", i).Trim();

                    if (jmDic.TryGetValue(shcode, out JM jm))
                    {
                        // The NXT flag is overwritten on each answer, and only stocks already in
                        // the dictionary are updated and subscribed.
                        jm.isNxt = (nxt_chk == "1") ? true : false;

                        if (jm.isNxt)
                            ((Broker.Current as LsBroker))?.SubscribeRealNxt(jm);  // NXT 종목 실시간 구독
                    }
                }
            }
        }
        //--------------------------------------------------------------------------
        // 2. 현재가: t8407 멀티현재가 (50종목 단위)
        //--------------------------------------------------------------------------
        private static RawQuery XAQ8407 = null;
        /// <summary>
        /// The list is cleared before it is refilled, so calling 멀티현재가받기시작 again (relogin) does not append a
        /// second full set of batches.
        /// </summary>
        private static List<string> 멀티현재가리스트 = new List<string>();

        /// <summary>
        /// A new t8407 query is made for the current client on each call. The code list is cleared
        /// first, so calling it again after a relogin does not stack a second set of batches.
        /// </summary>
        public static void 멀티현재가받기시작()
        {
            // 재로그인마다 새 client 에 묶인 쿼리를 만든다
            XAQ8407 = new RawQuery(client);
            XAQ8407.ResFileName = RES_PATH + "t8407.res";
            XAQ8407.ReceiveData += XAQ8407_ReceiveData;
            멀티현재가리스트.Clear();

            StringBuilder szBuf = new StringBuilder();
            int nCount = 0;
            foreach (JM jm in jmDic.Values)
            {
                // Only stocks whose etf구분 is "0" are batched. Codes are joined with no separator,
                // 50 per string; 2,130 codes give 42 strings of 300 characters and one of 180.
                if (jm.etf구분 == "0")
                {
                    szBuf.Append(jm.종목코드);
                    nCount++;

                    if (nCount == 50)
                    {
                        멀티현재가리스트.Add(szBuf.ToString());
                        szBuf.Clear();
                        nCount = 0;
                    }
                }
            }

            if (szBuf.Length > 0)
                멀티현재가리스트.Add(szBuf.ToString());

            // 타이머 호출
            ti8407.Interval = (isReal) ?  210 : 1150;
            // Removing before adding keeps the tick handler attached once even when this method
            // runs again.
            ti8407.Tick -= Ti8407_Tick;
            ti8407.Tick += Ti8407_Tick;
            ti8407.Enabled = true;
        }

        static System.Windows.Forms.Timer ti8407 = new System.Windows.Forms.Timer();
        private static void Ti8407_Tick(object sender, EventArgs e)
        {
            // The timer is off while a batch is in flight. XAQ8407_ReceiveData turns it back on
            // after the answer, which keeps one request at a time.
            ti8407.Enabled = false;

            bool sent = false;  // 동기 실패(<0) 시 타이머 유실 방지용
            try
            {
            if (멀티현재가리스트.Count > 0)
            {
                string shcodeStr = 멀티현재가리스트[0];
                // The record count comes from the string length because every code is six
                // characters. Example: 300 characters gives nrec 50.
                int nCount = shcodeStr.Length / 6; // 문자열 길이를 코드 길이(6)로 나누어 종목 수 계산

                if (nCount > 0)
                {
                    XAQ8407.SetFieldData("t8407InBlock", "nrec", 0, nCount.ToString()); // nrec에 종목 수 설정
                    XAQ8407.SetFieldData("t8407InBlock", "shcode", 0, shcodeStr); // shcode에 종목코드 연결 문자열 설정

                    int reqId = XAQ8407.Request(false);
                    if (reqId >= 0)
                        sent = true;
                    else
                        MyLog.AddLogMM($"[t8407] 멀티현재가 요청 동기 실패(result={reqId}) — 배치 스킵");
                }

                // The batch is removed even when Request fails, so a refused batch is skipped
                // rather than retried.
                멀티현재가리스트.RemoveAt(0);
            }
            return;
            }
            catch (Exception ex)
            {
                MyLog.AddLogMM("[t8407] 멀티현재가 틱 예외: " + ex.Message);
                return;
            }
            finally
            {
                // When nothing was sent, no answer will restart the timer, so it is restarted here
                // while batches remain.
                if (!sent && 멀티현재가리스트.Count > 0)
                    ti8407.Enabled = true;
            }
        }
        

        private static void XAQ8407_ReceiveData(string szTrCode)
        {
            // Codes not in the dictionary are ignored. Unparsable numbers reach SetCheValueT8407
            // as 0.
            int nCount = XAQ8407.GetBlockCount("t8407OutBlock1");

            if (nCount > 0)
            {
                for (int i = 0; i < nCount; i++)
                {
                    string shcode = XAQ8407.GetFieldData("t8407OutBlock1", "shcode", i);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "price", i), out double nowValue);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "diff", i), out double diffValue);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "open", i), out double openValue);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "high", i), out double highValue);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "low", i), out double lowValue);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "volume", i), out double volumeValue);
                    double.TryParse(XAQ8407.GetFieldData("t8407OutBlock1", "value", i), out double valueValue);

                    if (jmDic.TryGetValue(shcode, out JM cjJm))
                        cjJm.SetCheValueT8407(nowValue, diffValue, openValue, highValue, lowValue, volumeValue, valueValue);
                }
            }

            if (멀티현재가리스트.Count == 0)
                MyLog.AddLogMM("[t8407] 멀티현재가 시드 완료 — 전 종목(비ETF) 현재가 수신·반영 끝");

            // Turned back on after every answer. Once the list is empty, the next tick finds
            // nothing to send and leaves the timer off.
            ti8407.Enabled = true;
        }

        //--------------------------------------------------------------------------
        // 2-1. 증거금률 (t1411, jkrate 별 연속조회 스윕)
        //--------------------------------------------------------------------------
        private static RawQuery XAQ1411 = null;

        /// <summary>
        /// Empty string means the first page of the current rate, a key means a next page, and null
        /// means the current rate is done and Request1411 should move on.
        /// </summary>
        private static string _증거금IDX = "";       // 연속조회 키 (null = 현재 율 종료)
        private static int _t1411율순번 = 0;         // 현재 jkrate 순번
        /// <summary>
        /// Compared with the live client so a relogin builds a new XAQ1411 instead of sending on a
        /// disposed client.
        /// </summary>
        private static object _xaq1411Client = null; // XAQ1411 이 붙어있는 client — 재로그인마다 재생성
        private static bool _ti1411Wired = false;    // Timer 핸들러 1회 등록 가드
        private static int _t1411페이지 = 0;
        private static int _t1411누적매칭 = 0;
        private static int _t1411버킷매칭 = 0;
        private static int _t1411연속무매칭 = 0;
        private static string _t1411직전첫코드 = "";
        private static int _t1411요청에러 = 0;
        private const int T1411_에러한도 = 3;
        private const int T1411_무매칭중단 = 10;
        private const int T1411_MAX_PAGES = 200;
        static System.Windows.Forms.Timer ti1411 = new System.Windows.Forms.Timer();
        /// <summary>
        /// The sweep asks for each of these five jkrate values in order, each paged on its own.
        /// </summary>
        private static readonly string[] T1411_JKRATE목록 = new string[] { "2", "3", "4", "5", "6" };

        public static void 증거금률받기시작()
        {
            if (client == null) return;

            // The query and its handler are rebuilt only when the client has changed, so repeated
            // sweeps on one session do not attach the handler twice.
            if (XAQ1411 == null || _xaq1411Client != client)
            {
                XAQ1411 = new RawQuery(client);
                _xaq1411Client = client;
                XAQ1411.ResFileName = RES_PATH + "t1411.res";
                XAQ1411.ReceiveData += XAQ1411_ReceiveData;
            }

            if (!_ti1411Wired)
            {
                _ti1411Wired = true;
                // The tick stops itself and sends the next page, so pages go out at most once per
                // 1.1 seconds.
                ti1411.Interval = 1100;
                ti1411.Tick += (s, e) => { ti1411.Stop(); Request1411(); };
            }

            // All counters are reset so a repeat sweep starts at the first rate with a clean
            // state.
            증거금률조회완료 = false;
            _t1411율순번 = 0;
            _증거금IDX = "";
            _t1411페이지 = 0;
            _t1411누적매칭 = 0;
            _t1411버킷매칭 = 0;
            _t1411연속무매칭 = 0;
            _t1411직전첫코드 = "";
            _t1411요청에러 = 0;
            MyLog.AddLogMM($"[t1411] 증거금률 스윕 시작 (1.1초/회, gubun=0·jongchk=2·jkrate={string.Join("→", T1411_JKRATE목록)} 순차, jmDic={jmDic.Count}종목)");
            Request1411();
        }

        private static void Request1411()
        {
            // A null key moves to the next rate and resets the per-rate counters. After the fifth
            // rate the sweep ends and counts stocks whose credit margin rate is below 100.
            if (_증거금IDX == null)
            {
                // 현재 율 종료 → 다음 율
                _t1411율순번++;
                if (_t1411율순번 >= T1411_JKRATE목록.Length)
                {
                    증거금률조회완료 = true;
                    int 신용가능 = 0;
                    foreach (JM jm in jmDic.Values)
                    {
                        if (jm.신용증거금율 < 100)
                            신용가능++;
                    }
                    MyLog.AddLogMM($"[t1411] 증거금률 스윕 완료 — 총 {_t1411페이지}페이지, 누적 매칭 {_t1411누적매칭}건, 신용가능(율<100) {신용가능}종목");
                    return;
                }
                _증거금IDX = "";
                _t1411버킷매칭 = 0;
                _t1411연속무매칭 = 0;
                _t1411직전첫코드 = "";
                _t1411요청에러 = 0;
                MyLog.AddLogMM($"[t1411] jkrate={T1411_JKRATE목록[_t1411율순번]} 스윕 시작 ({_t1411율순번 + 1}/{T1411_JKRATE목록.Length})");
            }

            XAQ1411.SetFieldData("t1411InBlock", "gubun", 0, "0");
            XAQ1411.SetFieldData("t1411InBlock", "jongchk", 0, "2");
            XAQ1411.SetFieldData("t1411InBlock", "jkrate", 0, T1411_JKRATE목록[_t1411율순번]);
            XAQ1411.SetFieldData("t1411InBlock", "shcode", 0, "");
            XAQ1411.SetFieldData("t1411InBlock", "idx", 0, _증거금IDX);

            // An empty key sends a first-page request; any key sends a next-page request.
            bool isNext = !string.IsNullOrEmpty(_증거금IDX);
            int res = XAQ1411.Request(isNext);
            // A refused request is retried after the timer interval. The third straight failure
            // abandons this rate by setting the key to null, so the next tick moves on.
            if (res < 0)
            {
                _t1411요청에러++;
                string msg = $"[t1411] 요청 에러 res={res} (jkrate={T1411_JKRATE목록[_t1411율순번]}, page {_t1411페이지 + 1}, idx='{_증거금IDX}', {_t1411요청에러}/{T1411_에러한도}) — {ti1411.Interval}ms 후 재시도";
                MyLog.AddLogMM(msg);
                MyLog.WriteNetLog(msg);
                if (_t1411요청에러 >= T1411_에러한도)
                {
                    MyLog.AddLogMM("[t1411] jkrate=" + T1411_JKRATE목록[_t1411율순번] + " 요청 에러 한도 — 이 율 포기, 다음 율로");
                    _증거금IDX = null;
                    _t1411요청에러 = 0;
                }
                ti1411.Start();
            }
        }

        private static void XAQ1411_ReceiveData(string szTrCode)
        {
            // A received page resets the error count. Only rates above 0 overwrite the stock's
            // stored margin rates.
            string idx = XAQ1411.GetFieldData("t1411OutBlock", "idx", 0).Trim();
            int nCount = XAQ1411.GetBlockCount("t1411OutBlock1");
            _t1411페이지++;
            _t1411요청에러 = 0;

            string 첫코드 = nCount > 0 ? XAQ1411.GetFieldData("t1411OutBlock1", "shcode", 0).Trim() : "";
            int 매칭 = 0;
            for (int i = 0; i < nCount; i++)
            {
                string shcode = XAQ1411.GetFieldData("t1411OutBlock1", "shcode", i).Trim();
                if (jmDic.TryGetValue(shcode, out JM jm))
                {
                    if (long.TryParse(XAQ1411.GetFieldData("t1411OutBlock1", "jkrate", i), out long jkrate) && jkrate > 0)
                        jm.위탁증거금율 = jkrate;
                    if (long.TryParse(XAQ1411.GetFieldData("t1411OutBlock1", "sjkrate", i), out long sjkrate) && sjkrate > 0)
                        jm.신용증거금율 = sjkrate;
                    매칭++;
                }
            }

            _t1411누적매칭 += 매칭;
            _t1411버킷매칭 += 매칭;
            // Consecutive empty-match pages build up; any page with a match resets the run to 0.
            _t1411연속무매칭 = 매칭 == 0 ? _t1411연속무매칭 + 1 : 0;

            string 중단사유 = null;
            // Checked in order, the first match ends paging for this rate. Example: a page of 35
            // rows stops at once as the last page, while 40 rows with an empty or zero key stops
            // as an invalid key.
            if (nCount < 40)
                중단사유 = $"마지막 페이지(수신 {nCount}건)";
            else if (idx.Length == 0 || (long.TryParse(idx, out long idxNum) && idxNum == 0))
                중단사유 = "연속키 무효";
            else if (첫코드.Length > 0 && 첫코드 == _t1411직전첫코드)
                중단사유 = "동일 페이지 반복(idx 미진행)";
            else if (_t1411연속무매칭 >= T1411_무매칭중단)
                중단사유 = $"연속 {T1411_무매칭중단}페이지 무매칭(jmDic 소진)";
            else if (_t1411페이지 >= T1411_MAX_PAGES)
                중단사유 = $"페이지 상한({T1411_MAX_PAGES})";

            // The first code is remembered so the next page can tell whether the server sent the
            // same page again.
            _t1411직전첫코드 = 첫코드;

            if (중단사유 != null)
            {
                string msg = $"[t1411] jkrate={T1411_JKRATE목록[_t1411율순번]} 연속 중단 — {중단사유} (이 율 매칭 {_t1411버킷매칭}건)";
                MyLog.AddLogMM(msg);
                MyLog.WriteNetLog(msg);
            }

            // A stop reason turns the key to null, which makes the next Request1411 advance the
            // rate; otherwise the new key fetches the next page.
            _증거금IDX = 중단사유 != null ? null : idx;
            ti1411.Start();
        }

        //--------------------------------------------------------------------------
        // 3. 차트 조회
        //--------------------------------------------------------------------------
        public static bool CheckRequestTime(int _xaqNum)
        {
            // A request is allowed only if more than 1010 ms have passed since the last allowed
            // one of the same type, and the stamp is updated only then. Any number other than 8410
            // or 8412 returns false.
            DateTime now = DateTime.Now;
            switch (_xaqNum)
            {
                case 8410:
                    if ((now - requestTime8410).TotalMilliseconds > 1010)
                    {
                        requestTime8410 = DateTime.Now;
                        return true;
                    }
                    break;
                case 8412:
                    if ((now - requestTime8412).TotalMilliseconds > 1010)
                    {
                        requestTime8412 = DateTime.Now;
                        return true;
                    }
                    break;
            }
            return false;
        }

        public static void Get8410(string _shcode, string _joogiStr, string _cnt, bool _isNext, string _chart_cts_date)
        {
            // Unparsable text gives period and count 0, and the period is cast straight to 차트주기.
            int.TryParse(_joogiStr, out int joogi);
            int.TryParse(_cnt, out int cnt);
            Broker.Current?.RequestDailyChart(_shcode, (차트주기)joogi, cnt, _isNext, new ChartCursor { CtsDate = _chart_cts_date });
        }

        private static void Get8429(string shcode, RawQuery query)
        {
            // Asks for up to 2000 daily bars ending today with an empty start date and no
            // continuation key, so only one page is requested.
            query.SetFieldData("t8429InBlock", "shcode", 0, shcode);
            query.SetFieldData("t8429InBlock", "gubun", 0, "2");
            query.SetFieldData("t8429InBlock", "qrycnt", 0, "2000");
            query.SetFieldData("t8429InBlock", "sdate", 0, "");
            query.SetFieldData("t8429InBlock", "edate", 0, DateTime.Now.ToString("yyyyMMdd"));
            query.SetFieldData("t8429InBlock", "cts_date", 0, "");
            query.SetFieldData("t8429InBlock", "comp_yn", 0, "Y");
            int reqId = query.Request(false);
            MyLog.WriteNetLog($"[지수] Get8429 요청 shcode={shcode} result={reqId}" + (reqId < 0 ? " ★요청실패(거부/한도)" : ""));
        }

        private static void XAQ8429_KOSPI_ReceiveData(string szTrCode)
        {
            // The output block is decompressed before anything is read, since the request sets
            // comp_yn to Y.
            XAQ8429_KOSPI.Decompress("t8429OutBlock1");
            var (dates, opens, highs, lows, closes) = Parse8429(XAQ8429_KOSPI);
            if (dates != null)
                GlobalChart.SetKospi(dates, opens, highs, lows, closes);
        }

        private static void XAQ8429_KOSDAQ_ReceiveData(string szTrCode)
        {
            XAQ8429_KOSDAQ.Decompress("t8429OutBlock1");
            var (dates, opens, highs, lows, closes) = Parse8429(XAQ8429_KOSDAQ);
            if (dates != null)
                GlobalChart.SetKosdaq(dates, opens, highs, lows, closes);
            // The KOSDAQ daily answer starts the t1511 current-index chain, so index levels are
            // fetched only after both daily series are set.
            GetJisu();
        }

        private static (DateTime[], double[], double[], double[], double[]) Parse8429(RawQuery query)
        {
            int nCount = query.GetBlockCount("t8429OutBlock1");
            if (nCount <= 0)
                return (null, null, null, null, null);

            DateTime[] dates = new DateTime[nCount];
            double[] opens = new double[nCount];
            double[] highs = new double[nCount];
            double[] lows = new double[nCount];
            double[] closes = new double[nCount];
            for (int i = 0; i < nCount; i++)
            {
                // A date that fails to parse leaves that element at DateTime's default value;
                // prices are still read.
                if (DateTime.TryParseExact(query.GetFieldData("t8429OutBlock1", "date", i), "yyyyMMdd", null, DateTimeStyles.None, out DateTime date))
                    dates[i] = date;
                double.TryParse(query.GetFieldData("t8429OutBlock1", "open", i), out double open);
                double.TryParse(query.GetFieldData("t8429OutBlock1", "high", i), out double high);
                double.TryParse(query.GetFieldData("t8429OutBlock1", "low", i), out double low);
                double.TryParse(query.GetFieldData("t8429OutBlock1", "close", i), out double close);
                // Index prices come as integers 100 times the level. Example: 265012 becomes
                // 2650.12.
                opens[i] = open / 100;
                highs[i] = high / 100;
                lows[i] = low / 100;
                closes[i] = close / 100;
            }
            return (dates, opens, highs, lows, closes);
        }

        public static void GetJisuMinute(int _ncnt, DateTime _date)
        {
            // The t8409 queries only exist after a login, so the request is skipped and logged
            // before then.
            if (XAQ8409_KOSPI == null || XAQ8409_KOSDAQ == null)
            {
                MyLog.AddLogMM("[지수분봉] LS 미로그인(XAQ8409 미생성) — 지수는 LS 전용이라 분봉 요청 생략");
                return;
            }

            // A bar size of zero or less is raised to 1.
            int ncnt = _ncnt <= 0 ? 1 : _ncnt;
            Get8409("001", ncnt, _date, XAQ8409_KOSPI);
            // Any pending KOSDAQ timer is discarded so repeated calls end with one KOSDAQ request
            // for the latest arguments.
            if (tiKosdaq8409 != null) { tiKosdaq8409.Stop(); tiKosdaq8409.Dispose(); }
            tiKosdaq8409 = new System.Windows.Forms.Timer { Interval = 1100 };  // LS 조회제한 안전 마진
            tiKosdaq8409.Tick += (s, ev) => { tiKosdaq8409.Stop(); tiKosdaq8409.Dispose(); Get8409("301", ncnt, _date, XAQ8409_KOSDAQ); };
            tiKosdaq8409.Start();
        }

        private static void Get8409(string shcode, int ncnt, DateTime date, RawQuery query)
        {
            // Start and end dates are both the given day, so at most 500 bars of that day are
            // requested in one page.
            string dateStr = date.ToString("yyyyMMdd");
            query.SetFieldData("t8409InBlock", "shcode", 0, shcode);
            query.SetFieldData("t8409InBlock", "ncnt", 0, ncnt.ToString());
            query.SetFieldData("t8409InBlock", "qrycnt", 0, "500");
            query.SetFieldData("t8409InBlock", "nday", 0, "1");
            query.SetFieldData("t8409InBlock", "sdate", 0, dateStr);
            query.SetFieldData("t8409InBlock", "stime", 0, "");
            query.SetFieldData("t8409InBlock", "edate", 0, dateStr);
            query.SetFieldData("t8409InBlock", "etime", 0, "");
            query.SetFieldData("t8409InBlock", "cts_date", 0, "");
            query.SetFieldData("t8409InBlock", "cts_time", 0, "");
            query.SetFieldData("t8409InBlock", "comp_yn", 0, "Y");
            int reqId = query.Request(false);
            MyLog.WriteNetLog($"[지수분봉] Get8409 요청 shcode={shcode} ncnt={ncnt} date={dateStr} result={reqId}" + (reqId < 0 ? " ★요청실패" : ""));
        }

        private static void XAQ8409_KOSPI_ReceiveData(string szTrCode)
        {
            XAQ8409_KOSPI.Decompress("t8409OutBlock1");
            var (times, opens, highs, lows, closes) = Parse8409(XAQ8409_KOSPI);
            if (times != null)
                EbestJisuMinuteUpdated?.Invoke(true, times, opens, highs, lows, closes);
        }

        private static void XAQ8409_KOSDAQ_ReceiveData(string szTrCode)
        {
            XAQ8409_KOSDAQ.Decompress("t8409OutBlock1");
            var (times, opens, highs, lows, closes) = Parse8409(XAQ8409_KOSDAQ);
            if (times != null)
                EbestJisuMinuteUpdated?.Invoke(false, times, opens, highs, lows, closes);
        }

        private static (DateTime[], double[], double[], double[], double[]) Parse8409(RawQuery query)
        {
            int nCount = query.GetBlockCount("t8409OutBlock1");
            if (nCount <= 0)
                return (null, null, null, null, null);

            DateTime[] times = new DateTime[nCount];
            double[] opens = new double[nCount];
            double[] highs = new double[nCount];
            double[] lows = new double[nCount];
            double[] closes = new double[nCount];
            for (int i = 0; i < nCount; i++)
            {
                string date = query.GetFieldData("t8409OutBlock1", "date", i).Trim();
                string time = query.GetFieldData("t8409OutBlock1", "time", i).Trim();
                // The time is padded to six digits before parsing. Example: "90100" becomes
                // "090100", which is 09:01:00; a failed parse leaves the default DateTime.
                DateTime.TryParseExact(date + time.PadLeft(6, '0'), "yyyyMMddHHmmss", null, DateTimeStyles.None, out times[i]);
                double.TryParse(query.GetFieldData("t8409OutBlock1", "open", i), out double open);
                double.TryParse(query.GetFieldData("t8409OutBlock1", "high", i), out double high);
                double.TryParse(query.GetFieldData("t8409OutBlock1", "low", i), out double low);
                double.TryParse(query.GetFieldData("t8409OutBlock1", "close", i), out double close);
                opens[i] = open / 100;
                highs[i] = high / 100;
                lows[i] = low / 100;
                closes[i] = close / 100;
            }

            // 최신순으로 오면 시간 오름차순으로 뒤집는다
            if (nCount >= 2 && times[0] > times[nCount - 1])
            {
                // When the first bar is later than the last, all five arrays are reversed together
                // so each index still lines up, giving ascending time order.
                Array.Reverse(times);
                Array.Reverse(opens);
                Array.Reverse(highs);
                Array.Reverse(lows);
                Array.Reverse(closes);
            }
            return (times, opens, highs, lows, closes);
        }

        public static void Get8412(string _shcode, string _joogiStr, bool _isToday, DateTime _date, string _cnt, bool _isNext, string _chart_cts_date, string _chart_cts_time)
        {
            int.TryParse(_joogiStr, out int joogi);
            int.TryParse(_cnt, out int cnt);
            // Unparsable period or count become 0; both continuation keys go to the broker in one
            // ChartCursor.
            Broker.Current?.RequestMinuteChart(_shcode, joogi, _isToday, _date, cnt, _isNext, new ChartCursor { CtsDate = _chart_cts_date, CtsTime = _chart_cts_time });
        }

        //--------------------------------------------------------------------------
        // 4. 예수금 / 잔고 / 미체결
        //--------------------------------------------------------------------------
        public static event MyDelegateCash ReceiveT22200Cash;
        /// <summary>
        /// Each Init method only acts when Broker.Current is an LsBroker; for other brokers it does
        /// nothing.
        /// </summary>
        public static void InitT22200Cash()
        {
            (Broker.Current as LsBroker)?.InitCashQuery();
        }
        public static void RequestToLS_T22200Cash()
        {
            Broker.Current?.RequestCash();
        }
        /// <summary>
        /// These three adapters turn the broker's cash, holdings and unfilled callbacks into the
        /// older static events with the same two arguments.
        /// </summary>
        private static void OnBrokerCash(bool ok, string msg)
        {
            ReceiveT22200Cash?.Invoke(ok, msg);
        }

        public static event MyDelegate0424 ReceiveT0424Have;
        public static void InitT0424Have()
        {
            (Broker.Current as LsBroker)?.InitHaveQuery();
        }
        public static void RequestToLS_T0424Have()
        {
            Broker.Current?.RequestHave();
        }
        private static void OnBrokerHave(bool ok, string msg)
        {
            ReceiveT0424Have?.Invoke(ok, msg);
        }

        public static event MyDelegate0425 ReceiveT0425None;
        public static void InitT0425None()
        {
            (Broker.Current as LsBroker)?.InitNoneQuery();
        }
        public static void RequestToLS_T0425None()
        {
            Broker.Current?.RequestNone();
        }
        private static void OnBrokerNone(bool ok, string msg)
        {
            ReceiveT0425None?.Invoke(ok, msg);
        }

        //--------------------------------------------------------------------------
        // 5. 거래소 시간 구분 (지연개장일은 1시간 늦춤)
        //--------------------------------------------------------------------------
        public static string 현재거래소확인()
        {
            // Before 장개시 or from 장후 on, orders are routed to NXT (same boundary as MaemaeTime). The
            // 15:30 to 15:40 gap still counts as KRX.
            if (DateTime.Now < MaemaeTime.장개시 || MaemaeTime.장후 <= DateTime.Now)
                return "NXT";
            // Outside the window from 장개시 up to but not including 장후 the result is NXT.
            return "KRX";
        }

        //--------------------------------------------------------------------------
        // 6. 조건검색 (t1857)
        //--------------------------------------------------------------------------
        public static void GetT1857(string _path)
        {
            // Without an initialised session the search is ignored, and no event is raised.
            if (XAQ1857 == null)
            {
                MyLog.AddLogMM("[T1857] 조건검색은 LS 세션 전용입니다(현재 세션 미초기화) — 무시.");
                return;
            }
            // The table is emptied when the request is sent, so a result of zero rows still leaves
            // it empty.
            serchjmDt.Clear();
            XAQ1857.SetFieldData("t1857InBlock", "query_index", 0, _path);
            // The search goes out through RequestService with the t1857 code, not through Request.
            XAQ1857.RequestService("t1857", "");
        }

        private static void XAQ1857_ReceiveData(string szTrCode)
        {
            int nCount = XAQ1857.GetBlockCount("t1857OutBlock1");
            if (nCount > 0)
            {
                // Rows are first copied into a list off the UI thread, so only the table update
                // and the event run on the UI thread.
                List<object[]> tempList = new List<object[]>();
                for (int i = 0; i < nCount; i++)
                {
                    string shcode = XAQ1857.GetFieldData("t1857OutBlock1", "shcode", i).Trim();
                    string hname = XAQ1857.GetFieldData("t1857OutBlock1", "hname", i).Trim();
                    double.TryParse(XAQ1857.GetFieldData("t1857OutBlock1", "price", i).Trim(), out double price);
                    double.TryParse(XAQ1857.GetFieldData("t1857OutBlock1", "diff", i).Trim(), out double diff);
                    string gubun = GlobalCurrent.구분찾기(shcode);
                    tempList.Add(new object[] { shcode, hname, gubun, price, diff });
                }

                // UI 스레드에서 테이블 갱신
                Form form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                // The first open form is used to marshal. With no form, or when already on its
                // thread, the table is filled and the event raised directly.
                if (form != null && form.InvokeRequired)
                {
                    form.BeginInvoke((Action)(() =>
                    {
                        serchjmDt.Clear();
                        foreach (object[] row in tempList)
                            serchjmDt.Rows.Add(row);
                        EbestReceive1857?.Invoke(serchjmDt);
                    }));
                    return;
                }

                serchjmDt.Clear();
                foreach (object[] row in tempList)
                    serchjmDt.Rows.Add(row);
                EbestReceive1857?.Invoke(serchjmDt);
            }
            else
                EbestReceive1857?.Invoke(serchjmDt);   // 결과 0건도 알린다(표는 요청 때 비웠음)
        }

        //--------------------------------------------------------------------------
        // 7. 주문
        //--------------------------------------------------------------------------
        public static void InitOrder()
        {
            (Broker.Current as LsBroker)?.InitOrderQueries();
            // Order queries are set up first, then the order trigger is wired once for the whole
            // process.
            WireOrderTrigger();
        }

        private static void OnSendOrder(ORDER ord)
        {
            // With no current broker the order is dropped and nothing is sent.
            Broker.Current?.SendOrder(ord);
        }

        public static void 주문실시간초기화()
        {
            (Broker.Current as LsBroker)?.SubscribeOrderReal();
        }

        //--------------------------------------------------------------------------
        // 대리자
        //--------------------------------------------------------------------------
        public delegate void MyDelegate0424(bool _success, string _msg);
        /// <summary>
        /// These delegates fix the argument lists of the static events above; the two-argument bool
        /// and string ones carry a success flag and a message.
        /// </summary>
        public delegate void MyDelegate0425(bool _success, string _msg);
        public delegate void MyDelegate1857(DataTable _serchTable);
        public delegate void MyDelegate8412(ChartItems _chartItems);
        public delegate void MyDelegate8410(ChartItems _chartItems);
        public delegate void MyDelegateCash(bool _success, string _msg);
        public delegate void MyDelegateJisu(string kospiJisu, string kospiDrate, string kosdaqJisu, string kosdaqDrate);
        public delegate void MyDelegateJisuMinute(bool isKospi, DateTime[] times, double[] opens, double[] highs, double[] lows, double[] closes);
        public delegate void MyDelegateLogin(bool _isLogined);
        public delegate void MyDelegateRealChegyul(string _code, double _price, double _high, double _low, double _volume);
    }
}
