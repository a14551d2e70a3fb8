/*
 * Sends the candle text visible on the owner window's chart to DeepSeekClient.AskAsync with the
 * rule book as system prompt, logs the verdict and saves it as a numbered file. It also saves the
 * same candles with memo text and a chart image into one of several folders, fetches t1716 rows
 * through XingApiLib.RawQuery into a text file, and ranks similar saved cases with
 * ChartSimilarity.FindSimilar. The state these share is _roleBookText, _seq (seeded from the
 * request folder), and the _t1716 fields that the asynchronous callbacks read after a request.
 * Output goes to the read-only conversation pane through AppendLine. Worker and library callbacks
 * come back to the UI thread with BeginInvoke. Busy flags and disabled buttons keep a second
 * request of the same kind from starting while one is pending.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HEALER
{
    public class FrmRoleBookTest : DevExpress.XtraEditors.XtraForm
    {
        private System.Windows.Forms.SplitContainer splitContainer1;

        private const string RoleBookDir = @"C:\Healer\RoleBook";
        /// <summary>
        /// Read as UTF-8 by LoadRoleBook and never written; each save folder below is created with
        /// Directory.CreateDirectory just before the first write into it.
        /// </summary>
        private const string RoleBookFile = @"C:\Healer\RoleBook\룰북.txt";
        /// <summary>
        /// Holds two kinds of files: numbered ones from SaveRequest and name_date packets from
        /// btnSavePanjungRequest_Click. GetNextRequestNo counts only names whose text before the
        /// first underscore parses as an integer.
        /// </summary>
        private const string RequestDir = @"C:\Healer\RoleBook\판정요청"; // Owner의 현재 차트 캔들 텍스트 + 판정 결과 저장
        private const string CorrectDir = ChartSimilarity.CorpusDir;   // 사람이 판단한 정답 텍스트 저장 (유사판례 코퍼스와 같은 폴더)
        private const string MyOpinionDir = @"C:\Healer\RoleBook\정답지_내의견";
        private const string BojungDir = @"C:\Healer\RoleBook\추출보정";
        private const string T1716Dir = @"C:\Healer\RoleBook\T1716기관외인FM데이터";

        /// <summary>
        /// Empty means no usable rule book, and btnSendDecisionRequest_Click refuses to send while
        /// it is empty.
        /// </summary>
        private string _roleBookText = "";   // 룰북 본문(System 프롬프트로 전송)
        /// <summary>
        /// Holds the last number handed out, so the next send uses _seq + 1.
        /// </summary>
        private int _seq; // 채팅 일련번호

        public FrmRoleBookTest()
        {
            // Must run first, because every following step touches controls it creates.
            InitializeComponent();

            ApplyConversationLayout();
            // Silent only suppresses the message boxes; a missing or unreadable file still leaves
            // _roleBookText empty.
            LoadRoleBook(silent: true);
            // Example: if the folder holds 7_a.txt and 12_b.txt, GetNextRequestNo returns 13, _seq
            // becomes 12, and the first send of this session is numbered 13.
            _seq = GetNextRequestNo() - 1; // 기존 저장된 번호 이후부터 이어서 (앱 재시작해도 유지)

            // 키 저장소는 GlobalSetting 하나 — 비어 있을 때만 예전 키 파일을 읽어 채움
            this.txtDeepSeekApiKey.Text = GlobalSetting.DeepSeekApiKey ?? "";
            // A failure while reading the old key file is swallowed and leaves the box empty, so
            // the send button reports the missing key instead.
            if (string.IsNullOrEmpty(this.txtDeepSeekApiKey.Text))
                try { this.txtDeepSeekApiKey.Text = DeepSeekClient.LoadApiKey(ApiKeyPath) ?? ""; } catch { }

            // Handlers are attached here; btnClear is the exception and is wired in
            // InitializeComponent.
            this.btnLoadRoleBook.Click += (s, e) => LoadRoleBook(silent: false);
            this.btnSendDecisionRequest.Click += btnSendDecisionRequest_Click;
            this.btnSaveCorrect.Click += btnSaveCorrect_Click;
            this.btnSaveJungdapjiMyOpinion.Click += btnSaveJungdapjiMyOpinion_Click;
            this.btnSavePanjungRequest.Click += btnSavePanjungRequest_Click;
            this.btnSaveBojung.Click += btnSaveBojung_Click;
            this.btnGet1716.Click += btnGet1716_Click;
            this.btnSimilar.Click += btnSimilar_Click;
        }

        /// <summary>
        /// Runs once from the constructor and changes the sections the document has at that point.
        /// </summary>
        private void ApplyConversationLayout()
        {
            rEditConversationDisplay.ActiveViewType = RichEditViewType.Simple;
            foreach (Section sec in rEditConversationDisplay.Document.Sections)
            {
                sec.Margins.Left = 0f;
                sec.Margins.Top = 0f;
                sec.Margins.Right = 0f;
                sec.Margins.Bottom = 0f;
            }
        }

        /// <summary>
        /// Each path sets _roleBookText: file text on success, "" when the file is missing or
        /// reading throws.
        /// </summary>
        private void LoadRoleBook(bool silent)
        {
            try
            {
                if (File.Exists(RoleBookFile))
                {
                    // The count shown in the message is the number of chars in the string, not
                    // bytes.
                    _roleBookText = File.ReadAllText(RoleBookFile, System.Text.Encoding.UTF8);
                    if (!silent)
                        XtraMessageBox.Show(this, $"룰북 로드 완료 ({_roleBookText.Length:#,0}자)", "룰북",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    _roleBookText = "";
                    if (!silent)
                        XtraMessageBox.Show(this, $"룰북 파일이 없습니다:\n{RoleBookFile}", "룰북",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                _roleBookText = "";
                if (!silent)
                    XtraMessageBox.Show(this, "룰북 로드 실패: " + ex.Message, "룰북",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Owner(FrmMain)의 현재 차트(ucChartNew) 조회
        private ucChartNew GetChart()
        {
            // Prefers the Owner set by whoever opened this form and falls back to the first open
            // FrmMain. The result is null when neither exists.
            FrmMain m = this.Owner as FrmMain
                        ?? Application.OpenForms.OfType<FrmMain>().FirstOrDefault();
            // A null FrmMain gives a null chart, and callers treat that as having no candles.
            return m?.uct;
        }

        // Owner의 현재 차트에 보이는 캔들 텍스트(누적순, 시간변환 없음)
        private string GetVisibleCandleText()
        {
            // Null when no chart is found; every caller tests with IsNullOrEmpty.
            return GetChart()?.GetVisibleCandleText();
        }


        // API Key: 바이너리에 박지 않고 로컬 파일에서 읽음 (공개 빌드 안전)
        private const string ApiKeyPath = @"C:\Healer\RoleBook\deepseek_apikey.txt";

        /// <summary>
        /// The checks run in the order key, rule book, candle text. Each one returns before _seq is
        /// touched, so a rejected click uses up no number.
        /// </summary>
        private async void btnSendDecisionRequest_Click(object sender, EventArgs e)
        {
            string apiKey = txtDeepSeekApiKey.Text.Trim();
            if (string.IsNullOrEmpty(apiKey))
            {
                XtraMessageBox.Show(this, "API Key를 입력하세요.");
                txtDeepSeekApiKey.Focus();
                return;
            }
            if (string.IsNullOrEmpty(_roleBookText))
            {
                XtraMessageBox.Show(this, "룰북이 비어 있습니다. [룰북 재로드]를 누르거나 룰북 파일을 확인하세요.");
                return;
            }

            string candleData = GetVisibleCandleText();
            if (string.IsNullOrEmpty(candleData))
            {
                XtraMessageBox.Show(this, "차트에 보이는 캔들이 없습니다. 차트를 먼저 띄워주세요.");
                return;
            }

            // 입력한 키를 설정에 저장 (다음 실행에 자동 입력, FrmKeySetting과 같은 저장소)
            try
            {
                // The key is written only when it differs from the stored one, and a failed write
                // is ignored so that it does not block the request.
                if (apiKey != GlobalSetting.DeepSeekApiKey) GlobalSetting.SaveDeepSeekApiKey(apiKey);
            }
            catch { }

            // Interlocked.Increment hands out the number before the awaited call (the button is
            // disabled while waiting), so every send gets its own number. The number is taken even if the request later fails, which leaves a gap in
            // the saved files.
            int reqNo = Interlocked.Increment(ref _seq);
            // Read once, so the log lines, the request and the saved file all agree even if the
            // box is toggled while waiting.
            bool thinking = chkThinkingMode.Checked;
            AppendLine($"[일련번호:{reqNo}] 요청 → " + BuildRequestSummary(candleData) + (thinking ? "  (thinking ON)" : ""));
            // Each request carries only these two messages, so no earlier conversation is sent and
            // every verdict is independent.
            var messages = new List<object>
            {
                new { role = "system", content = _roleBookText },
                new { role = "user", content = candleData }
            };

            // Disables send and reload until the finally block runs, so _roleBookText cannot be
            // reloaded during a request.
            SetBusy(true);
            try
            {
                // After the await the handler resumes on the UI thread, so the lines below update
                // controls directly. The second tuple part is printed only when it is non-empty.
                var (decisionResult, reasonResult) = await DeepSeekClient.AskAsync(apiKey, messages, thinking, 0.0);
                AppendLine($"[일련번호:{reqNo}] 판정: " + decisionResult + (thinking ? "  [thinking ON]" : ""));
                if (!string.IsNullOrEmpty(reasonResult))
                    AppendLine($"[일련번호:{reqNo}]" + reasonResult);
                AppendLine("----------------------------------------");
                AppendLine(string.Empty);
                // SaveRequest catches its own errors, so a failed save is logged there and never
                // reaches the catch below.
                SaveRequest(reqNo, candleData, decisionResult, thinking);
            }
            catch (Exception ex)
            {
                // Any exception from AskAsync is printed under the request number, and no file is
                // written for that number.
                AppendLine($"[일련번호:{reqNo}] [오류] " + ex.Message);
                AppendLine(string.Empty);
            }
            finally { SetBusy(false); }
        }



        /// <summary>판정요청 폴더에서 가장 큰 파일 번호 다음 번호 (앱 재시작 후에도 이어감)</summary>
        private int GetNextRequestNo()
        {
            // Starting at 0 makes an empty or missing folder yield 1.
            int max = 0;
            try
            {
                if (System.IO.Directory.Exists(RequestDir))
                    foreach (string f in System.IO.Directory.GetFiles(RequestDir, "*.txt"))
                    {
                        string name = System.IO.Path.GetFileNameWithoutExtension(f);
                        // Examples: "12_x_y" gives prefix "12" and n = 12. "abc" has no
                        // underscore, so the whole name fails to parse. "_x" has the underscore at
                        // index 0, so the whole name is tried and fails.
                        int us = name.IndexOf('_');
                        if (int.TryParse(us > 0 ? name.Substring(0, us) : name, out int n))
                            if (n > max) max = n;
                    }
            }
            catch { }
            // If enumeration throws, the largest number found before the error is used.
            return max + 1;
        }

        /// <summary>
        /// 판정 결과와 보낸 캔들을 판정요청 폴더에 텍스트 파일로 저장(일련번호 포함).
        /// 파일명: 번호_종목_저장시각(yyMMddHHmmss)_마지막일자.txt
        /// </summary>
        private void SaveRequest(int reqNo, string candleData, string reply, bool thinking)
        {
            try
            {
                // Recreating an existing folder does nothing, so this is cheap on every save.
                System.IO.Directory.CreateDirectory(RequestDir);

                string stockName = FirstLine(candleData); // 첫줄: "에이비엘바이오(298380)"
                // Empty when no candle line is found; the file name then has nothing between the
                // last underscore and .txt.
                string lastDate = GetLastCandleDateRaw(candleData); // 마지막 일자 yyyyMMdd (최신 누적순 기준)

                // Layout: number, reasoning flag, reply block, blank line, then the exact candle
                // text that was sent.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"[번호] {reqNo}");
                sb.AppendLine("[추론] " + (thinking ? "ON" : "OFF"));
                sb.AppendLine("[응답]");
                sb.AppendLine(reply);
                sb.AppendLine();
                sb.AppendLine("[보낸 캔들]");
                sb.AppendLine(candleData);
                var content = sb.ToString();

                // 1) 판정요청 폴더에 저장
                string file = System.IO.Path.Combine(RequestDir,
                    $"{reqNo}_{Sanitize(stockName)}_{DateTime.Now:yyMMddHHmmss}_{lastDate}.txt");
                // The leading number is what GetNextRequestNo reads back on the next start. The
                // seconds-resolution timestamp keeps repeated numbers from overwriting each other
                // unless they fall in the same second.
                System.IO.File.WriteAllText(file, content, System.Text.Encoding.UTF8);
                AppendLine($"[저장] 판정요청 #{reqNo} → " + file);
                AppendLine(string.Empty);
            }
            catch (Exception ex)
            {
                AppendLine("[저장오류-판정요청] " + ex.Message);
                AppendLine(string.Empty);
            }
        }
        // ===== 정답지 저장 =====

        // 정답지: 사람이 판단한 정답 내용(자유 텍스트) + 차트 캔들을 함께 저장
        private void btnSaveCorrect_Click(object sender, EventArgs e)
        {
            // The null-conditional handles a null Text; whitespace-only input counts as empty.
            string content = memoEditCorrect.Text?.Trim();
            if (string.IsNullOrEmpty(content))
            {
                XtraMessageBox.Show(this, "정답 내용을 입력하세요."); memoEditCorrect.Focus(); return;
            }
            // Uses the default naming: stock_yyMMdd_first line of the memo.
            SaveChartPacket(CorrectDir, content, "정답지 저장", "정답지저장");
        }
        // 정답지내의견: 내용은 memoEditCorrect(정답지와 동일)의 텍스트를 사용
        private void btnSaveJungdapjiMyOpinion_Click(object sender, EventArgs e)
        {
            // Differs from btnSaveCorrect_Click only in the target folder and the labels.
            string content = memoEditCorrect.Text?.Trim();
            if (string.IsNullOrEmpty(content))
            {
                XtraMessageBox.Show(this, "정답 내용을 입력하세요."); memoEditCorrect.Focus(); return;
            }
            SaveChartPacket(MyOpinionDir, content, "정답지 내의견 저장", "정답지내의견저장");
        }

        // 판정요청 저장: memoEditCorrect 내용(없으면 "판정요청") + 현재 차트 정보를 패킷 저장 (파일명 = 종목_마지막일자)
        private void btnSavePanjungRequest_Click(object sender, EventArgs e)
        {
            string content = memoEditCorrect.Text?.Trim();
            // A placeholder stands in for an empty memo so the packet's answer block is never
            // blank.
            if (string.IsNullOrEmpty(content)) content = "판정요청";
            // Simple naming gives stock_yyyyMMdd; repeats for the same stock and day get _2, _3
            // from UniquePacketPath.
            SaveChartPacket(RequestDir, content, "판정요청 저장", "판정요청저장",
                            useSimpleName: true);
        }

        // 추출보정 저장: memoEditCorrect 내용(없으면 "추출보정") + 현재 차트 정보를 패킷 저장 (파일명 = 종목_마지막일자)
        private void btnSaveBojung_Click(object sender, EventArgs e)
        {
            string content = memoEditCorrect.Text?.Trim();
            if (string.IsNullOrEmpty(content)) content = "추출보정";
            SaveChartPacket(BojungDir, content, "추출보정 저장", "추출보정저장",
                            useSimpleName: true);
        }

        // ===== XingAPI t1716 (종목별 외인/기관 동향) → 텍스트 저장 =====
        private void btnGet1716_Click(object sender, EventArgs e)
        {
            // Only the UI-thread code in Report1716 clears this flag, and it runs after either the
            // data callback or the message callback.
            if (_t1716Busy)
            {
                AppendLine("[t1716] 이전 요청 응답 대기 중 — 잠시 후 다시 시도하세요.");
                return;
            }
            // A null client is treated as not logged in.
            if (ClassEbest.client == null)
            {
                XtraMessageBox.Show(this, "LS 로그인 상태에서만 사용할 수 있습니다.", "T1716",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ucChartNew ch = GetChart();
            // A null chart gives null text, so past the check below ch is known to be non-null.
            string candleText = ch?.GetVisibleCandleText();
            if (string.IsNullOrEmpty(candleText))
            {
                XtraMessageBox.Show(this, "차트에 보이는 캔들이 없습니다. 차트를 먼저 띄워주세요.");
                return;
            }

            // The code must be exactly six characters after trimming, and the last candle token
            // must parse as yyyyMMdd; otherwise the request is not built.
            string code = (ch.currentJmCode ?? "").Trim();
            string lastDateRaw = GetLastCandleDateRaw(candleText);   // yyyyMMdd (누적순 마지막 캔들)
            if (code.Length != 6 || !DateTime.TryParseExact(lastDateRaw, "yyyyMMdd",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out DateTime lastDt))
            {
                XtraMessageBox.Show(this, $"현재 차트의 종목코드/마지막일 인식 실패 (code='{code}', last='{lastDateRaw}')",
                    "T1716", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The query window is one calendar year back from the last visible candle date through
            // that date.
            string fromDt = lastDt.AddYears(-1).ToString("yyyyMMdd");

            // The header and file base are kept in fields because the reply arrives later in a
            // callback. A second request would overwrite them, which the busy guard prevents.
            string title = Sanitize(FirstLine(candleText));
            // 파일명: 종목_마지막일자.txt
            _t1716SaveBase = $"{title}_{lastDateRaw}";

            // 조회조건은 요청값(고정)으로 표기
            _t1716Header = $"{title}({code}) 외인/기관 종목별동향(t1716)"
                         + $"\r\n조회기간 {fromDt}~{lastDateRaw} · gubun:0(일간순매수) · prapp:0 · prgubun:0 · orggubun:0 · frggubun:0 · exchgubun:U";

            // 요청 리소스 RawQuery
            if (_xaq1716 == null || _xaq1716Client != ClassEbest.client)
            {
                // 이전 클라이언트에 물린 조회기의 핸들러는 떼어 냄(늦은 응답이 두 번 처리되지 않게)
                if (_xaq1716 != null)
                {
                    // Detaching before replacing keeps the old query object's events from reaching
                    // these handlers.
                    _xaq1716.ReceiveData -= Xaq1716_ReceiveData;
                    _xaq1716.ReceiveMessage -= Xaq1716_ReceiveMessage;
                }
                // The query object is reused until ClassEbest.client changes; that change is
                // detected by reference comparison with _xaq1716Client.
                _xaq1716 = new XingApiLib.RawQuery(ClassEbest.client);
                _xaq1716Client = ClassEbest.client;
                _xaq1716.ResFileName = ClassEbest.RES_PATH + "t1716.res";
                _xaq1716.ReceiveData += Xaq1716_ReceiveData;
                _xaq1716.ReceiveMessage += Xaq1716_ReceiveMessage;
            }

            // All input fields are rewritten on every request, so nothing carries over from the
            // previous query on the reused object.
            _xaq1716.SetFieldData("t1716InBlock", "shcode", 0, code);
            _xaq1716.SetFieldData("t1716InBlock", "gubun", 0, "0");    // 일간순매수 (고정)
            _xaq1716.SetFieldData("t1716InBlock", "fromdt", 0, fromDt);
            _xaq1716.SetFieldData("t1716InBlock", "todt", 0, lastDateRaw);
            _xaq1716.SetFieldData("t1716InBlock", "prapp", 0, "0");    // 당일잠정집계 미포함 (고정)
            _xaq1716.SetFieldData("t1716InBlock", "prgubun", 0, "0");  // 일반거래 (고정)
            _xaq1716.SetFieldData("t1716InBlock", "orggubun", 0, "0"); // 순매수 (고정)
            _xaq1716.SetFieldData("t1716InBlock", "frggubun", 0, "0"); // 순매수 (고정)
            _xaq1716.SetFieldData("t1716InBlock", "exchgubun", 0, "U"); // 통합시세(KRX+NXT)

            // Busy is set before Request so that a callback arriving at any point finds it set and
            // clears it.
            _t1716Busy = true;
            btnGet1716.Enabled = false;
            int rq = _xaq1716.Request(false); // 비연속 조회
            // A negative result means no callback will come, so busy and the button are restored
            // here.
            if (rq < 0)
            {
                _t1716Busy = false;
                btnGet1716.Enabled = true;
                XtraMessageBox.Show(this, $"t1716 요청 실패 result={rq} (조회 한도/거부)",
                    "T1716", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Logged only after Request accepts the query.
            AppendLine($"[t1716] 요청 → {title}({code}) {fromDt}~{lastDateRaw}");
        }

        /// <summary>
        /// Builds the file from every output row and always finishes by calling Report1716, with
        /// the save path on success or the exception message on failure. UI work is deferred to
        /// Report1716, which marshals it with BeginInvoke.
        /// </summary>
        private void Xaq1716_ReceiveData(string szTrCode)
        {
            string savePath = null; string err = null; int count = 0;
            try
            {
                var q = _xaq1716;
                // With a count of 0 the file holds just the condition line and the column header
                // line.
                count = q.GetBlockCount("t1716OutBlock");

                var sb = new System.Text.StringBuilder();
                sb.AppendLine(_t1716Header); // 조건(고정)
                sb.AppendLine("일자 종가 전일대비구분 전일대비 등락율 누적거래량 거래소_개인 거래소_기관 거래소_외국인 프로그램 금감원_외인보유주식수 금감원_소진율 금감원_외국인 공매도수량 공매도대금");
                // Fields are appended in the same order as the header line, separated by single
                // spaces, so splitting a row on spaces lines up with the header.
                for (int i = 0; i < count; i++)
                {
                    sb.Append(F(q, "date", i)); sb.Append(' ');
                    sb.Append(F(q, "close", i)); sb.Append(' ');
                    sb.Append(F(q, "sign", i)); sb.Append(' ');
                    sb.Append(F(q, "change", i)); sb.Append(' ');
                    sb.Append(F(q, "diff", i)); sb.Append(' ');
                    sb.Append(F(q, "volume", i)); sb.Append(' ');
                    sb.Append(F(q, "krx_0008", i)); sb.Append(' ');
                    sb.Append(F(q, "krx_0018", i)); sb.Append(' ');
                    sb.Append(F(q, "krx_0009", i)); sb.Append(' ');
                    sb.Append(F(q, "pgmvol", i)); sb.Append(' ');
                    sb.Append(F(q, "fsc_listing", i)); sb.Append(' ');
                    sb.Append(F(q, "fsc_sjrate", i)); sb.Append(' ');
                    sb.Append(F(q, "fsc_0009", i)); sb.Append(' ');
                    sb.Append(F(q, "gm_volume", i)); sb.Append(' ');
                    sb.AppendLine(F(q, "gm_value", i));
                }
                Directory.CreateDirectory(T1716Dir);
                // The name depends only on stock and last date, so fetching the same chart again
                // overwrites the earlier file.
                savePath = Path.Combine(T1716Dir, _t1716SaveBase + ".txt");
                File.WriteAllText(savePath, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex) { err = ex.Message; }
            // An error message takes precedence; otherwise the row count and path are reported.
            Report1716(err != null ? "[t1716] 저장 실패: " + err
                               : $"[t1716] {count}건 수신 → {savePath}");
        }


        // 빈 필드는 '0'
        private static string F(XingApiLib.RawQuery q, string field, int i)
        {
            // Empty values become "0", so every row keeps the same number of space-separated
            // fields.
            string v = q.GetFieldData("t1716OutBlock", field, i).Trim();
            return v.Length == 0 ? "0" : v;
        }


        private void Xaq1716_ReceiveMessage(string trCode, string msg, bool isError)
        {
            // Any message ends the busy state; an error message is reported as such.
            Report1716((isError ? "[t1716] 오류: " : "[t1716] 메시지: ") + msg);
        }

        /// <summary>
        /// Runs for both callbacks. If the form has no handle or is disposed it returns without
        /// touching state, and an exception from BeginInvoke is swallowed.
        /// </summary>
        private void Report1716(string line)
        {
            try
            {
                if (!this.IsHandleCreated || this.IsDisposed) return;
                this.BeginInvoke(new System.Windows.Forms.MethodInvoker(() =>
                {
                    // Cleared on the UI thread, the same thread on which btnGet1716_Click reads
                    // it.
                    _t1716Busy = false;
                    btnGet1716.Enabled = true;
                    AppendLine(line);
                    AppendLine(string.Empty);
                }));
            }
            catch { }
        }





        // ===== 정답지 / 판정요청 저장 =====

        /// <summary>
        /// 정답지·추출보정·판정요청 저장: 내용({정답/추출보정} + 차트정보 + 캔들) + 차트이미지(현재 창 크기) → dir
        /// useSimpleName: 파일명=종목_마지막일자 (아니면 종목_마지막일자(yyMMdd)_내용첫줄)
        /// </summary>
        private void SaveChartPacket(string dir, string content, string doneLabel, string caption,
                                     bool useSimpleName = false)
        {
            // A null chart counts as not being in index mode and falls through to the empty-text
            // check.
            if (GetChart()?.IsJisuChartMode ?? false)
            {
                XtraMessageBox.Show(this,
                    "지수 차트 모드에서는 저장할 수 없습니다.\n" +
                    "(캔들 텍스트가 직전 종목 데이터로 오표기됨 — 종목 차트로 전환 후 저장)");
                return;
            }
            string chartText = GetVisibleCandleText();
            if (string.IsNullOrEmpty(chartText))
            {
                XtraMessageBox.Show(this, "차트에 보이는 캔들이 없습니다. 차트를 먼저 띄워주세요.");
                return;
            }
            try
            {
                Directory.CreateDirectory(dir);
                string title = Sanitize(FirstLine(chartText));
                string baseName;

                if (useSimpleName)
                {
                    string datePart = Sanitize(GetLastCandleDateRaw(chartText));
                    if (string.IsNullOrEmpty(datePart)) datePart = "nodate";
                    // Trailing spaces and dots are trimmed because Windows drops them from file
                    // names, which would let the .txt and .png names differ from what was checked.
                    baseName = (title + "_" + datePart).TrimEnd(' ', '.'); // .txt/.png 미첨부(중복표시 방지)
                }
                else
                {
                    // Example: an 8-digit raw date becomes its last six digits. The memo's first
                    // line is sanitized and cut to 40 chars, so the name reads
                    // stock_yyMMdd_memo-start.
                    string dateOnly = LastDateYyMMdd(GetLastCandleDateRaw(chartText));
                    if (string.IsNullOrEmpty(dateOnly)) dateOnly = "nodate";
                    string firstLine = SafeTrunc(Sanitize(FirstLine(content)), 40);
                    baseName = (title + "_" + dateOnly + "_" + firstLine).TrimEnd(' ', '.');
                }

                // The collision check covers both the .txt and the .png, so the pair always shares
                // one free base name.
                string txtPath = UniquePacketPath(dir, baseName);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("[정답]");
                sb.AppendLine(content);
                // Optional: the line is written only when the chart returns non-empty text.
                string stockInfo = GetChart()?.GetStockInfoLine();
                if (!string.IsNullOrEmpty(stockInfo)) sb.AppendLine(stockInfo);
                sb.AppendLine();
                sb.AppendLine("[캔들]");
                sb.AppendLine(chartText);
                File.WriteAllText(txtPath, sb.ToString(), System.Text.Encoding.UTF8);

                string imgMsg;
                string pngPath = Path.ChangeExtension(txtPath, ".png");
                // Image errors are caught separately, so the text file already written stays and
                // the message reports the image problem. The outer catch handles path and
                // text-write failures.
                try
                {
                    var chart = GetChart();
                    if (chart != null)
                    {
                        chart.SaveChartImage(pngPath, ucChartNew.CaptureMode.UiExceptMemoButton);
                        imgMsg = "\n+ 차트이미지: " + Path.GetFileName(pngPath);
                    }
                    else imgMsg = "\n(차트 이미지 생략: 차트를 찾지 못함)";
                }
                catch (Exception imgEx) { imgMsg = "\n(차트 이미지 저장 실패: " + imgEx.Message + ")"; }

                XtraMessageBox.Show(this, doneLabel + " 완료:\n" + txtPath + imgMsg, caption,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, doneLabel + " 실패: " + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only the send and reload buttons are affected; the save, t1716 and similarity buttons
        /// stay usable during a send.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnSendDecisionRequest.Enabled = !busy;
            btnLoadRoleBook.Enabled = !busy;
        }

        /// <summary>
        /// Must run on the UI thread; the worker and callback paths reach it only through
        /// BeginInvoke or after an await.
        /// </summary>
        private void AppendLine(string text)
        {
            rEditConversationDisplay.Document.AppendText(text + Environment.NewLine);
            rEditConversationDisplay.Document.CaretPosition = rEditConversationDisplay.Document.Range.End;
        }

        /// <summary>요청 로그용 요약 한 줄: 판정요청함 종목(코드), 일봉수:310 최종날자:2026-04-06</summary>
        private string BuildRequestSummary(string candleData)
        {
            // 종목명(첫줄): "에이비엘바이오(298380)"
            string[] lines = (candleData ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Falls back to "종목" when the text has no non-empty line.
            string name = lines.Length > 0 ? lines[0].Trim() : "종목";

            // 캔들 줄: "yyyyMMdd 시가 고가 저가 종가"
            var dataLines = lines.Where(l => l.Length >= 8 && char.IsDigit(l[0])).ToList();
            // Candle lines are those at least 8 chars long that begin with a digit; the count is
            // what the log shows as the number of candles.
            int count = dataLines.Count;
            string lastDate = "";
            if (count > 0)
            {
                // The last matching line is the newest under cumulative order. Its first
                // space-separated token is reformatted as yyyy-MM-dd when it parses, and shown raw
                // otherwise.
                string raw = dataLines[count - 1].Split(' ')[0]; // "20260406"
                if (DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out DateTime dt))
                    lastDate = dt.ToString("yyyy-MM-dd");
                else
                    lastDate = raw;
            }
            // The code comes from the same chart as the candle text, so it matches the name in the
            // first line.
            string code = GetChart()?.currentJmCode;

            // Example: a name line plus 310 candle lines gives "판정요청함 name(code), 일봉수:310
            // 최종날자:yyyy-MM-dd". The code part is empty when no chart is found.
            return $"판정요청함 {name}({code}), 일봉수:{count} 최종날자:{lastDate}";
        }

        /// <summary>캔들 텍스트 마지막 줄(누적순=최신)의 원본 yyyyMMdd</summary>
        private static string GetLastCandleDateRaw(string candleData)
        {
            // Uses the same line filter as BuildRequestSummary, so both pick the same last candle
            // line.
            string lastLine = (candleData ?? "")
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault(l => l.Length >= 8 && char.IsDigit(l[0]));
            // Returns the first space-separated token of that line, or "" when no line qualifies.
            return lastLine == null ? "" : lastLine.Split(' ')[0];
        }

        /// <summary>첫 줄(앞뒤 공백 제거). 비어 있으면 "종목"</summary>
        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "종목";
            // Only the text up to the first CR or LF is used. For "\r\nabc", nl is 0 and the first
            // line is blank, so the result is "종목"; leading blank lines are not skipped.
            int nl = s.IndexOfAny(new[] { '\r', '\n' });
            string first = (nl >= 0 ? s.Substring(0, nl) : s).Trim();
            return string.IsNullOrEmpty(first) ? "종목" : first;
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "종목";
            // Each invalid character becomes '_', so "A/B" turns into "A_B"; the length is
            // unchanged and nothing is trimmed.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>문자열 앞 max자 (이모지 등 서로게이트페어는 잘리지 않도록)</summary>
        private static string SafeTrunc(string s, int max)
        {
            // Null and empty strings are returned unchanged, as is any string already within max.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
            int cut = max;
            // Example: with max 40 and a high surrogate at index 39, cut becomes 39, so the whole
            // pair is dropped instead of being split.
            if (char.IsHighSurrogate(s[cut - 1])) cut--; // 이모지 하이서로게이트가 맨 끝에 걸리지 않게
            return s.Substring(0, cut);
        }

        private static string LastDateYyMMdd(string raw)
        {
            // A valid yyyyMMdd date is reformatted to yyMMdd.
            if (DateTime.TryParseExact(raw, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime dt))
                return dt.ToString("yyMMdd");
            if (raw == null) return "";
            // An 8-char string that is not a valid date still loses its first two chars, so
            // "20261399" gives "261399"; other lengths are returned unchanged.
            return raw.Length == 8 ? raw.Substring(2) : raw; // yyMMdd
        }

        /// <summary>고유 파일명 생성. 충돌 시 _2,_3</summary>
        private static string UniquePacketPath(string dir, string baseName)
        {
            // Tries baseName.txt first, then _2 through _999, and finally a timestamp suffix.
            string txtPath = Path.Combine(dir, baseName + ".txt");
            if (!CorrectPairExists(txtPath)) return txtPath;
            for (int i = 2; i < 1000; i++)
            {
                string alt = Path.Combine(dir, $"{baseName}_{i}.txt");
                if (!CorrectPairExists(alt)) return alt;
            }
            // Reached only after 998 numbered candidates are all taken.
            return Path.Combine(dir, $"{baseName}_{DateTime.Now:yyMMddHHmmss}.txt");
        }

        private static bool CorrectPairExists(string txtPath)
        {
            // A name counts as taken if either half of the pair exists.
            return File.Exists(txtPath) || File.Exists(Path.ChangeExtension(txtPath, ".png"));
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            // Clears only the memo; the conversation pane is kept.
            memoEditCorrect.Text = "";
        }

        private bool _t1716Busy;              // t1716 요청-응답 왕복 중
        private string _t1716Header;          // 비동기 콜백이 참조할 헤더(종목/조회기간)
        private string _t1716SaveBase;        // 비동기 콜백이 참조할 파일명 베이스: 종목_yyyyMMdd
        private XingApiLib.RawQuery _xaq1716; // t1716 조회기
        /// <summary>
        /// Typed as object because it is used only for the reference comparison with
        /// ClassEbest.client.
        /// </summary>
        private object _xaq1716Client;        // 어느 클라이언트에 와이어링했는지

        // ===== 유사판례 검색: 현재 차트 캔들 → 정답지 차트 코퍼스 간 부합률 상위 5 =====
        private bool _similarBusy;            // 검색(파일 IO+정규화) 중
        /// <summary>
        /// Reused while it is not disposed; closing a non-modal form disposes it, so the next
        /// search creates a new one.
        /// </summary>
        private FrmSimilarMatches _frmSimilar;// 검색결과 선택창 (비모달, 검색마다 갱신)

        /// <summary>작은 결과 창 — 더블클릭 = 정답지 차트 열기.</summary>
        private sealed class FrmSimilarMatches : XtraForm
        {
            private readonly System.Windows.Forms.ListView _lv;
            public FrmSimilarMatches()
            {
                Text = "유사판례";
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                Size = new System.Drawing.Size(880, 240);
                ShowInTaskbar = false;
                _lv = new System.Windows.Forms.ListView
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    View = System.Windows.Forms.View.Details,
                    FullRowSelect = true,
                    MultiSelect = false,
                    HideSelection = false
                };
                _lv.Columns.Add("순위", 44, System.Windows.Forms.HorizontalAlignment.Center);
                _lv.Columns.Add("부합률", 70, System.Windows.Forms.HorizontalAlignment.Right);
                _lv.Columns.Add("판례(정답지)", 430, System.Windows.Forms.HorizontalAlignment.Left);
                _lv.Columns.Add("일치축", 150, System.Windows.Forms.HorizontalAlignment.Left);
                _lv.Columns.Add("어긋축", 150, System.Windows.Forms.HorizontalAlignment.Left);
                _lv.DoubleClick += Lv_DoubleClick;
                Controls.Add(_lv);
            }
            /// <summary>
            /// Replaces all rows on each call, and BeginUpdate/EndUpdate suppress repainting while
            /// the list is refilled.
            /// </summary>
            public void SetResults(string queryName, System.Collections.Generic.IList<HEALER.ChartSimilarity.SimilarMatch> ms)
            {
                Text = "유사판례 — " + queryName + "  (더블클릭 = 정답지 차트 열기)";
                _lv.BeginUpdate();
                _lv.Items.Clear();
                foreach (var m in ms)
                {
                    var it = new System.Windows.Forms.ListViewItem(new string[] {
                        m.Rank.ToString(), $"{m.Pct:0.0}%",
                        m.Name + (m.SameStock ? "  ★동일종목" : ""), m.AgreeAxes, m.DifferAxes });
                    // The match is stored on the row so the double-click handler can recover its
                    // paths.
                    it.Tag = m;
                    _lv.Items.Add(it);
                }
                _lv.EndUpdate();
            }
            private void Lv_DoubleClick(object sender, EventArgs e)
            {
                if (_lv.SelectedItems.Count == 0) return;
                var m = _lv.SelectedItems[0].Tag as ChartSimilarity.SimilarMatch;
                if (m == null) return;
                try
                {
                    // 그래프(PNG) 우선 → txt(텍스트). 신규 PC = 임베디드 txt 폴백
                    string p = (m.PngPath != null && File.Exists(m.PngPath)) ? m.PngPath
                             : (m.TxtPath != null && File.Exists(m.TxtPath)) ? m.TxtPath
                             : ChartSimilarity.TryMaterializeEmbeddedTxt(m.Name);
                    if (p == null) { XtraMessageBox.Show(this, "판례 파일을 찾을 수 없습니다."); return; }
                    // Any failure in opening the file lands in the catch below and is shown in a
                    // message box.
                    System.Diagnostics.Process.Start(p);
                }
                catch (Exception ex) { XtraMessageBox.Show(this, "열기 실패: " + ex.Message); }
            }
        }

        /// <summary>버튼: 현재 차트 캔들을 정답지 코퍼스와 비교해 부합률 상위 5 → 대화창 로그 + 별도 결과창(비모달).
        /// 결과는 판례명 + 부합률(%) + 일치축/어긋축 표시.</summary>
        private void btnSimilar_Click(object sender, EventArgs e)
        {
            // A second click during a search is ignored without a message.
            if (_similarBusy) return;
            string candleText = GetVisibleCandleText();
            if (string.IsNullOrEmpty(candleText))
            {
                XtraMessageBox.Show(this, "차트에 보이는 캔들이 없습니다. 차트를 먼저 띄워주세요.");
                return;
            }
            // The name and candle text are taken on the UI thread before the worker starts, so the
            // worker never reads controls.
            string qName = FirstLine(candleText);
            _similarBusy = true;
            btnSimilar.Enabled = false;
            AppendLine("[유사판례] 검색 → " + qName + " (정답지 코퍼스)");
            // FindSimilar runs on a thread-pool thread and asks for the top 5; results return to
            // the UI only through BeginInvoke.
            Task.Run(() =>
            {
                List<HEALER.ChartSimilarity.SimilarMatch> ms = null;
                string err = null;
                // Failure is reported either through an exception or through err; a null or empty
                // list is shown with err, or "결과 없음" when err is null.
                try { ms = HEALER.ChartSimilarity.FindSimilar(candleText, 5, out err); }
                catch (Exception ex) { err = ex.Message; }
                try
                {
                    // If the form is already closed the flag is not reset, which no longer matters
                    // once the form is gone.
                    if (!this.IsHandleCreated || this.IsDisposed) return;
                    this.BeginInvoke(new MethodInvoker(() =>
                    {
                        _similarBusy = false;
                        btnSimilar.Enabled = true;
                        if (ms == null || ms.Count == 0)
                        {
                            AppendLine("[유사판례] 실패: " + (err ?? "결과 없음"));
                            AppendLine(string.Empty);
                            return;
                        }
                        foreach (var m in ms)
                            AppendLine($"  {m.Rank}. {m.Name}  부합률 {m.Pct:0.0}%{(m.SameStock ? " ★동일종목" : "")}  (일치 {m.AgreeAxes} / 어긋 {m.DifferAxes})");
                        AppendLine("----------------------------------------");
                        AppendLine(string.Empty);

                        // 별도 선택창 (비모달)
                        if (_frmSimilar == null || _frmSimilar.IsDisposed)
                        {
                            _frmSimilar = new FrmSimilarMatches();
                            // Making this form the owner keeps the result window above it and tied
                            // to its lifetime.
                            _frmSimilar.Owner = this;
                        }
                        // Refills the existing window, so the latest search replaces earlier rows
                        // instead of opening another window.
                        _frmSimilar.SetResults(qName, ms);
                        _frmSimilar.Show();
                        _frmSimilar.BringToFront();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Disposed in Dispose together with any components added to it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.TextEdit txtDeepSeekApiKey;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.SimpleButton btnSendDecisionRequest;
        private DevExpress.XtraRichEdit.RichEditControl rEditConversationDisplay;
        private DevExpress.XtraEditors.SimpleButton btnLoadRoleBook;
        private DevExpress.XtraEditors.MemoEdit memoEditCorrect;
        private DevExpress.XtraEditors.SimpleButton btnSaveCorrect;
        private DevExpress.XtraEditors.CheckEdit chkThinkingMode;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraEditors.PanelControl panelControl2;
        private DevExpress.XtraEditors.SimpleButton btnClear;
        private DevExpress.XtraEditors.SimpleButton btnSavePanjungRequest;
        private DevExpress.XtraEditors.SimpleButton btnSaveBojung;
        private DevExpress.XtraEditors.SimpleButton btnGet1716;
        private DevExpress.XtraEditors.SimpleButton btnSimilar;
        private DevExpress.XtraEditors.SimpleButton btnSaveJungdapjiMyOpinion;

        /// <summary>
        /// Disposes the components container only when disposing is true, then defers to the base
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a split layout: on the left the conversation pane over a key and send panel, on
        /// the right the memo over the save and query buttons. Only btnClear gets its Click handler
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtDeepSeekApiKey = new DevExpress.XtraEditors.TextEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.btnSendDecisionRequest = new DevExpress.XtraEditors.SimpleButton();
            this.chkThinkingMode = new DevExpress.XtraEditors.CheckEdit();
            this.memoEditCorrect = new DevExpress.XtraEditors.MemoEdit();
            this.btnLoadRoleBook = new DevExpress.XtraEditors.SimpleButton();
            this.btnSaveCorrect = new DevExpress.XtraEditors.SimpleButton();
            this.rEditConversationDisplay = new DevExpress.XtraRichEdit.RichEditControl();
            this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.panelControl2 = new DevExpress.XtraEditors.PanelControl();
            this.btnClear = new DevExpress.XtraEditors.SimpleButton();
            this.btnSavePanjungRequest = new DevExpress.XtraEditors.SimpleButton();
            this.btnSaveBojung = new DevExpress.XtraEditors.SimpleButton();
            this.btnGet1716 = new DevExpress.XtraEditors.SimpleButton();
            this.btnSimilar = new DevExpress.XtraEditors.SimpleButton();
            this.btnSaveJungdapjiMyOpinion = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.txtDeepSeekApiKey.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkThinkingMode.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoEditCorrect.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
            this.panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl2)).BeginInit();
            this.panelControl2.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtDeepSeekApiKey
            // 
            this.txtDeepSeekApiKey.EditValue = "";
            this.txtDeepSeekApiKey.Location = new System.Drawing.Point(59, 12);
            this.txtDeepSeekApiKey.Name = "txtDeepSeekApiKey";
            this.txtDeepSeekApiKey.Properties.Padding = new System.Windows.Forms.Padding(0, 1, 0, 1);
            this.txtDeepSeekApiKey.Size = new System.Drawing.Size(321, 22);
            this.txtDeepSeekApiKey.TabIndex = 1;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(9, 15);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(46, 13);
            this.labelControl1.TabIndex = 3;
            this.labelControl1.Text = "ApiKey:";
            // 
            // btnSendDecisionRequest
            // 
            this.btnSendDecisionRequest.Location = new System.Drawing.Point(394, 12);
            this.btnSendDecisionRequest.Name = "btnSendDecisionRequest";
            this.btnSendDecisionRequest.Size = new System.Drawing.Size(100, 57);
            this.btnSendDecisionRequest.TabIndex = 2;
            this.btnSendDecisionRequest.Text = "현재 종목 차트 판정";
            // 
            // chkThinkingMode
            // 
            this.chkThinkingMode.Location = new System.Drawing.Point(243, 49);
            this.chkThinkingMode.Name = "chkThinkingMode";
            this.chkThinkingMode.Properties.Caption = "ThinkingMode";
            this.chkThinkingMode.Size = new System.Drawing.Size(106, 18);
            this.chkThinkingMode.TabIndex = 6;
            // 
            // memoEditCorrect
            // 
            this.memoEditCorrect.Dock = System.Windows.Forms.DockStyle.Fill;
            this.memoEditCorrect.ImeMode = System.Windows.Forms.ImeMode.Hangul;
            this.memoEditCorrect.Location = new System.Drawing.Point(0, 0);
            this.memoEditCorrect.Name = "memoEditCorrect";
            this.memoEditCorrect.Properties.Appearance.Font = new System.Drawing.Font("굴림", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.memoEditCorrect.Properties.Appearance.Options.UseFont = true;
            this.memoEditCorrect.Properties.Padding = new System.Windows.Forms.Padding(1, 2, 2, 2);
            this.memoEditCorrect.Size = new System.Drawing.Size(479, 545);
            this.memoEditCorrect.TabIndex = 5;
            // 
            // btnLoadRoleBook
            // 
            this.btnLoadRoleBook.Location = new System.Drawing.Point(59, 45);
            this.btnLoadRoleBook.Name = "btnLoadRoleBook";
            this.btnLoadRoleBook.Size = new System.Drawing.Size(128, 22);
            this.btnLoadRoleBook.TabIndex = 2;
            this.btnLoadRoleBook.Text = "룰북 재로드";
            // 
            // btnSaveCorrect
            // 
            this.btnSaveCorrect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSaveCorrect.Location = new System.Drawing.Point(95, 12);
            this.btnSaveCorrect.Name = "btnSaveCorrect";
            this.btnSaveCorrect.Size = new System.Drawing.Size(97, 29);
            this.btnSaveCorrect.TabIndex = 2;
            this.btnSaveCorrect.Text = "정답지 저장";
            // 
            // rEditConversationDisplay
            // 
            this.rEditConversationDisplay.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rEditConversationDisplay.Location = new System.Drawing.Point(0, 0);
            this.rEditConversationDisplay.Name = "rEditConversationDisplay";
            this.rEditConversationDisplay.Options.HorizontalRuler.Visibility = DevExpress.XtraRichEdit.RichEditRulerVisibility.Hidden;
            this.rEditConversationDisplay.Options.VerticalRuler.Visibility = DevExpress.XtraRichEdit.RichEditRulerVisibility.Hidden;
            this.rEditConversationDisplay.ReadOnly = true;
            this.rEditConversationDisplay.Size = new System.Drawing.Size(515, 545);
            this.rEditConversationDisplay.TabIndex = 0;
            // 
            // panelControl1
            // 
            this.panelControl1.Controls.Add(this.chkThinkingMode);
            this.panelControl1.Controls.Add(this.txtDeepSeekApiKey);
            this.panelControl1.Controls.Add(this.btnLoadRoleBook);
            this.panelControl1.Controls.Add(this.labelControl1);
            this.panelControl1.Controls.Add(this.btnSendDecisionRequest);
            this.panelControl1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelControl1.Location = new System.Drawing.Point(0, 545);
            this.panelControl1.Name = "panelControl1";
            this.panelControl1.Size = new System.Drawing.Size(515, 90);
            this.panelControl1.TabIndex = 11;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.rEditConversationDisplay);
            this.splitContainer1.Panel1.Controls.Add(this.panelControl1);
            this.splitContainer1.Panel2.Controls.Add(this.memoEditCorrect);
            this.splitContainer1.Panel2.Controls.Add(this.panelControl2);
            this.splitContainer1.Size = new System.Drawing.Size(998, 635);
            this.splitContainer1.SplitterDistance = 515;
            this.splitContainer1.TabIndex = 12;
            // 
            // panelControl2
            // 
            this.panelControl2.Controls.Add(this.btnClear);
            this.panelControl2.Controls.Add(this.btnSavePanjungRequest);
            this.panelControl2.Controls.Add(this.btnSaveJungdapjiMyOpinion);
            this.panelControl2.Controls.Add(this.btnSaveBojung);
            this.panelControl2.Controls.Add(this.btnGet1716);
            this.panelControl2.Controls.Add(this.btnSimilar);
            this.panelControl2.Controls.Add(this.btnSaveCorrect);
            this.panelControl2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelControl2.Location = new System.Drawing.Point(0, 545);
            this.panelControl2.Name = "panelControl2";
            this.panelControl2.Size = new System.Drawing.Size(479, 90);
            this.panelControl2.TabIndex = 6;
            // 
            // btnClear
            // 
            this.btnClear.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnClear.Location = new System.Drawing.Point(10, 12);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(74, 29);
            this.btnClear.TabIndex = 2;
            this.btnClear.Text = "Clear";
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // btnSavePanjungRequest
            // 
            this.btnSavePanjungRequest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSavePanjungRequest.Location = new System.Drawing.Point(311, 12);
            this.btnSavePanjungRequest.Name = "btnSavePanjungRequest";
            this.btnSavePanjungRequest.Size = new System.Drawing.Size(97, 29);
            this.btnSavePanjungRequest.TabIndex = 2;
            this.btnSavePanjungRequest.Text = "판정 요청 저장";
            // 
            // btnSaveBojung
            // 
            this.btnSaveBojung.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSaveBojung.Location = new System.Drawing.Point(203, 12);
            this.btnSaveBojung.Name = "btnSaveBojung";
            this.btnSaveBojung.Size = new System.Drawing.Size(97, 29);
            this.btnSaveBojung.TabIndex = 2;
            this.btnSaveBojung.Text = "추출보정 저장";
            // 
            // btnGet1716
            // 
            this.btnGet1716.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnGet1716.Location = new System.Drawing.Point(10, 51);
            this.btnGet1716.Name = "btnGet1716";
            this.btnGet1716.Size = new System.Drawing.Size(97, 29);
            this.btnGet1716.TabIndex = 2;
            this.btnGet1716.Text = "T1716 저장";
            // 
            // btnSimilar
            // 
            this.btnSimilar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSimilar.Location = new System.Drawing.Point(119, 51);
            this.btnSimilar.Name = "btnSimilar";
            this.btnSimilar.Size = new System.Drawing.Size(97, 29);
            this.btnSimilar.TabIndex = 2;
            this.btnSimilar.Text = "유사판례";
            // 
            // btnSaveJungdapjiMyOpinion
            // 
            this.btnSaveJungdapjiMyOpinion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnSaveJungdapjiMyOpinion.Location = new System.Drawing.Point(311, 51);
            this.btnSaveJungdapjiMyOpinion.Name = "btnSaveJungdapjiMyOpinion";
            this.btnSaveJungdapjiMyOpinion.Size = new System.Drawing.Size(97, 29);
            this.btnSaveJungdapjiMyOpinion.TabIndex = 2;
            this.btnSaveJungdapjiMyOpinion.Text = "정답지 내의견";
            // 
            // FrmRoleBookTest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(998, 635);
            this.Controls.Add(this.splitContainer1);
            this.Name = "FrmRoleBookTest";
            this.Text = "Role Book";
            ((System.ComponentModel.ISupportInitialize)(this.txtDeepSeekApiKey.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkThinkingMode.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoEditCorrect.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
            this.panelControl1.ResumeLayout(false);
            this.panelControl1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelControl2)).EndInit();
            this.panelControl2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
