/*
 * Holds all application settings as static properties and persists them. Every writable static
 * property, public or private, is written to setting.ini as a name=value line, and Load reads each
 * key back onto the property of the same name through reflection. Per-account trade settings live
 * in a JSON file keyed by account number and then stock code; alarms live in a JSON array. Load
 * runs first and also restores the last account into Boyoo and registers the saved alarms.
 * LoadTradeSetting, called per account, pushes the stored global trade switches and operating fund
 * into TradingOperation and Boyoo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HEALER
{
    /// <summary>
    /// 앱 설정. C:\Healer\setting.ini 한 파일(key=value, key = 속성 이름)에 저장하고 시작 시 Load() 한 번 읽는다.
    /// 매매설정(계좌별)과 알람은 C:\Healer\ 아래 각자의 JSON 파일.
    /// </summary>
    public static class GlobalSetting
    {
        /// <summary>
        /// Fixed absolute paths; WriteFile creates the directory on the first save.
        /// </summary>
        public const string SettingFile = @"C:\Healer\setting.ini";
        const string TradeSettingFile = @"C:\Healer\tradesetting.json";
        const string AlarmFile = @"C:\Healer\alarm.json";

        /// <summary>
        /// One lock serialises every file write and the read-modify-write of the trade file.
        /// </summary>
        static readonly object _fileLock = new object();

        // ── 접속 주소 (기본값: HEALER 서버 = 이 컴퓨터 127.0.0.1:39190, 텔레그램·DeepSeek = 실제 서비스) ──
        public static string ServerHost { get; set; } = "127.0.0.1";
        public static int ServerPort { get; set; } = 39190;
        public static string TelegramApiBase { get; set; } = "https://api.telegram.org";
        public static string DeepSeekApiBase { get; set; } = "https://api.deepseek.com";

        // ── 계좌/매매 ──
        public static double 수수료율 { get; set; } = 0.2;   // 매도세+수수료(%), 수익률에서 뺀다
        /// <summary>
        /// Private but still saved, because 저장속성 includes non-public properties. SaveLastAccount
        /// fills these from Boyoo, and Load copies them back.
        /// </summary>
        static string 마지막계좌번호 { get; set; } = "";     // Boyoo.마지막계좌번호 저장용
        static string 마지막계좌비밀번호 { get; set; } = "";
        // 자동매매 전역 스위치·운용자금 — 계좌 매매설정 적재 때 TradingOperation/Boyoo 로 되살린다 (기본 꺼짐)
        static bool 매수가능 { get; set; }
        static bool 익절가능 { get; set; }
        static bool 손절가능 { get; set; }
        /// <summary>
        /// Like the three switches above, this is set here only by Load from setting.ini and copied
        /// out by LoadTradeSetting.
        /// </summary>
        static long 운용자금 { get; set; }
        public static bool isFromHts { get; set; }
        public static bool isToHts { get; set; }
        public static bool AlarmEnabled { get; set; } = true;

        // ── 키 ──
        public static string DeepSeekApiKey { get; set; } = "";
        public static string TelegramBotToken { get; set; } = "";
        public static string TelegramChannel { get; set; } = "";

        // ── 텔레그램 / 추출 ──
        public static bool TelegramExtractSend { get; set; }
        public static bool TelegramSubDolpa { get; set; } = true;
        public static bool TelegramSubGulchim { get; set; } = true;
        public static bool TelegramSubEtc { get; set; } = true;
        public static bool TelegramExtractAuto { get; set; }
        public static int TelegramExtractAutoMinutes { get; set; } = 30;
        public static bool ChoochoolLineChecked { get; set; } = true;
        public static bool MinChoochoolLineChecked { get; set; } = true;
        public static int SichongLimitEok { get; set; } = 5000;
        public static int MinSichongLimitEok { get; set; } = 5000;
        public static double MinGuraedaegumLimitEok { get; set; } = 100;
        public static bool MinExtractAuto { get; set; }
        public static int MinExtractAutoMinutes { get; set; } = 5;
        public static HashSet<string> MinDispLabels { get; set; } = new HashSet<string>(FrmMinDispSetting.라벨전체);    // 키 없음 = 전체 라벨
        public static bool LlmReviewChecked { get; set; }
        public static int LlmReviewTimeoutSec { get; set; } = 180;
        public static bool RadarColResistance { get; set; } = true;
        public static bool RadarColSichong { get; set; } = true;
        public static bool RadarColCoincidence { get; set; } = true;
        public static bool RadarColInspection { get; set; } = true;
        public static bool MinColResistance { get; set; } = true;
        public static bool MinColDistance { get; set; } = true;
        public static bool MinColCoincidence { get; set; } = true;
        public static bool MinColInspection { get; set; } = true;

        // ── 차트 색상 (기본값 = FrmChartSetting 초기화 값) ──
        public static Color ColorMA5 { get; set; } = Color.Black;
        public static Color ColorMA20 { get; set; } = Color.Black;
        public static Color ColorMA60 { get; set; } = Color.Black;
        public static Color ColorMA120 { get; set; } = Color.Black;
        public static Color ColorMA240 { get; set; } = Color.Black;
        public static Color ColorMA330 { get; set; } = Color.Black;
        public static Color ColorMACustom { get; set; } = Color.Black;
        public static Color ColorMACustom2 { get; set; } = Color.DarkOrange;
        public static Color ColorMACustom3 { get; set; } = Color.Purple;
        public static Color ColorBollingerBorder { get; set; } = Color.Black;
        public static Color ColorBollingerFill { get; set; } = Color.Black;
        public static Color ColorLine { get; set; } = Color.Blue;
        public static Color ColorDiagonal { get; set; } = Color.Black;
        public static Color ColorUpperLine { get; set; } = Color.Red;
        public static Color ColorJisu { get; set; } = Color.Gray;
        public static Color ColorChoochoolLine { get; set; } = Color.DarkOrange;
        public static Color ColorChartFigureBg { get; set; } = Color.FromArgb(240, 240, 240);
        public static Color ColorChartDataBg { get; set; } = Color.White;
        public static Color ColorCandleRising { get; set; } = Color.FromArgb(206, 41, 8);
        public static Color ColorCandleFalling { get; set; } = Color.FromArgb(16, 99, 189);
        public static Color ColorChartText { get; set; } = Color.Black;
        public static Color ColorChartGrid { get; set; } = Color.FromArgb(220, 220, 220);
        public static Color ColorChartFrame { get; set; } = Color.FromArgb(180, 180, 180);

        /// <summary>
        /// SaveChartColors does not raise this; callers raise it with RaiseColorsChanged after
        /// changing colours.
        /// </summary>
        public static event Action ColorsChanged;
        public static void RaiseColorsChanged() => ColorsChanged?.Invoke();

        // ── Save… (값 반영 후 파일 저장) ──
        public static void Set_isFromHts(bool v) { isFromHts = v; Save(); }
        public static void Set_isToHts(bool v) { isToHts = v; Save(); }
        public static void SaveChartColors() => Save();
        public static void SaveDeepSeekApiKey(string key) { DeepSeekApiKey = (key ?? "").Trim(); Save(); }
        public static void SaveTelegramSetting(string token, string channel) { TelegramBotToken = token ?? ""; TelegramChannel = channel ?? ""; Save(); }
        public static void SaveTelegramExtractSend(bool v) { TelegramExtractSend = v; Save(); }
        public static void SaveTelegramSubFilters(bool dolpa, bool gulchim, bool etc) { TelegramSubDolpa = dolpa; TelegramSubGulchim = gulchim; TelegramSubEtc = etc; Save(); }
        public static void SaveTelegramExtractAuto(bool v) { TelegramExtractAuto = v; Save(); }
        public static void SaveTelegramExtractAutoMinutes(int v) { TelegramExtractAutoMinutes = v; Save(); }
        public static void SaveChoochoolLineChecked(bool v) { ChoochoolLineChecked = v; Save(); }
        public static void SaveMinChoochoolLineChecked(bool v) { MinChoochoolLineChecked = v; Save(); }
        public static void SaveSichongLimitEok(int v) { SichongLimitEok = v; Save(); }
        public static void SaveMinSichongLimitEok(int v) { MinSichongLimitEok = v; Save(); }
        /// <summary>
        /// Rounded to one decimal before saving: 123.456 is stored as 123.5.
        /// </summary>
        public static void SaveMinGuraedaegumLimitEok(double v) { MinGuraedaegumLimitEok = Math.Round(v, 1); Save(); }
        public static void SaveMinExtractAuto(bool v) { MinExtractAuto = v; Save(); }
        public static void SaveMinExtractAutoMinutes(int v) { MinExtractAutoMinutes = v; Save(); }
        /// <summary>
        /// A null list makes Save skip the key entirely, so on the next Load it stays at its
        /// default of every label.
        /// </summary>
        public static void SaveMinDispLabels(IEnumerable<string> labels) { MinDispLabels = labels == null ? null : new HashSet<string>(labels); Save(); }
        public static void SaveLlmReviewChecked(bool v) { LlmReviewChecked = v; Save(); }
        public static void SaveRadarColResistance(bool v) { RadarColResistance = v; Save(); }
        public static void SaveRadarColSichong(bool v) { RadarColSichong = v; Save(); }
        public static void SaveRadarColCoincidence(bool v) { RadarColCoincidence = v; Save(); }
        public static void SaveRadarColInspection(bool v) { RadarColInspection = v; Save(); }
        public static void SaveMinColResistance(bool v) { MinColResistance = v; Save(); }
        public static void SaveMinColDistance(bool v) { MinColDistance = v; Save(); }
        public static void SaveMinColCoincidence(bool v) { MinColCoincidence = v; Save(); }
        public static void SaveMinColInspection(bool v) { MinColInspection = v; Save(); }

        /// <summary>마지막 선택 계좌(번호/비밀번호)를 저장. Load() 가 Boyoo 로 되살린다.</summary>
        public static void SaveLastAccount()
        {
            // Null values become empty strings so that Save does not drop these keys.
            마지막계좌번호 = Boyoo.마지막계좌번호 ?? "";
            마지막계좌비밀번호 = Boyoo.마지막계좌비밀번호 ?? "";
            Save();
        }

        // ── 파일 ──
        static IEnumerable<PropertyInfo> 저장속성()
        {
            // Every static property with a setter, public or not, is persisted. Adding such a
            // property adds a key automatically; renaming one orphans the old key in the file.
            return typeof(GlobalSetting).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(p => p.CanWrite);
        }

        /// <summary>설정 파일을 읽고(없으면 기본값), 마지막 계좌와 알람을 되살린다. 시작 시 한 번.</summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(SettingFile))
                {
                    // Maps each property name to its PropertyInfo; lookups are case-sensitive.
                    var props = 저장속성().ToDictionary(p => p.Name);
                    foreach (string line in File.ReadAllLines(SettingFile, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // Skips lines without '=' or starting with it. The key is trimmed and
                        // unknown keys are ignored, so stale keys in the file do no harm.
                        if (eq <= 0) continue;
                        if (!props.TryGetValue(line.Substring(0, eq).Trim(), out PropertyInfo p)) continue;
                        // A value that fails to convert is logged, that property keeps its
                        // default, and the remaining lines still load.
                        try { p.SetValue(null, FromText(p.PropertyType, line.Substring(eq + 1))); }
                        catch (Exception ex) { MyLog.AddLogMM("[설정] " + p.Name + " 읽기 실패: " + ex.Message); }
                    }
                }
            }
            catch (Exception ex) { MyLog.AddLogMM("[설정] setting.ini 읽기 실패: " + ex.Message); }

            // Runs even if reading the file failed, in which case Boyoo gets the default empty
            // strings.
            Boyoo.마지막계좌번호 = 마지막계좌번호;
            Boyoo.마지막계좌비밀번호 = 마지막계좌비밀번호;
            LoadAlarmSetting();
        }

        /// <summary>
        /// Writes one CRLF-terminated name=value line per non-null property, replacing the file's
        /// contents.
        /// </summary>
        static void Save()
        {
            var sb = new StringBuilder();
            foreach (PropertyInfo p in 저장속성())
            {
                object v = p.GetValue(null);
                if (v == null) continue;
                sb.Append(p.Name).Append('=').Append(ToText(v)).Append("\r\n");
            }
            WriteFile(SettingFile, sb.ToString());
        }

        static string ToText(object v)
        {
            // Colours round-trip as 8 hex digits of ARGB. FromArgb(206, 41, 8) is stored as
            // FFCE2908. Parsing that back with HexNumber gives the same 32-bit value, even though
            // it exceeds int.MaxValue when read as unsigned.
            if (v is Color c) return c.ToArgb().ToString("X8");
            // Sets are stored comma-joined; FromText splits on commas and drops empty parts.
            if (v is HashSet<string> set) return string.Join(",", set);
            // Numbers use the invariant culture so a decimal point survives locales that use a
            // comma.
            if (v is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            // Everything else, strings and bools included, uses ToString. Line breaks are removed
            // or turned into spaces so one value cannot spill onto a second line.
            return v.ToString().Replace("\r", "").Replace("\n", " ");
        }

        static object FromText(Type t, string s)
        {
            // String values are taken verbatim after '='; every other type is trimmed first.
            if (t == typeof(string)) return s;
            if (t == typeof(Color)) return Color.FromArgb(int.Parse(s.Trim(), NumberStyles.HexNumber));
            if (t == typeof(HashSet<string>)) return new HashSet<string>(s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            // Covers bool, int, long and double; bool parses the True/False text that ToString
            // wrote.
            return Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
        }

        static void WriteFile(string path, string text)
        {
            lock (_fileLock)
            {
                string dir = Path.GetDirectoryName(path);
                // Guards against a path with no directory part.
                if (dir != "") Directory.CreateDirectory(dir);
                File.WriteAllText(path, text, Encoding.UTF8);
            }
        }

        // ── 매매설정 (계좌번호 → 종목코드 → 설정) ──
        static Dictionary<string, Dictionary<string, JObject>> ReadTradeFile()
        {
            // A missing file and a JSON null both give an empty map. Callers hold _fileLock while
            // reading.
            if (!File.Exists(TradeSettingFile)) return new Dictionary<string, Dictionary<string, JObject>>();
            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, JObject>>>(File.ReadAllText(TradeSettingFile, Encoding.UTF8))
                   ?? new Dictionary<string, Dictionary<string, JObject>>();
        }

        /// <summary>TradingOperation.Array매매설정 을 적재 계좌 몫으로 저장 (실패 시 예외).</summary>
        public static void SaveTradeSetting()
        {
            // Saves under the account whose settings were loaded, falling back to the current
            // account and then to an empty key.
            string acc = TradingOperation.매매설정로드계좌 ?? Boyoo.현재계좌번호 ?? "";
            lock (_fileLock)
            {
                // Read-modify-write under the lock: other accounts' entries are kept, and this
                // account's entry is replaced wholesale by the current snapshot.
                var all = ReadTradeFile();
                var mine = new Dictionary<string, JObject>();
                foreach (매매설정 m in TradingOperation.Snapshot매매설정())
                    if (m?.jm != null) mine[m.jm.종목코드] = JObject.FromObject(m);
                all[acc] = mine;
                // I/O and serialization errors propagate to the caller.
                WriteFile(TradeSettingFile, JsonConvert.SerializeObject(all, Formatting.Indented));
            }
        }

        /// <summary>매매설정을 비우고 그 계좌의 저장분을 다시 올린다 (jmDic 에 있는 종목만).</summary>
        public static void LoadTradeSetting(string 계좌번호)
        {
            // Clears first, so a missing or unreadable file leaves this account with no settings.
            TradingOperation.매매설정전체소거("계좌 매매설정 적재(" + 계좌번호 + ")");
            Dictionary<string, JObject> mine = null;
            try
            {
                // A null account number is looked up as an empty key.
                lock (_fileLock) ReadTradeFile().TryGetValue(계좌번호 ?? "", out mine);
            }
            catch (Exception ex) { MyLog.AddLogMM("[매매설정] 읽기 실패: " + ex.Message); }
            if (mine != null)
            {
                foreach (var kv in mine)
                {
                    // Stocks no longer in jmDic are skipped, and the next SaveTradeSetting drops
                    // them from the file.
                    if (!GlobalValue.jmDic.TryGetValue(kv.Key, out JM jm)) continue;
                    // Reuses the JM's existing setting object when there is one, so references
                    // held elsewhere see the loaded values.
                    매매설정 m = jm._매매설정 ?? (jm._매매설정 = new 매매설정(jm));
                    // Overlays only the saved fields: properties absent from the JSON keep their
                    // current values, and jm is untouched because of JsonIgnore.
                    JsonConvert.PopulateObject(kv.Value.ToString(), m);
                    TradingOperation.매매설정추가(m);
                }
            }
            // The global switches and operating fund come from setting.ini, so they are the same
            // whichever account is loaded.
            TradingOperation.매수가능 = 매수가능;
            TradingOperation.익절가능 = 익절가능;
            TradingOperation.손절가능 = 손절가능;
            Boyoo.운용자금 = 운용자금;
            // Set last: FrmMain.Check장부준비 compares this value to the current account, so the gate
            // cannot open before the settings above are in place.
            TradingOperation.매매설정로드계좌 = 계좌번호;
            MyLog.AddLogMM($"[매매설정] {계좌번호} 적재 {TradingOperation.Cnt매매설정}건");
        }

        // ── 알람 ──
        public static void SaveAlarmSetting()
        {
            // Each alarm becomes an object holding its code, name, enabled flag and parallel
            // arrays of prices and above/below flags.
            var arr = new JArray();
            foreach (AlarmSetting s in AlarmOperation.Snapshot())
                arr.Add(new JObject { ["종목코드"] = s.종목코드, ["종목명"] = s.종목명, ["사용"] = s.사용, ["가격"] = new JArray(s.가격), ["이상"] = new JArray(s.이상) });
            WriteFile(AlarmFile, arr.ToString());
        }

        static void LoadAlarmSetting()
        {
            try
            {
                if (!File.Exists(AlarmFile)) return;
                // A malformed entry throws into the outer catch, which logs and stops. Alarms
                // registered before it stay; later ones are not loaded.
                foreach (JObject o in JArray.Parse(File.ReadAllText(AlarmFile, Encoding.UTF8)))
                {
                    var s = new AlarmSetting((string)o["종목코드"], (string)o["종목명"]) { 사용 = (bool)o["사용"] };
                    double[] 가격 = o["가격"].ToObject<double[]>();
                    bool[] 이상 = o["이상"].ToObject<bool[]>();
                    // Copies at most AlarmSetting.MAX slots; a shorter saved array leaves the
                    // remaining slots as the constructor set them.
                    Array.Copy(가격, s.가격, Math.Min(가격.Length, AlarmSetting.MAX));
                    Array.Copy(이상, s.이상, Math.Min(이상.Length, AlarmSetting.MAX));
                    AlarmOperation.알람등록(s);
                }
            }
            catch (Exception ex) { MyLog.AddLogMM("[알람] 읽기 실패: " + ex.Message); }
        }
    }
}
