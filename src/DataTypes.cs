/*
 * Plain data carriers shared across the program: server rows for themes, reasons, finance and
 * bookmarks, the order object passed to the broker, per-stock auto-trading settings, real-time
 * ticks, chart query results, and the enums that classify them. Only ORDER and 매매설정 carry
 * behaviour. ORDER has a one-shot claim flag, and 매매설정 has a JM back-reference that is kept out of
 * JSON.
 */
using System;
using System.Data;
using System.Threading;

namespace HEALER
{
    // ── 서버(테마/사유/재무/북마크) 데이터 ──

    /// <summary>테마 한 건. 그리드 바인딩용 속성.</summary>
    public class SThemaInfo
    {
        public int id { get; set; }
        public string themaName { get; set; }
        public int rank { get; set; }
        public string memo { get; set; }
    }

    /// <summary>테마 편입 종목 한 건.</summary>
    public class SThemaJmInfo
    {
        public string shcode { get; set; }
        public string name { get; set; }
        public string jmname { get; set; }
        public double rate { get; set; }
        public int rank { get; set; }
        public string memo { get; set; }
    }

    /// <summary>종목 등락사유 한 건.</summary>
    public class SReasonInfo
    {
        public DateTime mydate { get; set; }
        public double rate { get; set; }
        public string sayoo { get; set; }
    }

    /// <summary>일자별 사유 리포트.</summary>
    public class SReasonReportInfo
    {
        public DateTime myDate { get; set; }
        public string report { get; set; }
    }

    /// <summary>재무 한 행. rptType D=연결 B=별도, term A=연간 Q=분기, 값이 없으면 NaN.</summary>
    public class SFinanceInfo
    {
        public string period { get; set; }
        public string rptType { get; set; }
        public string term { get; set; }
        public bool isEst { get; set; }
        /// <summary>
        /// NaN, not 0, marks an absent figure so that a real zero stays distinguishable. Test with
        /// double.IsNaN, because NaN never equals itself.
        /// </summary>
        public double sales { get; set; } = double.NaN;
        public double op { get; set; } = double.NaN;
        public double np { get; set; } = double.NaN;
        public double roe { get; set; } = double.NaN;
        public double debtRatio { get; set; } = double.NaN;
        public double eps { get; set; } = double.NaN;
        public double per { get; set; } = double.NaN;
        public double dps { get; set; } = double.NaN;
    }

    /// <summary>분석시점 중요이벤트(지지/저항/돌파/하락).</summary>
    public class SJminforInfo
    {
    }

    /// <summary>북마크 그룹.</summary>
    public class SBookmarkParent
    {
        public int ID { get; set; }
        public string groupName { get; set; }
        public int soonsu { get; set; }
        public int useridint { get; set; }
    }

    /// <summary>북마크 그룹에 속한 종목.</summary>
    public class SBookmarkChild
    {
        public int ID { get; set; }
        public int useridint { get; set; }
        public int bookmarkPid { get; set; }
        public string shcode { get; set; }
        public int soonsu { get; set; }
    }

    /// <summary>HEALER 서버 응답. result "OK" = 성공.</summary>
    public class HealerResponse
    {
        public string result { get; set; }
        /// <summary>
        /// Left untyped; its shape depends on the request, so a reader has to convert it.
        /// </summary>
        public object data { get; set; }
        public string msg { get; set; }
    }

    // ── 주문/매매 ──

    public enum 신정취 { 신규주문, 정정주문, 취소주문 }

    public enum MDMSGB { 매도, 매수 }

    /// <summary>이름이 곧 주문 API 에 넘기는 거래소 문자열.</summary>
    public enum 거래소 { KRX, NXT }

    /// <summary>주문 한 건 (MaemaeTime → eventSndOrd → 브로커).</summary>
    public class ORDER
    {
        public string 거래소;
        public 신정취 신규정정취소구분;
        public string 종목코드;
        public string 주문수량;
        public string 주문가격;
        public string 매도수구분;     // "1" 매도, "2" 매수
        public string 호가유형코드;
        public string 원주문번호;
        /// <summary>
        /// A numeric copy of the quantity kept beside the 주문수량 string. The constructor takes both
        /// and does not check that they agree.
        /// </summary>
        public long 주문수량int;

        public string 계좌번호 = "";
        public string 로직 = "";
        /// <summary>
        /// The credit code defaults to "000" and the loan date to empty unless the caller
        /// overwrites them after construction.
        /// </summary>
        public string 신용구분코드 = "000";
        public string 대출일 = "";
        public DateTime 전송시각;
        /// <summary>
        /// Amounts deducted up front when the order was sent; Try환원클레임 decides which single caller
        /// may give them back.
        /// </summary>
        public long 사전차감현금;
        public long 사전차감운용자금;
        public long 적용증거금율 = 100;

        /// <summary>
        /// Holds 0 until the refund right is claimed and 1 afterwards; it is only touched through
        /// Interlocked.
        /// </summary>
        private int _환원됨;

