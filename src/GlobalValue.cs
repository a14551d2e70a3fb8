using System.Collections.Concurrent;

namespace HEALER
{
    /// <summary>앱 전역 값 — 종목 사전과 로그인 아이디.</summary>
    public static class GlobalValue
    {
        // 종목코드(6자리) → JM
        public static ConcurrentDictionary<string, JM> jmDic { get; } = new ConcurrentDictionary<string, JM>();

        // HEALER 서버 로그인 아이디 ("devaccount" 면 TEST 탭 표시)
        public static string LoginId { get; set; } = "";

        /// <summary>종목 등록. 이미 있는 코드면 null.</summary>
        public static JM AddJm(string shcode, string name, string 시장구분, string etf구분, double 기준가, double 상한가, double 하한가)
        {
            if (jmDic.ContainsKey(shcode)) return null;
            JM jm = new JM(shcode, name, 시장구분, etf구분, 기준가, 상한가, 하한가);
            return jmDic.TryAdd(shcode, jm) ? jm : null;
        }
    }
}
