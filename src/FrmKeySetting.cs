/*
 * Shows the stored DeepSeek key, Telegram bot token, channel and four Telegram toggles in editors,
 * and saves them back through GlobalSetting. The two text groups are saved only when their save
 * buttons are clicked, while each checkbox change is saved at once. The test button sends a
 * message using the token and channel currently typed in, so a test needs no save first.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace HEALER
{
    /// <summary>API 키/알림 설정 폼 (딥시크 + 텔레그램).</summary>
    public class FrmKeySetting : XtraForm
    {
        private IContainer components = null;
        private LabelControl lblDeepSeek;
        private TextEdit txtDeepSeek;
        private SimpleButton btnSaveDeep;
        private LabelControl lblToken;
        private TextEdit txtToken;
        private LabelControl lblChannel;
        private TextEdit txtChannel;
        private LabelControl lblHelp;
        private SimpleButton btnTest;
        private SimpleButton btnSaveTelegram;
        private CheckEdit chkTelegramExtract;
        private CheckEdit chkTelegramSubDolpa;
        private CheckEdit chkTelegramSubGulchim;
        private CheckEdit chkTelegramSubEtc;

        public FrmKeySetting()
        {
            // Must run before anything else, because every control field stays null until
            // InitializeComponent creates it.
            InitializeComponent();

            txtDeepSeek.Text = GlobalSetting.DeepSeekApiKey ?? "";
            txtToken.Text = GlobalSetting.TelegramBotToken ?? "";
            txtChannel.Text = GlobalSetting.TelegramChannel ?? "";

            // The checkboxes are filled before their CheckedChanged handlers are attached below,
            // so loading the stored values does not write them straight back.
            chkTelegramExtract.Checked = GlobalSetting.TelegramExtractSend;
            chkTelegramSubDolpa.Checked = GlobalSetting.TelegramSubDolpa;
            chkTelegramSubGulchim.Checked = GlobalSetting.TelegramSubGulchim;
            chkTelegramSubEtc.Checked = GlobalSetting.TelegramSubEtc;

            btnSaveDeep.Click += BtnSaveDeep_Click;
            btnSaveTelegram.Click += BtnSaveTelegram_Click;
            btnTest.Click += BtnTest_Click;

            chkTelegramExtract.CheckedChanged += (s, e) => GlobalSetting.SaveTelegramExtractSend(chkTelegramExtract.Checked);
            // All three sub checkboxes share this handler, and it always saves the three states
            // together, so toggling one also stores the current state of the other two.
            EventHandler subChanged = (s, e) => GlobalSetting.SaveTelegramSubFilters(
                chkTelegramSubDolpa.Checked, chkTelegramSubGulchim.Checked, chkTelegramSubEtc.Checked);
            chkTelegramSubDolpa.CheckedChanged += subChanged;
            chkTelegramSubGulchim.CheckedChanged += subChanged;
            chkTelegramSubEtc.CheckedChanged += subChanged;
        }

        private void BtnSaveDeep_Click(object sender, EventArgs e)
        {
            // The key is saved as typed, without trimming; a whitespace-only key still selects the
            // message for an emptied key.
            GlobalSetting.SaveDeepSeekApiKey(txtDeepSeek.Text);
            XtraMessageBox.Show(string.IsNullOrWhiteSpace(txtDeepSeek.Text)
                ? "DeepSeek 키를 비웠습니다. '오늘 등락사유'(네이버+DeepSeek)가 비활성화됩니다."
                : "DeepSeek API 키를 저장했습니다.",
                "딥시크 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnSaveTelegram_Click(object sender, EventArgs e)
        {
            // Token and channel are trimmed before saving, and a null Text is treated as empty.
            GlobalSetting.SaveTelegramSetting((txtToken.Text ?? "").Trim(), (txtChannel.Text ?? "").Trim());
            XtraMessageBox.Show(TelegramClient.HasConfig
                ? "텔레그램 설정을 저장했습니다."
                : "텔레그램 설정을 저장했습니다.\n(봇 토큰 또는 채널명이 비어 알림 전송은 비활성화됩니다.)",
                "텔레그램 저장", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The test reads the editors directly instead of GlobalSetting, so unsaved edits are what
        /// get tested.
        /// </summary>
        private async void BtnTest_Click(object sender, EventArgs e)
        {
            string token = (txtToken.Text ?? "").Trim();
            string channel = (txtChannel.Text ?? "").Trim();
            // A blank token or channel after trimming stops here with a warning, and nothing is
            // sent.
            if (token.Length == 0 || channel.Length == 0)
            {
                XtraMessageBox.Show("봇 토큰과 채널명을 먼저 입력하세요.", "텔레그램 테스트",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled for the whole send so a second click cannot start a parallel
            // test; a send exception becomes a failed result, and the finally block restores text
            // and state.
            btnTest.Enabled = false;
            string prev = btnTest.Text;
            btnTest.Text = "전송 중...";
            TelegramSendResult r;
            try
            {
                r = await TelegramClient.SendDetailedAsync(token, channel,
                    "[HEALER] 텔레그램 알림 테스트입니다. ✅");
            }
            catch (Exception ex)
            {
                // A status code of 0 marks a failure that came from an exception rather than from
                // a server response.
                r = new TelegramSendResult { Ok = false, StatusCode = 0, Description = ex.Message };
            }
            finally
            {
                btnTest.Text = prev;
                btnTest.Enabled = true;
            }

            // Shown only after the finally block, so the button is already re-enabled and
            // relabelled when the dialog opens.
            XtraMessageBox.Show(r.Ok
                ? "전송 성공 — 텔레그램을 확인하세요."
                : "전송 실패\n"
                  + "상태코드: " + r.StatusCode + "\n"
                  + "사유: " + r.Description + "\n\n"
                  + "• Unauthorized → 봇 토큰 오류\n"
                  + "• chat not found / bot is not a member → 채널명 오류 또는 봇 미등록\n"
                  + "로그: C:\\Healer\\Log\\telegram_*.log",
                "텔레그램 테스트", MessageBoxButtons.OK,
                r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// BeginInit/EndInit and SuspendLayout/ResumeLayout wrap the setup so that property changes
        /// are applied together when initialisation ends.
        /// </summary>
        private void InitializeComponent()
        {
            lblDeepSeek = new LabelControl();
            txtDeepSeek = new TextEdit();
            btnSaveDeep = new SimpleButton();
            lblToken = new LabelControl();
            txtToken = new TextEdit();
            lblChannel = new LabelControl();
            txtChannel = new TextEdit();
            lblHelp = new LabelControl();
            btnTest = new SimpleButton();
            btnSaveTelegram = new SimpleButton();
            chkTelegramExtract = new CheckEdit();
            chkTelegramSubDolpa = new CheckEdit();
            chkTelegramSubGulchim = new CheckEdit();
            chkTelegramSubEtc = new CheckEdit();
            ((ISupportInitialize)txtDeepSeek.Properties).BeginInit();
            ((ISupportInitialize)txtToken.Properties).BeginInit();
            ((ISupportInitialize)txtChannel.Properties).BeginInit();
            ((ISupportInitialize)chkTelegramExtract.Properties).BeginInit();
            ((ISupportInitialize)chkTelegramSubDolpa.Properties).BeginInit();
            ((ISupportInitialize)chkTelegramSubGulchim.Properties).BeginInit();
            ((ISupportInitialize)chkTelegramSubEtc.Properties).BeginInit();
            SuspendLayout();
            // 
            // lblDeepSeek
            // 
            lblDeepSeek.Location = new Point(16, 21);
            lblDeepSeek.Name = "lblDeepSeek";
            lblDeepSeek.Size = new Size(105, 13);
            lblDeepSeek.TabIndex = 0;
            lblDeepSeek.Text = "DeepSeek API 키";
            // 
            // txtDeepSeek
            // 
            txtDeepSeek.Location = new Point(126, 18);
            txtDeepSeek.Name = "txtDeepSeek";
            txtDeepSeek.Properties.Appearance.Font = new Font("굴림", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            txtDeepSeek.Properties.Appearance.Options.UseFont = true;
            txtDeepSeek.Properties.Padding = new Padding(0, 1, 0, 1);
            txtDeepSeek.Size = new Size(292, 24);
            txtDeepSeek.TabIndex = 1;
            // 
            // btnSaveDeep
            // 
            btnSaveDeep.Location = new Point(424, 18);
            btnSaveDeep.Name = "btnSaveDeep";
            btnSaveDeep.Size = new Size(83, 24);
            btnSaveDeep.TabIndex = 2;
            btnSaveDeep.Text = "딥시크 저장";
            // 
            // lblToken
            // 
            lblToken.Location = new Point(16, 60);
            lblToken.Name = "lblToken";
            lblToken.Size = new Size(99, 13);
            lblToken.TabIndex = 3;
            lblToken.Text = "텔레그램 봇 토큰";
            // 
            // txtToken
            // 
            txtToken.Location = new Point(126, 57);
            txtToken.Name = "txtToken";
            txtToken.Properties.Appearance.Font = new Font("굴림", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            txtToken.Properties.Appearance.Options.UseFont = true;
            txtToken.Properties.Padding = new Padding(0, 1, 0, 1);
            txtToken.Size = new Size(381, 24);
            txtToken.TabIndex = 4;
            // 
            // lblChannel
            // 
            lblChannel.Location = new Point(16, 96);
            lblChannel.Name = "lblChannel";
            lblChannel.Size = new Size(95, 13);
            lblChannel.TabIndex = 5;
            lblChannel.Text = "텔레그램 채널명";
            // 
            // txtChannel
            // 
            txtChannel.Location = new Point(126, 93);
            txtChannel.Name = "txtChannel";
            txtChannel.Properties.Appearance.Font = new Font("굴림", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            txtChannel.Properties.Appearance.Options.UseFont = true;
            txtChannel.Properties.Padding = new Padding(0, 1, 0, 1);
            txtChannel.Size = new Size(292, 24);
            txtChannel.TabIndex = 6;
            // 
            // lblHelp
            // 
            lblHelp.Appearance.ForeColor = Color.Gray;
            lblHelp.Appearance.Options.UseForeColor = true;
            lblHelp.Location = new Point(126, 128);
            lblHelp.Name = "lblHelp";
            lblHelp.Size = new Size(312, 39);
            lblHelp.TabIndex = 7;
            lblHelp.Text = "* 키/토큰을 비우면 해당 기능이 비활성화됩니다.\r\n* 채널명은 공개 채널 유저네임(@이름)을 입력하세요.\r\n* 봇을 채널 관리자로 추가해야 알림이 전송됩니다.";
            // 
            // btnTest
            // 
            btnTest.Location = new Point(424, 93);
            btnTest.Name = "btnTest";
            btnTest.Size = new Size(83, 24);
            btnTest.TabIndex = 9;
            btnTest.Text = "테스트 전송";
            // 
            // btnSaveTelegram
            // 
            btnSaveTelegram.Location = new Point(388, 184);
            btnSaveTelegram.Name = "btnSaveTelegram";
            btnSaveTelegram.Size = new Size(119, 24);
            btnSaveTelegram.TabIndex = 10;
            btnSaveTelegram.Text = "텔레그램 저장";
            // 
            // chkTelegramExtract
            // 
            chkTelegramExtract.Location = new Point(126, 189);
            chkTelegramExtract.Name = "chkTelegramExtract";
            chkTelegramExtract.Properties.Caption = "텔레그램 추출 전송";
            chkTelegramExtract.Size = new Size(145, 18);
            chkTelegramExtract.TabIndex = 8;
            // 
            // chkTelegramSubDolpa
            // 
            chkTelegramSubDolpa.Location = new Point(143, 218);
            chkTelegramSubDolpa.Name = "chkTelegramSubDolpa";
            chkTelegramSubDolpa.Properties.Caption = "돌파";
            chkTelegramSubDolpa.Size = new Size(46, 18);
            chkTelegramSubDolpa.TabIndex = 8;
            // 
            // chkTelegramSubGulchim
            // 
            chkTelegramSubGulchim.Location = new Point(198, 218);
            chkTelegramSubGulchim.Name = "chkTelegramSubGulchim";
            chkTelegramSubGulchim.Properties.Caption = "걸침";
            chkTelegramSubGulchim.Size = new Size(46, 18);
            chkTelegramSubGulchim.TabIndex = 8;
            // 
            // chkTelegramSubEtc
            // 
            chkTelegramSubEtc.Location = new Point(253, 218);
            chkTelegramSubEtc.Name = "chkTelegramSubEtc";
            chkTelegramSubEtc.Properties.Caption = "기타";
            chkTelegramSubEtc.Size = new Size(46, 18);
            chkTelegramSubEtc.TabIndex = 8;
            // 
            // FrmKeySetting
            // 
            AutoScaleDimensions = new SizeF(8F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(525, 256);
            Controls.Add(chkTelegramSubEtc);
            Controls.Add(chkTelegramSubGulchim);
            Controls.Add(chkTelegramSubDolpa);
            Controls.Add(chkTelegramExtract);
            Controls.Add(btnSaveTelegram);
            Controls.Add(btnTest);
            Controls.Add(lblHelp);
            Controls.Add(txtChannel);
            Controls.Add(lblChannel);
            Controls.Add(txtToken);
            Controls.Add(lblToken);
            Controls.Add(btnSaveDeep);
            Controls.Add(txtDeepSeek);
            Controls.Add(lblDeepSeek);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmKeySetting";
            StartPosition = FormStartPosition.CenterParent;
            Text = "API / 알림 설정";
            ((ISupportInitialize)txtDeepSeek.Properties).EndInit();
            ((ISupportInitialize)txtToken.Properties).EndInit();
            ((ISupportInitialize)txtChannel.Properties).EndInit();
            ((ISupportInitialize)chkTelegramExtract.Properties).EndInit();
            ((ISupportInitialize)chkTelegramSubDolpa.Properties).EndInit();
            ((ISupportInitialize)chkTelegramSubGulchim.Properties).EndInit();
            ((ISupportInitialize)chkTelegramSubEtc.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
