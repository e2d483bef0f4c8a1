/*
 * The hidden main form that Program.Main runs. It owns the tray icon and its menu, creates the
 * account manager, the port mapper and the windows, and joins their events: the mapper's results
 * become computer updates, sent through ComputerUpdateRetryState.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScreensConnect.Properties;

namespace ScreensConnect
{
    public class Form1 : Form
    {
        internal NotifyIcon NotifierIcon;
        internal ContextMenuStrip NotifierContextMenu;
        internal ToolStripMenuItem accountItem, mappingItem, signInItem, appleItem, googleItem, twoFactorItem, signOutItem, quitItem;
        internal SCUserAccountManager userAccountManager;
        internal SCPortMapper portMapper;
        private readonly ComputerUpdateRetryState updateRetryState = new ComputerUpdateRetryState();
        private static readonly Random jitterRandom = new Random();
        private string mappingStatus = "Looking for a UPnP router";
        private IPAddress externalAddress;
        private int externalPort;
        private SCUserAccountManager.PCMappingMode mappingMode = SCUserAccountManager.PCMappingMode.PCMappingModeAuto;
        private bool appleSignInRunning;

        public Form1()
        {
            ShowInTaskbar = false;
            CreateHandle();
            NotifierContextMenu = new ContextMenuStrip();
            accountItem = new ToolStripMenuItem { Enabled = false };
            mappingItem = new ToolStripMenuItem { Enabled = false };
            signInItem = new ToolStripMenuItem("Sign In…", null, (s, e) => ShowSignInWindow());
            appleItem = new ToolStripMenuItem("Sign in with Apple", null, (s, e) => SignInWithApple());
            googleItem = new ToolStripMenuItem("Sign in with Google", null, (s, e) => SignInWithGoogle());
            twoFactorItem = new ToolStripMenuItem("Two-factor authentication", null, (s, e) => ToggleTwoFactor());
            signOutItem = new ToolStripMenuItem("Sign Out", null, async (s, e) => { await userAccountManager.signOut(); RefreshMenu(); });
            quitItem = new ToolStripMenuItem("Quit", null, async (s, e) => await Quit());
            NotifierContextMenu.Items.AddRange(new ToolStripItem[] { accountItem, mappingItem, new ToolStripSeparator(),
                signInItem, appleItem, googleItem, twoFactorItem, signOutItem, new ToolStripSeparator(), quitItem });
            NotifierContextMenu.Opening += (s, e) => RefreshMenu();
            NotifierIcon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.FromHandle(Resources.icon.GetHicon()),
                Text = "Screens Connect",
                ContextMenuStrip = NotifierContextMenu,
                Visible = true
            };

            userAccountManager = new SCUserAccountManager();
            userAccountManager.callback = signedIn => BeginInvoke((MethodInvoker)RefreshMenu);

            portMapper = new SCPortMapper();
            portMapper.PortMappingIsSupportedEvent += description => SetMappingStatus("UPnP router found: " + description);
            portMapper.PortMappingNotSupportedEvent += error =>
            {
                // The error can carry a stack trace, so it goes to the log and not the menu.
                Console.WriteLine("Port mapping not supported: " + error);
                SetMappingStatus("Port mapping not supported");
            };
            portMapper.FoundExternalIPAddressEvent += ip => BeginInvoke((MethodInvoker)(() => FoundExternalIPAddress(ip)));
            portMapper.ExternalIPAddressErrorEvent += error => BeginInvoke((MethodInvoker)(async () => await ExternalIPAddressError(error)));
            portMapper.GotPortMappedToEvent += (internalPort, external) => BeginInvoke((MethodInvoker)(async () =>
            {
                externalPort = external;
                SetMappingStatus(string.Format("Port {0} mapped to {1}", internalPort, external));
                updateRetryState.ResetAfterMeaningfulEvent();
                await SendComputerUpdate(false);
            }));
            portMapper.NetworkAvailabilityChangedEvent += available =>
            {
                SetMappingStatus(available ? "Network available" : Resources.STR_ERROR_NETWORK_DOWN);
                if (available)
                    portMapper.Retry();
            };
            // The constructor's own discovery can end before these handlers were attached.
            portMapper.Retry();
            RefreshMenu();
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }

        private int MappedPort() => AppSettings.IsSSHEnabled() ? userAccountManager.getSshPort() : userAccountManager.getVncPort();

        private void SetMappingStatus(string status)
        {
            mappingStatus = status;
            BeginInvoke((MethodInvoker)RefreshMenu);
        }

        // An account stored as unverified counts as signed out.
        private bool SignedInAndVerified() => userAccountManager.isSignedIn() && userAccountManager.isVerified();

        internal void RefreshMenu()
        {
            bool signedIn = SignedInAndVerified();
            accountItem.Text = signedIn ? "Signed in as " + userAccountManager.lastScreensID() : "Not signed in";
            mappingItem.Text = mappingStatus + (externalAddress == null ? "" : string.Format(" — {0}:{1}", externalAddress, externalPort));
            signInItem.Enabled = appleItem.Enabled = googleItem.Enabled = !signedIn;
            appleItem.Text = appleSignInRunning ? "Cancel Sign in with Apple" : "Sign in with Apple";
            appleItem.Enabled |= appleSignInRunning;
            twoFactorItem.Enabled = signOutItem.Enabled = signedIn;
            twoFactorItem.Checked = signedIn && userAccountManager.wants2fa();
        }

        private void ShowError(string message)
        {
            NotifierIcon.BalloonTipTitle = Resources.STR_ERROR;
            NotifierIcon.BalloonTipText = LocalizationHelper.GetLocalizedString(message);
            NotifierIcon.ShowBalloonTip(5000);
        }

        private void ShowSignInWindow()
        {
            using (SignInWindow window = new SignInWindow())
            {
                window.signInWithCredentialsEvent += (screensID, password) => SignInWithCredentials(window, screensID, password);
                window.ShowDialog();
            }
        }

        private async void SignInWithCredentials(SignInWindow window, string screensID, string password)
        {
            (bool success, int statusCode, string id, string message) = await userAccountManager.signIn(screensID, password);
            if (success && statusCode == SCUserAccountManager.kSCExternalServiceWaitingForAuth)
            {
                using (VerificationCodeForm form = new VerificationCodeForm())
                {
                    form.userAccountManager = userAccountManager;
                    form.screensID = id;
                    form.password = password;
                    form.callback = verified =>
                    {
                        if (verified)
                            SignedIn(window);
                        else
                            window.updateStatusText("The verification code was not accepted.");
                    };
                    form.ShowDialog();
                }
            }
            else if (success)
                SignedIn(window);
            else
                window.updateStatusText(NetworkInterface.GetIsNetworkAvailable() ? message : Resources.STR_ERROR_NETWORK_DOWN);
        }

        private void SignedIn(SignInWindow window)
        {
            window?.Hide();
            RefreshMenu();
            updateRetryState.ResetAfterMeaningfulEvent();
            _ = SendComputerUpdate(false);
        }

        private async void SignInWithApple()
        {
            if (appleSignInRunning)
            {
                userAccountManager.CancelSignInWithApple();
                return;
            }
            appleSignInRunning = true;
            RefreshMenu();
            bool success = false;
            string id = null, message;
            try
            {
                (success, id, message) = await userAccountManager.StartSignInWithApple();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // The browser could not be started.
                message = ex.Message;
            }
            appleSignInRunning = false;
            await PartnerSignedIn(success, id, message, SCAuthType.Apple);
        }

        private async void SignInWithGoogle()
        {
            (bool success, string subject, string idToken, string error) = await userAccountManager.StartSignInWithGoogle();
            await PartnerSignedIn(success, subject, error, SCAuthType.Google);
        }

        private async Task PartnerSignedIn(bool success, string id, string message, SCAuthType authType)
        {
            if (success)
                (success, _, _, message) = await userAccountManager.SignInWithPartner(id, authType);
            if (success)
                SignedIn(null);
            else
            {
                ShowError(message);
                RefreshMenu();
            }
        }

        private void ToggleTwoFactor()
        {
            using (PasswordVerificationForm form = new PasswordVerificationForm())
            {
                form.email = userAccountManager.lastScreensID();
                form.callback = async password =>
                {
                    if (form.DialogResult != DialogResult.OK)
                        return;
                    if (!userAccountManager.isPasswordValid(password))
                        ShowError("The password is not correct.");
                    else
                        await userAccountManager.update2FAPreference(!userAccountManager.wants2fa());
                    RefreshMenu();
                };
                form.ShowDialog();
            }
        }

        private async void FoundExternalIPAddress(IPAddress ip)
        {
            externalAddress = ip;
            RefreshMenu();
            if (portMapper.isUPnPSupported)
                await portMapper.TryMappingPort(MappedPort());
            else
                await SendComputerUpdate(false);
        }

        private async Task ExternalIPAddressError(string error)
        {
            if (portMapper.isUPnPSupported)
            {
                await portMapper.TryMappingPort(MappedPort());
                return;
            }
            (IPAddress ip, string webError) = await Task.Run(() => SCPortMapper.GetExternalIPAddressFromWeb());
            if (ip == null)
            {
                SetMappingStatus(webError ?? error);
                return;
            }
            externalAddress = ip;
            externalPort = MappedPort();
            mappingMode = SCUserAccountManager.PCMappingMode.PCMappingModeManual;
            RefreshMenu();
            updateRetryState.ResetAfterMeaningfulEvent();
            await SendComputerUpdate(false);
        }

        private async Task SendComputerUpdate(bool scheduled)
        {
            if (externalAddress == null || !SignedInAndVerified())
                return;
            if (!(scheduled ? updateRetryState.TryBeginScheduledRequest() : updateRetryState.TryBeginRequest()))
                return;
            Dictionary<string, string> wininfo = new Dictionary<string, string>
            {
                { "ComputerName", SCSystemInformation.getComputerName() },
                { "ComputerDescription", SCSystemInformation.getComputerDescription() ?? "" },
                { "OSVersion", Environment.OSVersion.VersionString }
            };
            (bool success, string id, string message, bool credentialsRejected, TimeSpan? retryAfter, bool shouldRetry) =
                await userAccountManager.sendUpdateToServerAsync(externalAddress, null, (ushort)externalPort, mappingMode,
                    portMapper.RouterManufacturer(), wininfo, mappingStatus);
            ComputerUpdateOutcome outcome = success ? ComputerUpdateOutcome.Success
                : credentialsRejected ? ComputerUpdateOutcome.InvalidAuthentication
                : shouldRetry ? ComputerUpdateOutcome.TransientFailure : ComputerUpdateOutcome.PermanentFailure;
            TimeSpan? delay = updateRetryState.CompleteRequest(outcome, retryAfter, 0.8 + jitterRandom.NextDouble() * 0.4);
            RefreshMenu();
            if (delay.HasValue)
            {
                await Task.Delay(delay.Value);
                await SendComputerUpdate(true);
            }
        }

        internal async Task Quit()
        {
            await portMapper.RemovePortMappings();
            userAccountManager.Dispose();
            NotifierIcon.Visible = false;
            Application.Exit();
        }
    }
}
