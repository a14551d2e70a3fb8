using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace HEALER
{
    /// <summary>한 개 알람의 발동 결과.</summary>
    public sealed class AlarmHit
    {
        public double 가격;
        public bool 이상;   // true: 상방돌파, false: 하방돌파
    }

    /// <summary>종목별 알람 설정(최대 MAX개 가격).
    /// 슬롯별 On/Off: 가격[i]>0 이면 활성, 이상[i]로 돌파 방향 구분.
    /// 실시간 경로에서 현재가를 넘겨 호출합니다(Evaluate).
    /// 호출자(OnChegyul)가 TelegramClient.HasConfig 확인 후에만 Evaluate를 호출하므로
    /// 토큰이 없을 때는 평가·발동되지 않습니다.</summary>
    public class AlarmSetting
    {
        public const int MAX = 4;

        public string 종목코드 { get; set; }
        public string 종목명 { get; set; }

        /// <summary>false 이면 전체 알람 정지. 기본 true.</summary>
        public bool 사용 { get; set; } = true;

        public double[] 가격 = new double[MAX];
        public bool[] 이상 = new bool[MAX];

        /// <summary>슬롯별 직전 가격. NaN이면 아직 이전 틱이 없어 돌파를 판정하지 않습니다.</summary>
        readonly double[] 직전가 = new double[MAX];
        /// <summary>슬롯별 발동 여부(1=이미 발동). 한 번 발동한 슬롯은 재무장 전까지 다시 발동하지 않습니다.</summary>
        readonly int[] 발동 = new int[MAX];

        public AlarmSetting(string code, string name)
        {
            종목코드 = code;
            종목명 = name;
            // NaN marks "no previous tick", so the first tick after construction only records a
            // price.
            for (int i = 0; i < MAX; i++) 직전가[i] = double.NaN;
        }

        /// <summary>활성(가격>0)인 슬롯이 하나라도 있는지. 모두 비우면 호출자가 알람 삭제.</summary>
        public bool 활성슬롯있음()
        {
            for (int i = 0; i < MAX; i++)
                if (가격[i] > 0) return true;
            return false;
        }

        /// <summary>모든 슬롯의 직전가와 발동 여부를 초기화합니다.</summary>
        public void 재무장()
        {
            for (int i = 0; i < MAX; i++)
            {
                직전가[i] = double.NaN;
                System.Threading.Volatile.Write(ref 발동[i], 0);
            }
        }

        /// <summary>슬롯별 직전가/발동 여부는 런타임 전용입니다. 같은 가격·방향의 슬롯은 기존 룰의 상태를
        /// 이어받고, 바뀌었거나 비활성인 슬롯은 초기화합니다.</summary>
        public void 런타임상태이어받기(AlarmSetting old)
        {
            for (int i = 0; i < MAX; i++)
            {
                // State carries over only when the slot keeps the same positive price and
                // direction. A changed level or direction starts fresh, so it cannot fire from a
                // stale previous price.
                if (old != null && 가격[i] > 0 && 가격[i] == old.가격[i] && 이상[i] == old.이상[i])
                {
                    직전가[i] = old.직전가[i];
                    System.Threading.Volatile.Write(ref 발동[i], System.Threading.Volatile.Read(ref old.발동[i]));
                }
                else
                {
                    직전가[i] = double.NaN;
                    System.Threading.Volatile.Write(ref 발동[i], 0);
                }
            }
        }

        /// <summary>현재가 틱을 받아 발동한 알람 목록을 반환(없으면 null).
        /// 이전 가격 이력이 있어야 발동하며(첫 틱은 이력 저장만), 발동한 슬롯은 다시 발동하지 않습니다.</summary>
        /// <param name="price">현재가. 0 이하 또는 NaN 이면 평가 안 함.</param>
        /// <returns>이번 틱에 기준을 넘은 알람들의 가격/방향. 없으면 null.</returns>
        public List<AlarmHit> Evaluate(double price)
        {
            if (!사용) return null;
            if (double.IsNaN(price) || price <= 0) return null;
            List<AlarmHit> hits = null;
            for (int i = 0; i < MAX; i++)
            {
                double a = 가격[i];
                if (a <= 0) continue;
                // Once a slot has fired it is skipped entirely until 재무장 or a changed rule resets
                // it.
                if (System.Threading.Volatile.Read(ref 발동[i]) != 0) continue;
                double prev = 직전가[i];
                // The previous price is stored before the first-tick check, so the next tick has a
                // baseline. Fired slots skip this step and keep their old value until re-armed.
                직전가[i] = price;
                if (double.IsNaN(prev)) continue;   // 첫 틱
                // Fires only on a strict crossing: for an upward rule at 30,000, prev 29,900 then
                // 30,000 fires, but prev 30,000 then 30,100 does not, because prev must be below
                // the level.
                bool fire = 이상[i] ? (prev < a && price >= a) : (prev > a && price <= a);
                // CompareExchange lets only one thread flip the slot from 0 to 1, so two ticks
                // racing on the same slot send a single message.
                if (fire && System.Threading.Interlocked.CompareExchange(ref 발동[i], 1, 0) == 0)
                {
                    if (hits == null) hits = new List<AlarmHit>();
                    hits.Add(new AlarmHit { 가격 = a, 이상 = 이상[i] });
                }
            }
            return hits;
        }

        /// <summary>그리드(알람 컬럼) 표시용 요약. 예: "30,500↑, 30,000↓"</summary>
        public string 요약()
        {
            var parts = new List<string>();
            for (int i = 0; i < MAX; i++)
                if (가격[i] > 0) parts.Add(가격[i].ToString("N0") + (이상[i] ? "↑" : "↓"));
            return string.Join(", ", parts);
        }
    }

    /// <summary>알림 룰 저장소(메모리).
    /// 실시간 틱 스레드와 UI 스레드가 함께 읽고 쓰므로 ConcurrentDictionary.
    /// 실시간 틱마다 설정된 알람을 검토해 발동 시 즉시 텔레그램 발송.</summary>
    public static class AlarmOperation
    {
        static readonly ConcurrentDictionary<string, AlarmSetting> _dic =
            new ConcurrentDictionary<string, AlarmSetting>();

        /// <summary>알람이 등록/변경될 때 종목코드를 알립니다.</summary>
        public static event Action<string> 알람변경됨;
        public static event Action<string> 알람삭제됨;

        public static AlarmSetting 알람찾기(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            return _dic.TryGetValue(code, out var s) ? s : null;
        }

        public static AlarmSetting[] Snapshot()
        {
            var a = new List<AlarmSetting>(_dic.Values);
            // Ordinal sort by code gives a stable display order that does not depend on culture.
            a.Sort((x, y) => string.CompareOrdinal(x.종목코드, y.종목코드));
            return a.ToArray();
        }

        public static void 알람등록(AlarmSetting s)
        {
            if (s == null || string.IsNullOrEmpty(s.종목코드)) return;
            // Registration always re-arms, so a rule added this way ignores any earlier firing.
            s.재무장();
            _dic[s.종목코드] = s;
            알람변경됨?.Invoke(s.종목코드);
        }

        /// <summary>알람 저장. 파일은 건드리지 않고 메모리에 반영 + 이벤트만 발행합니다.
        /// 활성 슬롯이 없으면 알람을 제거합니다.</summary>
        public static void 알람저장(AlarmSetting s)
        {
            if (s == null || string.IsNullOrEmpty(s.종목코드)) return;
            // Saving with every slot empty removes the entry and raises 알람삭제됨 instead of 알람변경됨.
            if (!s.활성슬롯있음())
            {
                알람제거(s.종목코드);
                return;
            }

            // Replacing the stored object with a new one keeps the fired and previous-price state
            // of unchanged slots. Saving the same instance again, or a new code, re-arms every
            // slot.
            if (_dic.TryGetValue(s.종목코드, out var old) && !ReferenceEquals(old, s))
                s.런타임상태이어받기(old);
            else
                s.재무장();

            _dic[s.종목코드] = s;
            알람변경됨?.Invoke(s.종목코드);
        }

        public static void 알람제거(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            if (_dic.TryRemove(code, out _))
                알람삭제됨?.Invoke(code);
        }

        /// <summary>외부(파일 재로드 등)에서 표시 갱신을 알릴 때 사용.</summary>
        public static void 표시갱신통지(string code) => 알람변경됨?.Invoke(code);

        /// <summary>실시간 체결 틱을 설정된 알람에 검토하고 발동 시 텔레그램 발송.
        /// 알람 사용이 꺼져 있거나 토큰/채팅ID가 없으면(HasConfig) 평가하지 않습니다.</summary>
        /// <param name="c">실시간 체결 틱(종목코드·현재가).</param>
        public static void OnChegyul(RealChegyul c)
        {
            if (!GlobalSetting.AlarmEnabled) return;   // 공용 켜기/끄기
            if (c == null || string.IsNullOrEmpty(c.종목코드)) return;
            // The dictionary lookup comes before the HasConfig check, so ticks for codes without
            // alarms return after one lookup.
            if (!_dic.TryGetValue(c.종목코드, out var s)) return;   // 알림 설정 없는 틱은 즉시 스킵(저비용)
            if (!TelegramClient.HasConfig) return;     // 토큰/채팅ID 없으면 평가·발송 안 함

            var hits = s.Evaluate(c.현재가);
            if (hits == null || hits.Count == 0) return;

            // 발동 시 시나리오 동봉. 없으면 생략.
            string scenario = GlobalValue.jmDic.TryGetValue(c.종목코드, out var jm) ? (jm.scenario ?? "") : "";
            scenario = scenario.Trim();
            foreach (var h in hits)
            {
                string dir = h.이상 ? "상방돌파" : "하방돌파";
                string msg = "🔔 " + (s.종목명 ?? s.종목코드) + " " + h.가격.ToString("N0") + " " + dir
                             + "\n현재가 " + c.현재가.ToString("N0");
                if (scenario.Length > 0)
                    msg += "\n\n[시나리오]\n" + scenario;
                TelegramClient.SendMessageFireAndForget(msg);
            }
        }
    }
}
