/*
 * Collects an e-mail address and password, hands them to subscribers of
 * signInWithCredentialsEvent, and locks the inputs until updateStatusText reports back. Each
 * activation outside a pending sign-in resets the window to empty, enabled fields. The sign-in
 * button is also the Enter key's button and is enabled only while both fields have text. The
 * cancel button is the Esc button and closes with DialogResult.Abort. The two links open account
 * pages through SCHTTPUtils.OpenUrl.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ScreensConnect.Properties;

namespace ScreensConnect
{
    public class SignInWindow : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox pictureBox1;
        private Label label1;
        private TextBox email;
        private Label label2;
        private MaskedTextBox password;
        private Button signInButton;
        private Button cancelButton;
        private Label statusText;
        private FlowLayoutPanel flowLayoutPanel1;
        private LinkLabel forgotPasswordLink;
        private LinkLabel linkCreateAccount;
        private FlowLayoutPanel flowLayoutPanel2;
        private VerificationCodeForm _verificationCodeForm = new VerificationCodeForm();

        public delegate void signInWithCredentials(string screensID, string password);
        public event signInWithCredentials signInWithCredentialsEvent;

        public SignInWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Inputs are disabled before the event is raised, so the credentials cannot be sent again
        /// while the handler runs. updateStatusText re-enables them.
        /// </summary>
        private void signInButton_Click(object sender, EventArgs e)
        {
            _updateUI();

            if (signInWithCredentialsEvent != null)
            {
                signInWithCredentialsEvent(email.Text, password.Text);
            }
        }

        private void SignInWindow_Deactivate(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Each activation clears both fields and any earlier status, so typed credentials are not
        /// kept between showings; one that comes while a sign-in is pending changes nothing, and
        /// the sign-in button waits for both fields to be filled in.
        /// </summary>
        private void SignInWindow_Activated(object sender, EventArgs e)
        {
            if (!cancelButton.Enabled)
                return;
            statusText.Visible = false;
            email.Enabled = true;
            password.Enabled = true;
            cancelButton.Enabled = true;
            signInButton.Enabled = false;
            email.Text = "";
            password.Text = "";
            if (email.Text != "")
            {
                password.Focus();
            }
        }

        private void forgotPasswordLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SCHTTPUtils.OpenUrl(AppSettings.AccountServer + "/forgot");
        }

        /// <summary>
        /// Both text handlers apply the same rule: the fields must both be non-empty.
        /// </summary>
        private void email_TextChanged(object sender, EventArgs e)
        {
            signInButton.Enabled = (email.Text.Length > 0 && password.Text.Length > 0);
        }

        private void password_TextChanged(object sender, EventArgs e)
        {
            signInButton.Enabled = (email.Text.Length > 0 && password.Text.Length > 0);
        }

        /// <summary>
        /// From another thread, Invoke reruns this method synchronously on the UI thread, and that
        /// pass disables the inputs.
        /// </summary>
        private void _updateUI()
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() =>
                {
                    _updateUI();
                }));
                return;
            }
            email.Enabled = false;
            password.Enabled = false;
            cancelButton.Enabled = false;
            signInButton.Enabled = false;
        }

        /// <summary>
        /// Callable from any thread. The text goes through LocalizationHelper and is shown, and all
        /// inputs are re-enabled so the user can try again.
        /// </summary>
        public void updateStatusText(string text)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => {
                    updateStatusText(text);
                }));
                return;
            }

            // Apply localization here (this method runs on UI thread)
            statusText.Text = LocalizationHelper.GetLocalizedString(text);
            statusText.Visible = true;
            cancelButton.Enabled = true;
            signInButton.Enabled = true;
            email.Enabled = true;
            password.Enabled = true;
        }

        private void linkCreateAccount_LinkClicked_1(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SCHTTPUtils.OpenUrl(AppSettings.AccountServer + "/create");
        }

        private void forgotPasswordLink_LinkClicked_1(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SCHTTPUtils.OpenUrl(AppSettings.AccountServer + "/forgot");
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SignInWindow));
            this.label1 = new System.Windows.Forms.Label();
            this.email = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.password = new System.Windows.Forms.MaskedTextBox();
            this.signInButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.statusText = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.forgotPasswordLink = new System.Windows.Forms.LinkLabel();
            this.linkCreateAccount = new System.Windows.Forms.LinkLabel();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // email
            // 
            resources.ApplyResources(this.email, "email");
            this.email.Name = "email";
            this.email.TextChanged += new System.EventHandler(this.email_TextChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // password
            // 
            resources.ApplyResources(this.password, "password");
            this.password.Name = "password";
            this.password.PasswordChar = '*';
            this.password.TextChanged += new System.EventHandler(this.password_TextChanged);
            // 
            // signInButton
            // 
            resources.ApplyResources(this.signInButton, "signInButton");
            this.signInButton.Name = "signInButton";
            this.signInButton.UseVisualStyleBackColor = true;
            this.signInButton.Click += new System.EventHandler(this.signInButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Abort;
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::ScreensConnect.Properties.Resources.icon;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // statusText
            // 
            resources.ApplyResources(this.statusText, "statusText");
            this.statusText.ForeColor = System.Drawing.Color.Red;
            this.statusText.Name = "statusText";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.forgotPasswordLink);
            this.flowLayoutPanel1.Controls.Add(this.linkCreateAccount);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // forgotPasswordLink
            // 
            resources.ApplyResources(this.forgotPasswordLink, "forgotPasswordLink");
            this.forgotPasswordLink.Name = "forgotPasswordLink";
            this.forgotPasswordLink.TabStop = true;
            this.forgotPasswordLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.forgotPasswordLink_LinkClicked_1);
            // 
            // linkCreateAccount
            // 
            resources.ApplyResources(this.linkCreateAccount, "linkCreateAccount");
            this.linkCreateAccount.Name = "linkCreateAccount";
            this.linkCreateAccount.TabStop = true;
            this.linkCreateAccount.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkCreateAccount_LinkClicked_1);
            // 
            // flowLayoutPanel2
            // 
            this.flowLayoutPanel2.Controls.Add(this.email);
            this.flowLayoutPanel2.Controls.Add(this.label1);
            this.flowLayoutPanel2.Controls.Add(this.password);
            this.flowLayoutPanel2.Controls.Add(this.label2);
            resources.ApplyResources(this.flowLayoutPanel2, "flowLayoutPanel2");
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            // 
            // SignInWindow
            // 
            this.AcceptButton = this.signInButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.flowLayoutPanel2);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.statusText);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.signInButton);
            this.Controls.Add(this.pictureBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SignInWindow";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Activated += new System.EventHandler(this.SignInWindow_Activated);
            this.Deactivate += new System.EventHandler(this.SignInWindow_Deactivate);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
