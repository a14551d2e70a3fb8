namespace HEALER
{
    /// <summary>LS 세션이 끊기면 마지막으로 성공한 로그인 정보로 조용히 다시 로그인한다.</summary>
    public static class LsAutoRelogin
    {
        private static bool _isReal;
        private static string _id, _pw, _certPw;
        private static volatile bool _armed = false;   // 로그인 완료 후에만 재로그인

        // 로그인 창이 로그인 성공 후 호출
        public static void Remember(bool isReal, string id, string pw, string certPw)
        {
            _isReal = isReal; _id = id; _pw = pw; _certPw = certPw;
        }

        // 종목마스터 수신(로그인 완료) 시 호출 — 이후 절단을 감시
        public static void Arm()
        {
            _armed = true;
        }

        public static void OnSessionLost(string reason)
        {
            // 한 번 끊김에 한 번만 — 재로그인이 성공하면 Arm 으로 다시 무장된다
            if (!_armed) return;
            _armed = false;
            if (string.IsNullOrEmpty(_id))
            {
                MyLog.AddLogMM($"[자동재로그인] {reason} — 저장된 로그인 정보 없음, 재로그인 생략");
                return;
            }
            MyLog.AddLogMM($"[자동재로그인] {reason} — 재로그인 시도");
            string r = ClassEbest.TryEbestLogin(_isReal, _id, _pw, _certPw, silent: true);
            MyLog.AddLogMM("[자동재로그인] " + r);
        }
    }
}