        public ORDER(string _거래소, 신정취 _구분, string _종목코드, string _주문수량, string _주문가격, string _매도수구분, string _호가유형코드, string _원주문번호, long _주문수량int)
        {
            거래소 = _거래소;
            신규정정취소구분 = _구분;
            종목코드 = _종목코드;
            주문수량 = _주문수량;
            주문가격 = _주문가격;
            매도수구분 = _매도수구분;
            호가유형코드 = _호가유형코드;
            원주문번호 = _원주문번호;
            주문수량int = _주문수량int;
        }

        /// <summary>사전차감 환원 권리를 한 번만 내준다 (처음 부른 쪽만 true).</summary>
        public bool Try환원클레임()
        {
            // Interlocked.Exchange writes 1 and returns the prior value atomically. The first
            // caller sees 0 and gets true; every later or concurrent caller sees 1 and gets false.
            // This keeps a refund from being applied more than once, even when several threads
            // call at the same moment.
            return Interlocked.Exchange(ref _환원됨, 1) == 0;
        }
    }

    /// <summary>종목별 자동매매 설정 (예약매수 / 5단계 익절 / 손절).</summary>
    public class 매매설정
    {
        /// <summary>
        /// Excluded from JSON so that serializing a setting (JObject.FromObject in
        /// GlobalSetting.SaveTradeSetting) does not walk into the JM. The link is set through the
        /// constructor instead.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public JM jm { get; set; }
        /// <summary>
        /// DateTime.MinValue means no restore time has been set.
        /// </summary>
        public DateTime 거부복원시각 { get; set; } = DateTime.MinValue;

        public bool 예약매수스위치 { get; set; }
        public bool 신용매수스위치 { get; set; }
        public bool 익절스위치 { get; set; }
        public bool 손절스위치 { get; set; }
        public long 예약매수금액 { get; set; }
        public double 예약매수호가 { get; set; }
        public long 기초보유수량 { get; set; }

        public double 손절_호가 { get; set; }
        public double 손절_손실률 { get; set; }
        public double 손절_5일선하락율 { get; set; }
        public double 손절_일간하락율 { get; set; }

        /// <summary>
        /// Take-profit stages 1 to 5 each have a done flag, a completion date and a trigger rate.
        /// Ratios and cumulative sent quantities exist only for stages 1 to 4.
        /// </summary>
        public bool 익절실행여부1 { get; set; }
        public bool 익절실행여부2 { get; set; }
        public bool 익절실행여부3 { get; set; }
        public bool 익절실행여부4 { get; set; }
        public bool 익절실행여부5 { get; set; }
        public string 익절완료일1 { get; set; } = "";
        public string 익절완료일2 { get; set; } = "";
        public string 익절완료일3 { get; set; } = "";
        public string 익절완료일4 { get; set; } = "";
        public string 익절완료일5 { get; set; } = "";
        public double 익절실행수익률1 { get; set; }
        public double 익절실행수익률2 { get; set; }
        public double 익절실행수익률3 { get; set; }
        public double 익절실행수익률4 { get; set; }
        public double 익절실행수익률5 { get; set; }
        public double 익절실행비율1 { get; set; }
        public double 익절실행비율2 { get; set; }
        public double 익절실행비율3 { get; set; }
        public double 익절실행비율4 { get; set; }
        public long 익절누적송신1 { get; set; }
        public long 익절누적송신2 { get; set; }
        public long 익절누적송신3 { get; set; }
        public long 익절누적송신4 { get; set; }

        /// <summary>
        /// GlobalSetting.LoadTradeSetting builds one with its JM and then overlays the saved values
        /// with PopulateObject.
        /// </summary>
        public 매매설정(JM _jm)
        {
            jm = _jm;
        }
    }

    /// <summary>호가 상태 (시장구분별).</summary>
    public class HOGA
    {
    }

    /// <summary>실시간 체결 틱.</summary>
    public class RealChegyul
    {
        public string 종목코드;
        public double 현재가;
        public double 고가;
        public double 저가;
        public double 누적거래량;
    }

    // ── 차트 ──

    /// <summary>값 = ucChartNew joogiInt.</summary>
    public enum 차트주기 { 분 = 1, 일 = 2, 주 = 3, 월 = 4 }

    /// <summary>연속조회 커서.</summary>
    public class ChartCursor { public string CtsDate = "", CtsTime = ""; }

    /// <summary>브로커 차트 조회 결과.</summary>
    public class ChartItems
    {
        public string Shcode;
        public 차트주기 Period;
        public int Ncnt;            // 분 간격, 일/주/월은 0
        public bool IsNext;
        public string CtsDate = "";
        public string CtsTime = "";
        public DataTable Table;     // TableHelper.CreateChartTable() 행, 오래된 것부터. 분봉은 date 에 일시
    }

    // ── 패턴 판정 ──

    public enum PatternFamily { 수평, 사선, 기타, 제외 }

    public enum PivotKind { High, Low }

    public enum DiagonalResistanceState { Breakout, Touch, NearLimit }
}
