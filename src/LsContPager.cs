using System;
using System.Collections.Generic;

namespace HEALER
{
    // LS OpenAPI 차트 연속조회 페이저 — 페이지 상한으로 무한루프 차단.

    /// <summary>티커 1건의 연속조회 한 사이클 진행 상태.</summary>
    internal sealed class LsContState
    {
        public bool IsNext;                 // true 면 재요청(연속키 사용)
        public HashSet<string> Seen;        // 중복 방지(현 사이클)
        public int Pages;                   // 받은 페이지 수(상한 검사용)
        public System.DateTime BeganAt;
        public string Cts = "";
        /// <summary>
        /// Hands over the set and clears the field, so a second call returns null.
        /// </summary>
        public HashSet<string> TakeSeen() { var s = Seen; Seen = null; return s; }
    }

    internal static class LsContPager
    {
        public const int 페이지상한 = 20;   // 초과 시 무한루프 의심 차단

        public enum 판정 { 계속, 완주, 폐기 }

        /// '1'/'Y' 이면 연속(true). '0'/'N'/NUL/' ' 는 끝(false).
        /// 그 외 문자는 예상밖=true 로 표시하고 false.
        public static bool ParseContinue(byte cCont, out bool 예상밖)
        {
            예상밖 = false;
            // Any byte other than the eight listed sets the unexpected flag and is treated as the
            // end.
            if (cCont == 0x31 || cCont == 0x59) return true;                           // '1','Y'
            if (cCont == 0x30 || cCont == 0x4E || cCont == 0x00 || cCont == 0x20) return false; // '0','N','NUL',' '
            예상밖 = true;
            return false;
        }

        /// 사이클 시작. 이후 이어받기면 cts=Cts, 신규면 Seen/Pages/Cts 리셋 후 false.
        public static bool Begin요청(LsContState st, DateTime now, out string cts)
        {
            // Only a fresh cycle resets state; a continuing request keeps Seen, Pages and BeganAt
            // so the page cap spans the whole cycle.
            if (!st.IsNext) { st.Seen = new HashSet<string>(); st.Pages = 0; st.BeganAt = now; st.Cts = ""; }
            cts = st.Cts;
            return st.IsNext;
        }

        /// 페이지 응답 판정. contFlag=ParseContinue 반환값, newCtsRaw=이 페이지 Trim 전 연속키, 이상사유=폐기 사유(비폐기는 null).
        public static 판정 On응답(LsContState st, bool contFlag, string newCtsRaw, out string 이상사유)
        {
            이상사유 = null;
            st.Pages++;
            if (!contFlag) { st.IsNext = false; st.Cts = ""; return 판정.완주; }      // 정상 끝
            var prev = (st.Cts ?? "").Trim();
            var next = (newCtsRaw ?? "").Trim();
            // The cap is checked only on continuing pages, so with a cap of 20 the 20th page that
            // still flags continuation drops the cycle, while a cycle ending on page 20 completes
            // normally.
            if (st.Pages >= 페이지상한) 이상사유 = "페이지 상한(" + 페이지상한 + ") 도달";
            else if (next.Length == 0) 이상사유 = "연속 플래그인데 연속키 공백";
            else if (next == prev) 이상사유 = "연속키 무진행('" + next + "')";
            if (이상사유 != null) { 사이클폐기(st); return 판정.폐기; }
            // Comparisons use the trimmed key, but the untrimmed raw key is stored and sent back
            // as the next request's continuation key.
            st.IsNext = true; st.Cts = newCtsRaw;                                    // 안 깎인 Raw 를 보관
            return 판정.계속;
        }

        public static void 사이클폐기(LsContState st) { st.IsNext = false; st.Cts = ""; st.Seen = null; st.Pages = 0; }
    }
}
