/*
 * Asks for a six-digit verification code, checks it with the account manager, and reports the
 * result through callback when the form closes. The caller fills in userAccountManager, screensID,
 * password and callback before showing the form. verify awaits verifySignIn with those values and
 * closes the form on success. The resend link asks resendVerificationCode for a new code.
 */
using System;
using System.Windows.Forms;

namespace ScreensConnect
{
    public class VerificationCodeForm : Form
    {
        public SCUserAccountManager userAccountManager;
        public string screensID = "";
        public string password = "";
        public Action<bool> callback;
        private bool success;
        private System.ComponentModel.IContainer components;
        private Label title;
        private Label subtitle;
        private TextBox verificationCode;
        private Button cancelButton;
        private Label errorLabel;
        private LinkLabel resendCodeLink;
        private Button verifyButton;

        public VerificationCodeForm()
        {
            InitializeComponent();
        }

        private void verifyButton_Click(object sender, EventArgs e)
        {
            verify();
        }

        /// <summary>
        /// Controls stay disabled while the request is awaited. The result is stored before Close
        /// so the FormClosing handler can pass it to callback. On failure the form stays open and
        /// shows the localized error.
        /// </summary>
        private async void verify()
        {
            cancelButton.Enabled = false;
            verifyButton.Enabled = false;
            verificationCode.Enabled = false;
            (bool verificationSuccess, _, _, string error) = await userAccountManager.verifySignIn(screensID, password, verificationCode.Text);
            cancelButton.Enabled = true;
            verifyButton.Enabled = true;
            verificationCode.Enabled = true;
            success = verificationSuccess;

            if (verificationSuccess)
            {
                Close();
            }
            else
            {
                errorLabel.Visible = true;
                errorLabel.Text = LocalizationHelper.GetLocalizedString(error);
            }
        }

        /// <summary>
        /// Colours the box and enables or disables the verify button according to
        /// IsValidVerificationCode, and returns the same verdict.
        /// </summary>
        private bool validate()
        {
            if (IsValidVerificationCode())
            {
                verificationCode.BackColor = System.Drawing.SystemColors.Window;
                verifyButton.Enabled = true;
                return true;
            }
            else
            {
                verificationCode.BackColor = System.Drawing.Color.LightCoral;
                verifyButton.Enabled = false;
                return false;
            }
        }

        private void verificationCode_TextChanged(object sender, EventArgs e)
        {
            validate();
        }

        /// <summary>
        /// Requires exactly six characters that parse as an int: "012345" passes and "12345" fails.
        /// </summary>
        private bool IsValidVerificationCode()
        {
            string code = verificationCode.Text;
            return code.Length == 6 && int.TryParse(code, out _);
        }

        /// <summary>
        /// Printable non-digit keys are swallowed, and Enter with a valid code verifies straight
        /// away.
        /// </summary>
        private void verificationCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
            {
                e.Handled = true;
            }
            if (e.KeyChar == (char)Keys.Return && validate())
            {
                verify();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A failed resend shows the localized error, and a successful one clears it.
        /// </summary>
        private async void resendCodeLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            (bool resendSuccess, _, _, string error) = await userAccountManager.resendVerificationCode(screensID, password);
            if (!resendSuccess)
            {
                errorLabel.Text = LocalizationHelper.GetLocalizedString(error);
            }
            else
            {
                errorLabel.Text = "";
            }
        }

        /// <summary>
        /// Runs on every close, including Cancel and Esc, so callback must be set. The code box is
        /// emptied for the next showing.
        /// </summary>
        private void VerificationCodeForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            verificationCode.Text = "";
            callback(success);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VerificationCodeForm));
            this.title = new System.Windows.Forms.Label();
            this.subtitle = new System.Windows.Forms.Label();
            this.verificationCode = new System.Windows.Forms.TextBox();
            this.cancelButton = new System.Windows.Forms.Button();
            this.errorLabel = new System.Windows.Forms.Label();
            this.resendCodeLink = new System.Windows.Forms.LinkLabel();
            this.verifyButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // title
            // 
            resources.ApplyResources(this.title, "title");
            this.title.Name = "title";
            // 
            // subtitle
            // 
            resources.ApplyResources(this.subtitle, "subtitle");
            this.subtitle.Name = "subtitle";
            // 
            // verificationCode
            // 
            this.verificationCode.AcceptsReturn = true;
            resources.ApplyResources(this.verificationCode, "verificationCode");
            this.verificationCode.Name = "verificationCode";
            this.verificationCode.TextChanged += new System.EventHandler(this.verificationCode_TextChanged);
            this.verificationCode.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.verificationCode_KeyPress);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // errorLabel
            // 
            resources.ApplyResources(this.errorLabel, "errorLabel");
            this.errorLabel.ForeColor = System.Drawing.Color.Red;
            this.errorLabel.Name = "errorLabel";
            // 
            // resendCodeLink
            // 
            resources.ApplyResources(this.resendCodeLink, "resendCodeLink");
            this.resendCodeLink.Name = "resendCodeLink";
            this.resendCodeLink.TabStop = true;
            this.resendCodeLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.resendCodeLink_LinkClicked);
            // 
            // verifyButton
            // 
            resources.ApplyResources(this.verifyButton, "verifyButton");
            this.verifyButton.Name = "verifyButton";
            this.verifyButton.UseVisualStyleBackColor = true;
            this.verifyButton.Click += new System.EventHandler(this.verifyButton_Click);
            // 
            // VerificationCodeForm
            // 
            this.AcceptButton = this.verifyButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.verifyButton);
            this.Controls.Add(this.resendCodeLink);
            this.Controls.Add(this.errorLabel);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.verificationCode);
            this.Controls.Add(this.subtitle);
            this.Controls.Add(this.title);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VerificationCodeForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.VerificationCodeForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
