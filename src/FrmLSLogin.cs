/*
 * Login dialog. The click handler starts the login through ClassEbest and shows the status it
 * returns. The outcome arrives later through the static EbestLogined event. On success the form
 * stores the credentials for automatic relogin and closes with OK; on failure it re-enables the
 * button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HEALER
{
    // LS증권 로그인 폼 — 성공(EbestLogined(true)) 시 DialogResult.OK 로 닫힘
    public class FrmLSLogin : DevExpress.XtraEditors.XtraForm
    {
        TextBox txtId, txtPw, txtCertPw;
        RadioButton rdoReal, rdoDemo;
        Button btnLogin, btnCancel;
        Label lblStatus;
        bool _isReal;

        public FrmLSLogin()
        {
            // 설정은 다른 무엇보다 먼저 읽는다
            GlobalSetting.Load();
            InitializeComponent();
            ClassEbest.EbestLogined += ClassEbest_EbestLogined;
            // 정적 이벤트라 닫힌 뒤 세션 절단(false) 등이 폐기된 폼을 건드리지 않도록 해제
            FormClosed += (s, e) => ClassEbest.EbestLogined -= ClassEbest_EbestLogined;
        }

        void InitializeComponent()
        {
            this.Text = "HEALER 로그인";
            this.Size = new Size(340, 250);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            txtId = new TextBox { Name = "txtId", Location = new Point(110, 17), Width = 190 };
            txtPw = new TextBox { Name = "txtPw", Location = new Point(110, 47), Width = 190, PasswordChar = '*' };
            txtCertPw = new TextBox { Name = "txtCertPw", Location = new Point(110, 77), Width = 190, PasswordChar = '*' };
            rdoReal = new RadioButton { Name = "rdoReal", Text = "실서버", Location = new Point(110, 105), AutoSize = true };
            rdoDemo = new RadioButton { Name = "rdoDemo", Text = "모의서버", Location = new Point(210, 105), AutoSize = true, Checked = true };
            btnLogin = new Button { Name = "btnLogin", Text = "로그인", Location = new Point(130, 135), Width = 80 };
            btnLogin.Click += BtnLogin_Click;
            btnCancel = new Button { Text = "취소", Location = new Point(220, 135), Width = 80 };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            lblStatus = new Label { Name = "lblStatus", Location = new Point(20, 170), Size = new Size(290, 30) };

            this.AcceptButton = btnLogin;
            this.CancelButton = btnCancel;
            this.Controls.AddRange(new Control[] {
                new Label { Text = "아이디:", Location = new Point(20, 20), AutoSize = true },
                new Label { Text = "비밀번호:", Location = new Point(20, 50), AutoSize = true },
                new Label { Text = "인증서 비번:", Location = new Point(20, 80), AutoSize = true },
                txtId, txtPw, txtCertPw, rdoReal, rdoDemo, btnLogin, btnCancel, lblStatus
            });
        }

        void BtnLogin_Click(object sender, EventArgs e)
        {
            btnLogin.Enabled = false;
            // Captured at click time so the success callback remembers the server actually used,
            // even if the radio buttons change in the meantime.
            _isReal = rdoReal.Checked;
            GlobalValue.LoginId = txtId.Text.Trim();
            // Makes LsBroker the Broker.Current before the attempt starts.
            Broker.Current = LsBroker.Instance;
            // 실패는 ClassEbest 가 상자로 알리고 EbestLogined(false) 를 보낸다. 성공은 종목마스터 수신 후 비동기로 도착
            lblStatus.Text = ClassEbest.TryEbestLogin(_isReal, txtId.Text.Trim(), txtPw.Text, txtCertPw.Text);
        }

        void ClassEbest_EbestLogined(bool ok)
        {
            // 타임아웃·수신 스레드에서 올 수 있어 UI 스레드로 넘긴다
            if (IsDisposed || !IsHandleCreated) return;
            // Both IsDisposed checks are needed, because the form can close between this call and
            // the moment the queued delegate runs.
            BeginInvoke((Action)(() =>
            {
                if (IsDisposed) return;
                if (ok)
                {
                    LsAutoRelogin.Remember(_isReal, txtId.Text.Trim(), txtPw.Text, txtCertPw.Text);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                btnLogin.Enabled = true;
                // 동기 실패면 반환된 사유가 이미 표시돼 있다
                if (lblStatus.Text == "로그인 정상 시도") lblStatus.Text = "로그인 실패";
            }));
        }
    }
}
