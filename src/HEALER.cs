/*
 * Holds a chart hover overlay, an account-and-password dialog, and the application entry point
 * with its crash logging. The overlay is a borderless, translucent, non-activating window with two
 * modes. One paints an open/high/low/close readout from a TrackResult, with an optional Sayoo text
 * column. The other paints a free-text report whose height is measured from the text. The dialog
 * fills its list from Boyoo.계좌리스트, prefills a saved password, and on OK writes the choice back to
 * Boyoo before calling GlobalSetting.SaveLastAccount. Main relaunches itself elevated when needed,
 * installs managed and native exception loggers that all write through SafeLog, and runs the main
 * form only after a successful login.
 */
using DevExpress.UserSkins;
using HEALER;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.Principal;
using System.Speech.Synthesis;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace HEALER
{
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Carries one hover result to the overlay. UpdateContent reads only its string fields, and
        /// they default to empty so a partly filled result paints blanks.
        /// </summary>
        private class TrackResult
        {
            public Point PnlLocation;
            public Size PnlSize;
            public bool PnlVisible;
            public double YValue;
            public int YPixel;
            public string CurrentDate = "";
            public string OpenPrice = "";
            public string HighPrice = "";
            public string LowPrice = "";
            public string ClosePrice = "";
            public string OpenRate = "";
            public string HighRate = "";
            public string LowRate = "";
            public string CloseRate = "";
            public string Sayoo = "";
        }

        /// <summary>
        /// The last update call chooses the mode: UpdateContent selects the price grid and
        /// UpdateJisuReport selects the report text. Each call resizes the window before
        /// invalidating, so OnPaint draws into the new bounds.
        /// </summary>
        private sealed class InfoOverlay : Form
        {
            private string _date, _op, _hi, _lo, _cl, _opR, _hiR, _loR, _clR;
            private string _sayoo;
            private bool _isReportMode;
            private string _reportDate;
            private string _reportText;
            /// <summary>
            /// Fixed width of the right-aligned rate column. DrawRow adds it to the rate's start x,
            /// so every row reports a right edge even when its rate is empty.
            /// </summary>
            private const int RATE_COL_WIDTH = 54;

            public InfoOverlay()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                BackColor = Color.FromArgb(28, 30, 50);
                Opacity = 0.68;
                // The starting size matches the price-grid mode without Sayoo text.
                Size = new Size(186, 84);
                // OnPaint draws everything itself, and double buffering avoids flicker as the
                // content changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            /// <summary>
            /// Showing without activation, together with the no-activate extended style below,
            /// keeps focus on the window underneath while the overlay appears.
            /// </summary>
            protected override bool ShowWithoutActivation => true;
            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams cp = base.CreateParams;
                    cp.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
                    return cp;
                }
            }
            public void UpdateContent(TrackResult r)
            {
                _isReportMode = false;
                _date = r.CurrentDate; _op = r.OpenPrice; _hi = r.HighPrice; _lo = r.LowPrice; _cl = r.ClosePrice;
                _opR = r.OpenRate; _hiR = r.HighRate; _loR = r.LowRate; _clR = r.CloseRate;
                _sayoo = r.Sayoo;

                bool hasSayoo = !string.IsNullOrEmpty(_sayoo);
                // The window widens from 186 to 388 px only when Sayoo text exists, leaving room
                // for the column drawn to the right of the price rows.
                Width = hasSayoo ? 388 : 186;
                Height = 84;
                Invalidate();
            }

            public void UpdateJisuReport(string date, string report)
            {
                _isReportMode = true;
                _reportDate = date;

                // '['로 시작하는 첫 줄(메타라인) 제거
                string display = report ?? "";
                // A bracketed report with no line break is shown unchanged. Otherwise everything
                // up to the first newline is dropped and leading whitespace of the rest is
                // trimmed.
                if (display.StartsWith("["))
                {
                    int firstBreak = display.IndexOf('\n');
                    if (firstBreak > 0) display = display.Substring(firstBreak + 1).TrimStart();
                }
                _reportText = display;

                // Measuring happens outside a paint event, so a Graphics is created from the
                // window for it.
                using (Graphics g = CreateGraphics())
                using (Font fn = new Font("굴림", 9.5f))
                {
                    // The height comes from the displayed text, wrapped at 450 px inside the
                    // 460 px window. Adding 28 px for the date header and margins and capping at
                    // 600 px gives, for example, a measured 130.4 px → 158 px, and a measured 700
                    // px → 600 px.
                    SizeF sz = g.MeasureString(display, fn, 450);
                    Width = 460;
                    Height = Math.Min((int)sz.Height + 28, 600);
                }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Report mode returns early, so price fields left over from an earlier
                // UpdateContent are not drawn.
                if (_isReportMode)
                {
                    using (Font headFont = new Font("굴림", 9.5f, FontStyle.Bold))
                    using (Font bodyFont = new Font("굴림", 9.5f))
                    using (var brHead = new SolidBrush(Color.FromArgb(200, 225, 255)))
                    using (var brBody = new SolidBrush(Color.FromArgb(220, 230, 240)))
                    {
                        g.DrawString(_reportDate ?? "", headFont, brHead, 5, 4);
                        // Body text wraps inside a rectangle below the 20 px date line, with 5 px
                        // side margins.
                        var rect = new RectangleF(5, 20, Width - 10, Height - 22);
                        g.DrawString(_reportText ?? "", bodyFont, brBody, rect);
                    }
                    return;
                }
                using (Font fnTitle = new Font("굴림", 9.5f, FontStyle.Bold))
                using (Font fn = new Font("굴림", 9.5f))
                using (Font fnSayoo = new Font("굴림", 9.5f))
                using (var brDate = new SolidBrush(Color.FromArgb(200, 225, 255)))
                using (var brLabel = new SolidBrush(Color.FromArgb(180, 200, 220)))
                using (var brPrice = new SolidBrush(Color.White))
                using (var brUp = new SolidBrush(Color.FromArgb(255, 100, 90)))
                using (var brDn = new SolidBrush(Color.FromArgb(100, 170, 255)))
                using (var brFlat = new SolidBrush(Color.FromArgb(190, 195, 200)))
                using (var brSayoo = new SolidBrush(Color.FromArgb(210, 225, 245)))
                {
                    int y = 5;
                    g.DrawString(_date ?? "", fnTitle, brDate, 5, y);

                    // Rows start at y 20, 35, 50 and 65, which fits the four rows inside the fixed
                    // 84 px height.
                    int yRow = 20;
                    int right1 = DrawRow(g, fn, brLabel, brPrice, brUp, brDn, brFlat, "시", _op, _opR, yRow); yRow += 15;
                    int right2 = DrawRow(g, fn, brLabel, brPrice, brUp, brDn, brFlat, "고", _hi, _hiR, yRow); yRow += 15;
                    int right3 = DrawRow(g, fn, brLabel, brPrice, brUp, brDn, brFlat, "저", _lo, _loR, yRow); yRow += 15;
                    int right4 = DrawRow(g, fn, brLabel, brPrice, brUp, brDn, brFlat, "종", _cl, _clR, yRow);

                    // sayoo 표시 (시/고/저/종 우측 끝 + 공백 한 칸 이후)
                    if (!string.IsNullOrEmpty(_sayoo))
                    {
                        // The Sayoo column starts after the widest row's right edge, so it never
                        // overlaps a rate column. For example, right edges 140, 152, 148 and 150
                        // with a 3 px space put it at x 155.
                        int right = Math.Max(Math.Max(right1, right2), Math.Max(right3, right4));
                        int spaceW = (int)g.MeasureString(" ", fn, PointF.Empty, StringFormat.GenericTypographic).Width;
                        int sayooX = right + spaceW;
                        // The rectangle ends 2 px short of the window's right edge, and Sayoo text
                        // beyond the rectangle is clipped.
                        var sayooRect = new RectangleF(sayooX, 20, Width - sayooX - 2, Height - 22);
                        using (var fmt = new StringFormat())
                        {
                            fmt.Alignment = StringAlignment.Near;
                            fmt.LineAlignment = StringAlignment.Near;
                            g.DrawString(_sayoo, fnSayoo, brSayoo, sayooRect, fmt);
                        }
                    }
                }
            }

            // 라벨·시세·등락률 한 줄을 그리고 등락률 칸의 우측 끝 x를 반환
            private static int DrawRow(Graphics g, Font fn, Brush brLabel, Brush brPrice, Brush brUp, Brush brDn, Brush brFlat,
                string label, string price, string rate, int y)
            {
                g.DrawString(label, fn, brLabel, 5, y);
                string priceText = price ?? "";
                g.DrawString(priceText, fn, brPrice, 25, y);
                // The price width is measured with the typographic format, so the rate column
                // begins 4 px after the actual glyphs. For example, a 60 px price puts the rate at
                // x 89 and the returned right edge at 143.
                int priceW = (int)g.MeasureString(priceText, fn, PointF.Empty, StringFormat.GenericTypographic).Width;
                int rateX = 25 + priceW + 4;
                int right = rateX + RATE_COL_WIDTH;
                if (!string.IsNullOrEmpty(rate))
                {
                    // The first character of the rate text picks the colour: a leading '-' uses
                    // the down brush, a leading '0' the flat brush, and anything else the up
                    // brush.
                    Brush brRate = rate.StartsWith("-") ? brDn : rate.StartsWith("0") ? brFlat : brUp;
                    using (var fmt = new StringFormat())
                    {
                        fmt.Alignment = StringAlignment.Far;
                        fmt.LineAlignment = StringAlignment.Near;
                        g.DrawString(rate, fn, brRate, new RectangleF(rateX, y, RATE_COL_WIDTH, 16), fmt);
                    }
                }
                // The right edge is returned even when the rate is empty. In that case the Sayoo
                // position depends only on the price widths.
                return right;
            }
        }

    }

    // 계좌 선택 폼
    public class FrmAccountSelect : DevExpress.XtraEditors.XtraForm
    {
        ComboBox cboAccount;
        TextBox txtPassword;
        Button btnOk, btnCancel;
        Label lblAccount, lblPassword;
        /// <summary>
        /// Stays null unless LoadAccounts found the preferred account in the list. While it is
        /// null, changing the selection never touches the password box.
        /// </summary>
        string _prefillAcc;
        private string _prefillPw = "";

        /// <summary>
        /// Set only by a successful OK click, so after Cancel both properties stay null.
        /// </summary>
        public string SelectedAccount { get; private set; }
        public string AccountPassword { get; private set; }

        public FrmAccountSelect()
        {
            InitializeComponent();
            // Runs after InitializeComponent has set the base title, so the broker name is
            // appended to it.
            if (Broker.Current != null)
            {
                Text += "  " + Broker.Current.BrokerName;
            }
            // Account loading and the focus handler are skipped in the designer.
            if (!DesignMode)
            {
                LoadAccounts();
                // 처음에는 비밀번호 입력에 포커스
                Shown += (s, e) =>
                {
                    txtPassword.Focus();
                    txtPassword.SelectAll();
                };
            }
        }

        void InitializeComponent()
        {
            this.Text = "계좌 선택";
            this.Size = new System.Drawing.Size(370, 180);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            lblAccount = new Label { Text = "계좌번호:", Location = new Point(20, 20), AutoSize = true };
            cboAccount = new ComboBox
            {
                Location = new Point(100, 17),
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("굴림", 11)
            };
            cboAccount.SelectedIndexChanged += CboAccount_SelectedIndexChanged;
            lblPassword = new Label { Text = "비밀번호:", Location = new Point(20, 55), AutoSize = true };
            txtPassword = new TextBox
            {
                Location = new Point(100, 52),
                Width = 200,
                PasswordChar = '*',
                MaxLength = 4,
                Font = new Font("굴림", 11)
            };

            btnOk = new Button { Text = "확인", Location = new Point(130, 95), Width = 80 };
            btnOk.Click += BtnOk_Click;
            btnCancel = new Button { Text = "취소", Location = new Point(220, 95), Width = 80 };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            this.Controls.AddRange(new Control[] {
                lblAccount, cboAccount, lblPassword, txtPassword, btnOk, btnCancel
            });
        }

        /// <summary>
        /// Items are added before any selection so that IndexOf can find the preferred account.
        /// </summary>
        void LoadAccounts()
        {
            foreach (var acc in Boyoo.계좌리스트)
            {
                cboAccount.Items.Add(acc);
            }

            // 현재 계좌가 있으면 선택, 없으면 마지막 사용 계좌. 해당 계좌 저장 비밀번호를 기본 채움
            string preferAcc = !string.IsNullOrEmpty(Boyoo.현재계좌번호)
                ? Boyoo.현재계좌번호 : Boyoo.마지막계좌번호;
            // The password comes from the same pair as the account: the current pair when a
            // current account number exists, otherwise the last-used pair.
            string preferPw = !string.IsNullOrEmpty(Boyoo.현재계좌번호)
                ? Boyoo.현재계좌비밀번호 : Boyoo.마지막계좌비밀번호;
            int idx = string.IsNullOrEmpty(preferAcc) ? -1 : cboAccount.Items.IndexOf(preferAcc);
            if (idx >= 0)
            {
                _prefillAcc = preferAcc;
                _prefillPw = preferPw ?? "";
                // _prefillAcc is assigned before the selection, so the SelectedIndexChanged
                // handler this raises can compare against it. The Text assignment that follows
                // sets the prefilled password in any case.
                cboAccount.SelectedIndex = idx;
                txtPassword.Text = _prefillPw;
            }
            else if (cboAccount.Items.Count > 0)
            {
                // With no preferred match, the first account is selected, the password box stays
                // empty and _prefillAcc remains null.
                cboAccount.SelectedIndex = 0;
            }
        }

        // 선택 계좌가 미리 채운 계좌일 때만 저장된 비밀번호 표시
        private void CboAccount_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_prefillAcc == null) return;
            // Switching back to the prefilled account restores its saved password. Any other
            // account clears the box, including text the user typed.
            txtPassword.Text = (cboAccount.SelectedItem as string == _prefillAcc) ? _prefillPw : "";
        }

        void BtnOk_Click(object sender, EventArgs e)
        {
            // Validation stops without closing on a missing account or an empty password. Beyond
            // MaxLength's four-character limit, the password content is not checked.
            if (cboAccount.SelectedItem == null)
            {
                MessageBox.Show("계좌를 선택해주세요.");
                return;
            }

            if (string.IsNullOrEmpty(txtPassword.Text))
            {
                MessageBox.Show("비밀번호를 입력해주세요.");
                txtPassword.Focus();
                return;
            }

            SelectedAccount = cboAccount.SelectedItem.ToString();
            AccountPassword = txtPassword.Text;

            // 현재 계좌 정보 저장
            Boyoo.현재계좌번호 = SelectedAccount;
            Boyoo.현재계좌비밀번호 = AccountPassword;
            // 마지막 사용 계좌로도 저장 — 다음 실행 때 현재 계좌가 없어도 미리 채워짐
            Boyoo.마지막계좌번호 = SelectedAccount;
            Boyoo.마지막계좌비밀번호 = AccountPassword;
            // Called after both the current and last-used pairs are assigned, so it sees the new
            // values.
            GlobalSetting.SaveLastAccount();

            // Callers test this OK result after ShowDialog.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Every handler and the native filter append to this single file through SafeLog.
        /// </summary>
        private static readonly string LogPath = @"C:\Healer\crash_log.txt";

        [DllImport("kernel32.dll")]
        private static extern IntPtr SetUnhandledExceptionFilter(TopLevelExceptionFilter filter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int TopLevelExceptionFilter(IntPtr exceptionPointers);

        [DllImport("kernel32.dll")]
        private static extern ushort RtlCaptureStackBackTrace(uint framesToSkip, uint framesToCapture, IntPtr[] backTrace, out uint hash);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetModuleHandleEx(uint flags, IntPtr address, out IntPtr module);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName(IntPtr hModule, System.Text.StringBuilder fileName, uint size);

        /// <summary>
        /// Flag 4 looks up the module containing an address, and flag 2 leaves its reference count
        /// unchanged, so the handles found in the filter need no release.
        /// </summary>
        private const uint GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS = 4;
        private const uint GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT = 2;
        private const int EXCEPTION_CONTINUE_SEARCH = 0;

        // ⭐ 페인트 예외(빨간 X)로 굳은 컨트롤 상태 자가 치유용
        private const int STATE_EXCEPTIONWHILEPAINTING = 0x00400000; // Control.State 내부 비트
        /// <summary>
        /// Non-null only while a heal is pending. SchedulePaintHeal uses it to ignore repeat
        /// requests.
        /// </summary>
        private static System.Windows.Forms.Timer _paintHealTimer;

        /// <summary>
        /// WinForms requires STAThread. The HandleProcessCorruptedStateExceptions attribute lets
        /// the AccessViolationException catch below actually receive that exception.
        /// </summary>
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        static void Main()
        {
            // ★ 관리자 권한이 아니면 자동으로 승격 재시작
            if (!IsAdministrator())
            {
                // The elevated copy is started through the shell with the runas verb, passing
                // every argument after the executable path. This process returns either way, and a
                // failed or refused start only shows the error message.
                try
                {
                    var psi = new ProcessStartInfo();
                    psi.UseShellExecute = true;
                    psi.FileName = Application.ExecutablePath;
                    psi.WorkingDirectory = Environment.CurrentDirectory;
                    psi.Verb = "runas";
                    var args = Environment.GetCommandLineArgs();
                    if (args.Length > 1)
                        psi.Arguments = string.Join(" ", args, 1, args.Length - 1);
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "HEALER 관리자 승격");
                }
                return;
            }

            // Visual styles and the text-rendering default must be set before any window is
            // created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // ⭐ UI 스레드 미처리 예외 기록
            Application.ThreadException += (s, e) =>
            {
                string msg = $"[UI스레드 예외] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n{e.Exception}";
                SafeLog(msg);
                // ⭐ 그리기 도중 DisplayInformation에서 난 NRE는 팝업 없이 페인트 상태 복구만 예약
                if (e.Exception is NullReferenceException &&
                    (e.Exception.StackTrace ?? "").Contains("DisplayInformation.get_BitsPerPixel"))
                {
                    SchedulePaintHeal();
                    return;
                }
                MessageBox.Show(msg, "HEALER 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // ⭐ 비-UI 스레드 미처리 예외
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // This handler only reports the exception; it does not stop the process from
                // terminating afterwards.
                string msg = $"[비UI스레드 예외] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n{e.ExceptionObject}";
                SafeLog(msg);
                MessageBox.Show(msg, "HEALER 치명적 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // ⭐ 첫 예외 시점 로깅 (그 시점 스택만 남아 원인 추적에 결정적)
            AppDomain.CurrentDomain.FirstChanceException += (s, e) =>
            {
                // FirstChanceException fires for every thrown exception, including handled ones.
                // Filtering to these two types keeps ordinary exceptions out of the log.
                if (e.Exception is AccessViolationException ||
                    e.Exception is StackOverflowException)
                    SafeLog($"[FirstChance 치명] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n{e.Exception}");
            };
            // ⭐ 네이티브 크래시 순간 스택 캡처
            InstallNativeCrashLogger();

            // Skins are registered and enabled before any form is created, so both the login
            // dialog and the main form open with the chosen skin.
            DevExpress.UserSkins.BonusSkins.Register();
            DevExpress.Skins.SkinManager.EnableFormSkins();
            DevExpress.Skins.SkinManager.EnableMdiFormSkins();
            DevExpress.LookAndFeel.UserLookAndFeel.Default.SetSkinStyle("Office 2019 Black");

            try
            {
                // 로그인
                FrmLSLogin frmLSLogin = new FrmLSLogin();
                // The main form is created only when login returns OK. Otherwise Main falls
                // through to the normal-exit log entry, which is also reached after the main form
                // closes.
                if (frmLSLogin.ShowDialog() == DialogResult.OK)
                {
                    FrmMain frmMain = new FrmMain();
                    // The watchdog is started before Application.Run so it covers the whole
                    // message loop of the main form.
                    HangWatchdog.Start(frmMain);   // ⭐ 메시지루프 멈춤(행) 감지
                    Application.Run(frmMain);
                }
                SafeLog($"[정상종료] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            }
            catch (AccessViolationException aex)
            {
                string msg = $"[AccessViolation] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n{aex}";
                SafeLog(msg);
                MessageBox.Show(msg, "HEALER 네이티브 크래시", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                string msg = $"[Main catch] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\n{ex}";
                SafeLog(msg);
                MessageBox.Show(msg, "HEALER 예외", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>현재 프로세스가 관리자 권한으로 실행 중인지 확인</summary>
        public static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            return identity != null &&
                   new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // I/O 보호 경로에서 실패해도 로깅이 크래시시키지 않도록
        private static void SafeLog(string msg)
        {
            // The folder is created on every call and every failure is swallowed, so logging never
            // raises a new exception inside an exception handler or the native filter.
            try { Directory.CreateDirectory(@"C:\Healer"); File.AppendAllText(LogPath, msg + "\n\n"); }
            catch { }
        }

        /// <summary>
        /// 페인트 도중 예외로 상태비트(0x400000)가 굳어 빨간 X로 멈춘 컨트롤을
        /// 10초 뒤 타이머에서 한 번 찾아 상태를 해제하고 다시 그린다.
        /// </summary>
        private static void SchedulePaintHeal()
        {
            if (_paintHealTimer != null) return;  // 이미 예약됨 — 폭주 방지
            // One-shot pass that runs ten seconds after the first request.
            _paintHealTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            _paintHealTimer.Tick += (s, e) =>
            {
                // The timer is stopped, disposed and cleared before healing, so a request that
                // arrives during or after this pass can schedule another one.
                _paintHealTimer.Stop();
                _paintHealTimer.Dispose();
                _paintHealTimer = null;
                try
                {
                    var bindFlags = BindingFlags.Instance | BindingFlags.NonPublic;
                    // GetState and SetState are non-public Control methods looked up by
                    // reflection. If either is not found, the pass does nothing.
                    var getM = typeof(System.Windows.Forms.Control).GetMethod("GetState", bindFlags); // get_/set_ 가 아닌 순수 메서드명
                    var setM = typeof(System.Windows.Forms.Control).GetMethod("SetState", bindFlags);
                    if (getM == null || setM == null) return;
                    int healed = 0;
                    // Walks every open form and its control tree. Any exception in the pass itself
                    // is swallowed.
                    foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
                        HealPaintState(f, getM, setM, ref healed);
                    if (healed > 0)
                        SafeLog($"[페인트복구] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} 빨간X 고착 컨트롤 {healed}개 상태 해제·재그리기");
                }
                catch { }
            };
            _paintHealTimer.Start();
        }

        private static void HealPaintState(System.Windows.Forms.Control c,
            MethodInfo get, MethodInfo set, ref int healed)
        {
            try
            {
                // When the bit is set, it is cleared and the control and its children are
                // invalidated so they paint normally again.
                if ((bool)get.Invoke(c, new object[] { STATE_EXCEPTIONWHILEPAINTING }))
                {
                    set.Invoke(c, new object[] { STATE_EXCEPTIONWHILEPAINTING, false });
                    c.Invalidate(true);
                    healed++;
                }
            }
            catch { }
            // Recursion continues into the children even when the reflection calls on the parent
            // fail.
            foreach (System.Windows.Forms.Control child in c.Controls)
                HealPaintState(child, get, set, ref healed);
        }

        /// <summary>
        /// 네이티브(C++) 코드에서 즉사하는 경우는 .NET 예외 핸들러로 잡을 수 없지만,
        /// Windows SEH 미처리 필터는 C++ throw(0xE06D7363)·숨은 AccessViolation까지
        /// 마지막 순간에 잡아 스택 모듈을 남긴다.
        /// </summary>
        private static TopLevelExceptionFilter _nativeFilter;  // GC 수집 방지

        private static void InstallNativeCrashLogger()
        {
            try
            {
                // The previous filter that SetUnhandledExceptionFilter returns is neither kept nor
                // called, so it is not chained.
                _nativeFilter = new TopLevelExceptionFilter(NativeUnhandledFilter);
                SetUnhandledExceptionFilter(_nativeFilter);
            }
            catch { }
        }

        // 반환 0 = EXCEPTION_CONTINUE_SEARCH: 디버거·WER에 정상 전달(대화상자/크래시보고 유지)
        private static int NativeUnhandledFilter(IntPtr ep)
        {
            try
            {
                uint code = 0;
                if (ep != IntPtr.Zero)
                {
                    // The first field of EXCEPTION_POINTERS points to the exception record, whose
                    // first field is the 32-bit exception code. The code stays 0 when either
                    // pointer is null.
                    IntPtr rec = Marshal.ReadIntPtr(ep);   // EXCEPTION_POINTERS.ExceptionRecord
                    if (rec != IntPtr.Zero) code = (uint)Marshal.ReadInt32(rec);
                }

                var frames = new List<string>();
                IntPtr[] addrs = new IntPtr[48];
                uint hash;
                // Captures up to 48 return addresses on the current thread, starting at this
                // frame, so the filter's own frames come first.
                ushort n = RtlCaptureStackBackTrace(0, 48, addrs, out hash);
                for (int i = 0; i < n; i++)
                {
                    IntPtr mod;
                    // Each address is mapped to its module file name, and addresses outside any
                    // module are skipped. Adjacent repeats fold, so modules A, A, B, A are logged
                    // as A → B → A.
                    if (GetModuleHandleEx(GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS | GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT, addrs[i], out mod) && mod != IntPtr.Zero)
                    {
                        var sb = new System.Text.StringBuilder(260);
                        if (GetModuleFileName(mod, sb, 260) > 0)
                        {
                            string name = Path.GetFileName(sb.ToString());
                            if (frames.Count == 0 || frames[frames.Count - 1] != name)
                                frames.Add(name);   // 인접 중복 모듈 접기
                        }
                    }
                }

                // Only these four codes get a label. Any other code is logged as 기타 with its
                // hexadecimal value.
                string kind = code == 0xE06D7363 ? "C++ 네이티브 throw"
                            : code == 0xC0000005 ? "AccessViolation"
                            : code == 0xE0434352 ? ".NET 예외(SEH)"
                            : code == 0x80000003 ? "Breakpoint" : "기타";
                SafeLog($"[네이티브 미처리예외] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} code=0x{code:X8} ({kind})\n  스택 모듈: {string.Join(" → ", frames)}");
            }
            catch { }
            return EXCEPTION_CONTINUE_SEARCH;
        }
    }
}
