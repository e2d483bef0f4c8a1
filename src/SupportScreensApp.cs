using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Sentry;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using ScreensConnect.Properties;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Drawing;
using Open.Nat;

using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.WebSockets;

namespace ScreensConnect
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        private const string scMutName = "ScreensConnectMutex";

        // Mutex to ensure single instance
        private static readonly Mutex scMutex = new Mutex(true, scMutName);
        private static readonly Mutex scGlobalMutex = new Mutex(true, "Global\\" + scMutName);

        private static System.IO.FileStream instanceLock;

        /// <summary>
        /// Named mutexes are not shared between processes outside Windows, so there a lock on a
        /// file in the temporary folder tells whether another instance runs.
        /// </summary>
        internal static bool IsOnlyInstance()
        {
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
                return true;
            try
            {
                instanceLock = new System.IO.FileStream(System.IO.Path.Combine(System.IO.Path.GetTempPath(), scMutName + ".lock"),
                    System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);
                instanceLock.Lock(0, 1);
                return true;
            }
            catch (System.IO.IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Main entry point of the ScreensConnect application with Sentry integration.
        /// Ensures that only one instance runs at a time and logs any unhandled exceptions to Sentry.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Ensure only one instance is running
            if (scMutex.WaitOne(0, true) && IsOnlyInstance())
            {
                // Set DPI awareness for Windows Vista and later
                if (System.Environment.OSVersion.Version.Major >= 6 && System.Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    SetProcessDPIAware();
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Set the unhandled exception mode
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);

                // Initialize Sentry SDK with your DSN
                SentrySdk.Init(options =>
                {
                    options.Dsn = "https://YOUR_SENTRY_KEY@o0.ingest.sentry.io/0";

                    // Configure additional options as needed
                    options.Debug = false; // Disable in production to reduce noise
                    options.AutoSessionTracking = true;
                    options.IsGlobalModeEnabled = false;
                    options.TracesSampleRate = 0.0;


                });

                // Run the main application form
                Application.Run(new Form1());
            }
            else
            {
                // Inform the user that the application is already running
                MessageBox.Show(
                    Resources.STR_ALREADY_RUNNING, // "Application is already running." (Localized)
                    Resources.STR_ERROR,           // "Error" (Localized)
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
    }

    /// <summary>
    /// Helper class to facilitate localization and retrieval of localized strings.
    /// </summary>
    public static class LocalizationHelper
    {
        private static readonly System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ScreensConnect.Properties.Resources", typeof(LocalizationHelper).Assembly);

        /// <summary>
        /// Retrieves the localized string for the specified key. If the key is not found, returns the key itself.
        /// </summary>
        /// <param name="key">The resource key for which to retrieve the localized string.</param>
        /// <returns>The localized string corresponding to the key, or the key itself if not found.</returns>
        public static string GetLocalizedString(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return key;
            }

            var localized = rm.GetString(key, System.Globalization.CultureInfo.CurrentUICulture);
            return string.IsNullOrEmpty(localized) ? key : localized;
        }
    }

    public class PasswordVerificationForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button cancelButton;
        private Button signInButton;
        private MaskedTextBox password;
        public string email;
        public Action<string> callback;
        private Label label2;
        private PictureBox pictureBox1;
        private Label details;
        private Label title;
        private FlowLayoutPanel flowLayoutPanel1;

        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordVerificationForm"/> class.
        /// </summary>
        public PasswordVerificationForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Shown event of the form to reset the password field.
        /// </summary>
        private void PasswordVerificationForm_Shown(object sender, EventArgs e)
        {
            password.Text = string.Empty;
        }

        /// <summary>
        /// Handles the FormClosing event to invoke the callback with the entered password.
        /// </summary>
        private void PasswordVerificationForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            callback.Invoke(password.Text);
        }

        /// <summary>
        /// Handles the TextChanged event of the password TextBox to enable or disable the sign-in button.
        /// </summary>
        private void password_TextChanged(object sender, EventArgs e)
        {
            signInButton.Enabled = password.Text != "";
        }

        /// <summary>
        /// Handles the Load event of the form to set the details label text with the provided email.
        /// </summary>
        private void PasswordVerificationForm_Load(object sender, EventArgs e)
        {
            details.Text = string.Format(Resources.STR_ENTER_SCA_PWD_FORMAT, email);
        }

        /// <summary>
        /// Cleans up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PasswordVerificationForm));
            this.cancelButton = new System.Windows.Forms.Button();
            this.signInButton = new System.Windows.Forms.Button();
            this.password = new System.Windows.Forms.MaskedTextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.details = new System.Windows.Forms.Label();
            this.title = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // signInButton
            // 
            this.signInButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.signInButton, "signInButton");
            this.signInButton.Name = "signInButton";
            this.signInButton.UseVisualStyleBackColor = true;
            // 
            // password
            // 
            resources.ApplyResources(this.password, "password");
            this.password.Name = "password";
            this.password.PasswordChar = '*';
            this.password.TextChanged += new System.EventHandler(this.password_TextChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::ScreensConnect.Properties.Resources.icon;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // details
            // 
            resources.ApplyResources(this.details, "details");
            this.details.Name = "details";
            // 
            // title
            // 
            resources.ApplyResources(this.title, "title");
            this.title.Name = "title";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.password);
            this.flowLayoutPanel1.Controls.Add(this.label2);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // PasswordVerificationForm
            // 
            this.AcceptButton = this.signInButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.title);
            this.Controls.Add(this.details);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.signInButton);
            this.Controls.Add(this.pictureBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PasswordVerificationForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PasswordVerificationForm_FormClosing);
            this.Load += new System.EventHandler(this.PasswordVerificationForm_Load);
            this.Shown += new System.EventHandler(this.PasswordVerificationForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
