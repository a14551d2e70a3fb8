/*
 * Central static state for the current stock, theme and extraction lines, with events that
 * announce each change to listening panels. It also keeps a code-keyed table of stock code, name
 * and market for typed search, and a map of minute-extraction resistance prices that is swapped as
 * a whole. Events are raised on whatever thread calls the setter.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace HEALER
{
    /// <summary>앱 전역 현재 상태 — 현재 종목/테마, 추출선, 북마크 이벤트.</summary>
    public static class GlobalCurrent
    {
        public delegate void MyDel_CurrentChanged(JM jm);
        public static event MyDel_CurrentChanged CurrentJmcodeChanged;
        public static event Action<int> CurrentThemaIdChanged;
        public static event Action<string, DateTime> FmDateSelected;
        public static event Action 추출차트라인변경;
        public static event Action 분봉추출라인변경;
        public static event Action<int, string, string> eventBookmark;
        public static event Action<int, string> eventBookmarkRemove;

        public static string 현재종목코드 { get; private set; } = "";
        public static bool 초기로딩완료 { get; set; }

        // ── 현재 종목 ──
        public static void 종목선정(string code)
        {
            // Empty codes and codes missing from GlobalValue.jmDic are ignored: the current code
            // stays as it is and no event fires.
            if (string.IsNullOrEmpty(code)) return;
            if (!GlobalValue.jmDic.TryGetValue(code, out JM jm)) return;
            현재종목코드 = code;
            CurrentJmcodeChanged?.Invoke(jm);
        }

        // ── 종목 타이핑 검색 테이블 (code, name, gb) ──
        static readonly object _tableLock = new object();
        /// <summary>
        /// The primary key on code makes Rows.Find work and keeps one row per code.
        /// </summary>
        static readonly DataTable _jmTable = CreateJmTable();

        static DataTable CreateJmTable()
        {
            DataTable t = new DataTable("jm");
            t.Columns.Add("code", typeof(string));
            t.Columns.Add("name", typeof(string));
            t.Columns.Add("gb", typeof(string));
            t.PrimaryKey = new[] { t.Columns["code"] };
            return t;
        }

        public static void 종목넣기(string shcode, string name, string gubun, double price, double uplmt, double dnlmt)
        {
            lock (_tableLock)
            {
                DataRow row = _jmTable.Rows.Find(shcode);
                // Upsert: a new code adds a row, and a known code has its name and market updated.
                // A null market is stored as DBNull, which reads back as an empty string.
                if (row == null) _jmTable.Rows.Add(shcode, name, (object)gubun ?? DBNull.Value);
                else { row["name"] = name; row["gb"] = (object)gubun ?? DBNull.Value; }
            }
        }

        /// <summary>코드 앞자리 또는 종목명 일부가 맞는 행.</summary>
        public static DataRow[] 종목타이핑검색(string keyword)
        {
            // An empty keyword returns null rather than an empty array.
            if (string.IsNullOrEmpty(keyword)) return null;
            var res = new List<DataRow>();
            lock (_tableLock)
            {
                foreach (DataRow r in _jmTable.Rows)
                {
                    string code = r["code"] as string ?? "", name = r["name"] as string ?? "";
                    // Codes match by prefix and names by substring, both case-insensitive. For
                    // example, keyword "00" hits codes beginning with 00 and any name containing
                    // 00.
                    if (code.StartsWith(keyword, StringComparison.OrdinalIgnoreCase) || name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        res.Add(r);
                }
            }
            return res.ToArray();
        }

        /// <summary>[0] 코드, [1] 종목명, [2] 구분. 없으면 null.</summary>
        public static string[] 종목선정2(string shcode)
        {
            if (string.IsNullOrEmpty(shcode)) return null;
            lock (_tableLock)
            {
                DataRow r = _jmTable.Rows.Find(shcode);
                if (r != null) return new[] { shcode, r["name"] as string ?? "", r["gb"] as string ?? "" };
            }
            // Falls back to jmDic when the search table has no row for the code.
            if (GlobalValue.jmDic.TryGetValue(shcode, out JM jm)) return new[] { shcode, jm.종목명, jm.시장구분 };
            return null;
        }

        public static string 구분찾기(string shcode)
        {
            string[] a = 종목선정2(shcode);
            // Returns an empty string when neither source knows the code.
            return a == null ? "" : a[2];
        }

        // ── FM(특정 일자) 선택 ──
        public static void FM날짜선정(string code, DateTime date) => FmDateSelected?.Invoke(code, date);

        // ── 추출 차트 라인 ──
        public class ChoochoolChartLine
        {
            public string 종목코드;
            public bool 사선;
            public DateTime 날자1, 날자2;
            public double 가격1, 가격2;
            public double 저항선;
        }

        public static ChoochoolChartLine 추출차트라인 { get; private set; }

        public static void 추출차트라인설정(ChoochoolChartLine line)
        {
            추출차트라인 = line;
            추출차트라인변경?.Invoke();
        }

        // ── 분봉추출 저항선 (종목코드 → 가격) ──
        static volatile Dictionary<string, double> _분봉저항선 = new Dictionary<string, double>();

        public static double 분봉추출저항선(string code)
        {
            // 0 means there is no resistance line for the code.
            return _분봉저항선.TryGetValue(code, out double v) ? v : 0;
        }

        public static void 분봉추출저항선맵설정(Dictionary<string, double> map)
        {
            // Stores the caller's dictionary itself and raises no event; call 분봉추출라인변경알림 to notify
            // listeners.
            _분봉저항선 = map;
        }

        public static void 분봉추출라인변경알림() => 분봉추출라인변경?.Invoke();

        // ── 북마크 ──
        public static void 북마크추가(int pid, string shcode, string shname) => eventBookmark?.Invoke(pid, shcode, shname);
        public static void 북마크삭제(int pid, string shcode) => eventBookmarkRemove?.Invoke(pid, shcode);
    }
}
