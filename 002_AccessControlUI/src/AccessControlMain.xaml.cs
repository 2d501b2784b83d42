/*
 * Hosts the main access-control window. The constructor checks the license and forces a username
 * and password login through modal dialogs, all before the UI is built. FinishUp then shows the
 * window maximised behind the loading screen and starts a repeating timer that resyncs controller
 * time. The login level lives in the shared AccessControlStoredVariables.UserLogin, which
 * minimising to the tray resets and which switching user restores if the login is cancelled. An
 * in-window message panel reports its answer through MessageBoxPanel.Tag, and ShowDialogMessageBox
 * polls that tag to await it. Closing and tray exit both refuse while a sync is running, then
 * dispose the device and elevator pages and kill the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.NetworkInformation;
using System.Threading;
using System.Timers;
using log4net;
using IxviLio;
using Hardcodet.Wpf.TaskbarNotification;
using DorleZo;
using AccessControlLibrary;
using VelraVia.MessageBox;
using MessageBox = System.Windows.MessageBox;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using AccessControlUI.Settings;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for AccessControlMain.xaml
    /// </summary>
    /// 
    public partial class AccessControlMain : Window
    {
        /// <summary>
        /// Set in the constructor so other code can reach the main window; a later construction
        /// would overwrite it.
        /// </summary>
        public static AccessControlMain Current;
        /// <summary>
        /// Null until the first minimise, then replaced by a new icon on every minimise.
        /// </summary>
        TaskbarIcon taskBarIcon;
        /// <summary>
        /// Its LicenseStatusChanged event drives whether the activation grid is shown.
        /// </summary>
        DorleZoClass licensing;

        public AccessControlMain()
        {
            licensing = new DorleZoClass(System.Reflection.Assembly.GetExecutingAssembly(), Properties.Settings.Default.AppID);
            Current = this;
            // The handler is attached before CheckLicense runs, so a status change raised during
            // the check still reaches it.
            licensing.LicenseStatusChanged += Licensing_LicenseStatusChanged;
            licensing.CheckLicense(null);

            // Load Into Main Page
            VelraVia.LoadingScreen.Current.SetProgressBar(45, "Awaiting Login");
            // Runs before InitializeComponent, so the login dialogs appear while only the loading
            // screen is up; autoExit is true, so cancelling a dialog ends the process, and
            // IsFirstLoad is still true, so Authorisation does not call Show here.
            Authorisation(true);
            VelraVia.LoadingScreen.Current.Activate();
            VelraVia.LoadingScreen.Current.SetProgressBar(50, "Loading UI");
            // Named controls only exist from here on, which is why the license handler waits for
            // activationGrid and txtActivationContent.
            InitializeComponent();

            VelraVia.WindowBlur.SetIsEnabled(this, true);

            // Puts the overlay and the message panel into their closed state: overlay collapsed,
            // panel Tag false, texts cleared.
            HideLoading();
            btnCloseMessageBox_Click(null, null);

            // Page Loaded Events
            toolStrip.MenuItemIndex += ToolStrip_MenuItemIndex;
            // ToolStrip_Loaded later decides which menu entries are visible by matching them to
            // tab headers.
            toolStrip.Loaded += ToolStrip_Loaded;
            Loaded += AccessControlMain_Loaded;
            StateChanged += AccessControlMain_StateChanged;
            toolbar.AttachWindow(this);

            // Finish User Loading
            FinishUp();
        }
        /// <summary>
        /// Because CheckLicense runs before InitializeComponent, this can fire before the controls
        /// exist, so it polls every 500 ms until both are created. It then reads
        /// licensing.LicenseStatus rather than the event argument, so it shows whatever the status
        /// is by then. Any value other than VALID shows the grid with the status name as its text.
        /// </summary>
        private async void Licensing_LicenseStatusChanged(object sender, LicenseStatus e)
        {
            while (activationGrid == null || txtActivationContent == null)
            {
                await Task.Delay(500);
            }

            if(licensing.LicenseStatus != LicenseStatus.VALID)
            {
                activationGrid.Visibility = Visibility.Visible;
                txtActivationContent.Text = licensing.LicenseStatus.ToString();
            }
            else
            {
                activationGrid.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// With a loading screen, it shows the window, fills in the current user, keeps the loading
        /// screen in front for 2000 ms, closes it and maximises. Without one, only the timer is set
        /// up. Each call builds a new timer and replaces the shared one.
        /// </summary>
        private async void FinishUp()
        {
            if(VelraVia.LoadingScreen.Current != null)
            {
                VelraVia.LoadingScreen.Current.Activate();
                VelraVia.LoadingScreen.Current.SetProgressBar(100, "Start Application");
                // Cleared here so that every later successful Authorisation call shows the window
                // itself.
                IsFirstLoad = false;
                // Show is marshalled back to the UI thread with Dispatcher.Invoke, and awaiting
                // the task means the lines below run only once the window has been shown.
                await Task.Run(() =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        Show();
                    });
                });

                // Displays the enum name, for example Admin after logging in as "administrator".
                txtCurrentUser.Text = AccessControlStoredVariables.UserLogin.ToString();
                VelraVia.LoadingScreen.Current.Activate();
                await Task.Delay(2000);
                VelraVia.LoadingScreen.Current.Close();
                this.WindowState = WindowState.Maximized;
            }
            // Stored in shared state; AutoReset true makes Elapsed fire after every interval
            // rather than once.
            AccessControlStoredVariables.KeepTime = new SoltedexTimer(1800000);
            AccessControlStoredVariables.KeepTime.Elapsed += KeepTime_Elapsed;
            AccessControlStoredVariables.KeepTime.AutoReset = true;
            AccessControlStoredVariables.KeepTime.Start();
        }

        #region Keep Time ****** //
        /// <summary>
        /// Does nothing when the keep-time setting is off or a sync is already running. Otherwise
        /// it starts a task that runs SyncTimeDate(false) for the controller page and then the
        /// elevator page, both through Dispatcher.Invoke because they touch user controls.
        /// </summary>
        private void KeepTime_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (AppSettings.Config.Controllers.IsKeepTimeUpToDate)
            {
                try
                {
                    if (!AccessControlStoredVariables.IsSyncing)
                    {
                        Task.Run(() =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                ControllerUserControl.Current.SyncTimeDate(false);
                                ElevatorUserControl.Current.SyncTimeDate(false);
                            });
                        });
                    }
                    
                }
                catch { }
            }
        }
        #endregion

        #region Hide In System Tray ****** //
        /// <summary>
        /// Minimising hides the window and sends it to the tray. The current tab is remembered and
        /// deselected, and the user is logged out to NoUser, so reopening from the tray needs a
        /// fresh login.
        /// </summary>
        private void AccessControlMain_StateChanged(object sender, EventArgs e)
        {
            // When clicking the minimise button - hide the app in the system tray
            if (this.WindowState == WindowState.Minimized)
            {
                // Read back by the tray restore and by switch user to return to this page.
                _lastTab = tcAccessControlPages.SelectedIndex;
                tcAccessControlPages.SelectedIndex = -1;
                this.Hide();

                AccessControlStoredVariables.UserLogin = AuthUser.NoUser;

                // Loads the tray icon image from the application's resources.
                var iStream = System.Windows.Application.GetResourceStream(new Uri(@"/Images/soltedex_access_control_logo_flat.ico", UriKind.RelativeOrAbsolute));
                // The icon of the last minimise is released before a new one is made.
                taskBarIcon?.Dispose();
                taskBarIcon = new TaskbarIcon
                {
                    Visibility = Visibility.Visible,
                    ToolTipText = "Soltedex Access Control (Background)",
                    Icon = new Icon(iStream.Stream)
                };
                // The Login item uses the same handler as a double-click on the icon; Exit goes to
                // MiExit_Click.
                ContextMenu contextMenu1 = new ContextMenu();

                MenuItem miMaximise = new MenuItem();
                miMaximise.Header = "Login";
                miMaximise.FontWeight = FontWeights.Bold;
                miMaximise.Click += MiMaximise_Click;

                MenuItem miExit = new MenuItem();
                miExit.Header = "Exit";
                miExit.Click += MiExit_Click;

                contextMenu1.Items.Add(miMaximise);
                contextMenu1.Items.Add(new Separator());
                contextMenu1.Items.Add(miExit);
                taskBarIcon.ContextMenu = contextMenu1;
                taskBarIcon.TrayMouseDoubleClick += MenuBarIcon_TrayMouseDoubleClick;

                taskBarIcon.ShowBalloonTip("Soltedex Access Control",
                    "Access Control software has been minimised to the system tray. It will continue to run in the background.",
                    BalloonIcon.Info);
            }
        }
        private void MiMaximise_Click(object sender, RoutedEventArgs e)
        {
            MenuBarIcon_TrayMouseDoubleClick(sender, e);
        }
        /// <summary>
        /// When the window is not minimised, Close goes through Window_Closing. When minimised, the
        /// window is hidden, so standalone modal boxes are used instead of the in-window panel. An
        /// exit is refused during a sync. On Yes, the device page and then the elevator page are
        /// disposed before the process is killed.
        /// </summary>
        private async void MiExit_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState != WindowState.Minimized)
                Close();
            else
            {
                if (AccessControlStoredVariables.IsSyncing)
                {
                    new SoltedexMessageBoxV2("Sync In Progress",
                        "A sync is currently in progress, please wait for this to complete before closing the application.",
                        scaleMulti: 0.8)
                        .ShowDialog();
                    return;
                }

                SoltedexMessageBoxV2 mb = new SoltedexMessageBoxV2("Application Exit",
                    "Are you sure you want to exit the application? Doing so will prevent access control events from being viewed.", 
                    VelraVia.MessageBox.MessageBoxOption.YesNo,
                    scaleMulti: 0.8);
                var dr = mb.ShowDialog();

                if (dr == true)
                {
                    await devicePage.Dispose();
                    await elevatorPage.Dispose();
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
            }
        }
        /// <summary>
        /// The tray icon is hidden while the login runs. Authorisation(false) returns false instead
        /// of exiting on cancel, and the icon is then shown again. On success, Authorisation has
        /// already shown the window because IsFirstLoad is false, and the tab is set to -1 and then
        /// to _lastTab so the reselection registers as a change.
        /// </summary>
        private async void MenuBarIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            taskBarIcon.Visibility = Visibility.Collapsed;
            if (Authorisation(false))
            {
                this.WindowState = WindowState.Maximized;
                tcAccessControlPages.SelectedIndex = -1;
                tcAccessControlPages.SelectedIndex = _lastTab;
            }
            else
                taskBarIcon.Visibility = Visibility.Visible;
        }
        #endregion

        #region User Authorisation ****** //
        /// <summary>
        /// Defaults to 0 until the first minimise stores a tab.
        /// </summary>
        private int _lastTab;
        /// <summary>
        /// Loops while UserLogin compares below User, so nothing is asked if a level is already
        /// set; callers reset it to NoUser first. The usernames "user", "administrator" and
        /// "installer" (any case) set the level before the password is asked. A wrong or cancelled
        /// password resets it to NoUser, and the loop returns to the username prompt. A matching
        /// password uses continue to go straight back to the loop test, which now passes. For
        /// Admin, the master password switches the level to AuthUser.Soltedex instead.
        /// </summary>
        private bool Authorisation(bool autoExit = true)
        {
            while (AccessControlStoredVariables.UserLogin < AuthUser.User)
            {
                SoltedexTextEntryBoxV2 tb = new SoltedexTextEntryBoxV2("Soltedex Access Control - Login",
                       "Access Control Login",
                       "Please enter username to login.",
                       true,
                       new[] { "Username" },
                       scaleMulti: 0.8);

                tb.ShowDialog();
                // Any result other than true, such as cancelling or closing the dialog, takes the
                // exit branch below.
                if (tb.DialogResult == true && tb.DialogResult == true)
                {
                    // With no returned values the level stays unchanged, the password step is
                    // skipped, and the loop prompts again.
                    if (tb.ReturnedTextEntryValues.Count > 0)
                    {
                        // ToLower makes the match case-insensitive, so "Installer" gives
                        // AuthUser.Installer.
                        switch (tb.ReturnedTextEntryValues["Username"].ToLower())
                        {
                            case "user":
                                AccessControlStoredVariables.UserLogin = AuthUser.User;
                                break;
                            case "administrator":
                                AccessControlStoredVariables.UserLogin = AuthUser.Admin;
                                break;
                            case "installer":
                                AccessControlStoredVariables.UserLogin = AuthUser.Installer;
                                break;
                            default:
                                new SoltedexMessageBoxV2("Soltedex Access Control - Login",
                                            "Invalid Username",
                                            "The username entered does not match any stored usernames. \rPlease check and try again.",
                                            scaleMulti: 0.8)
                                        .ShowDialog();
                                break;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // With autoExit the process ends here; otherwise, or if Exit throws, false
                        // is returned and UserLogin is left as it was.
                        if (autoExit)
                            Environment.Exit(0);
                    }
                    catch { }

                    return false;
                }

                // Reached only after an accepted username has raised the level above NoUser.
                if (AccessControlStoredVariables.UserLogin > AuthUser.NoUser)
                {
                    SoltedexPasswordBoxV2 pw = new SoltedexPasswordBoxV2("Soltedex Access Control - Login",
                        "Access Control Password",
                        "Please enter password.",
                        true,
                        scaleMulti: 0.8);

                    if (pw.ShowDialog() == true)
                    {
                        switch (AccessControlStoredVariables.UserLogin)
                        {
                            case AuthUser.User:
                                // The entered password is turned into a string and must equal the
                                // configured one exactly.
                                if (CredentialChecker.ToInsecureString(pw.Password) == AppSettings.Config.Credentials.UserPassword)
                                    continue;
                                else
                                    InvalidPassword();
                                break;
                            case AuthUser.Installer:
                                if (CredentialChecker.ToInsecureString(pw.Password) == AppSettings.Config.Credentials.InstallerPassword)
                                    continue;
                                else
                                    InvalidPassword();
                                break;
                            case AuthUser.Admin:
                                if (CredentialChecker.ToInsecureString(pw.Password) == AppSettings.Config.Credentials.AdminPassword)
                                    continue;
                                else if (CredentialChecker.ToInsecureString(pw.Password) == AppSettings.Config.Credentials.MasterPassword)
                                {
                                    AccessControlStoredVariables.UserLogin = AuthUser.Soltedex;
                                }
                                else
                                    InvalidPassword();
                                break;
                            default:
                                break;
                        }
                    }
                    else
                        InvalidPassword();
                }
            }

            // On first load FinishUp shows the window, so Show is only needed on later logins.
            if (!IsFirstLoad)
                Show();

            // Runs after every successful login, but only when that control has been created.
            if (RecentEventsUserControl.Current != null)
            {
                RecentEventsUserControl.Current.HideColumns();
            }

            return true;
        }
        /// <summary>
        /// Resetting to NoUser is what sends the Authorisation loop back to the username prompt.
        /// </summary>
        private void InvalidPassword()
        {
            AccessControlStoredVariables.UserLogin = AuthUser.NoUser;
            new SoltedexMessageBoxV2("Soltedex Access Control - Login",
                        "Invalid Password",
                        "The password entered does not match the stored password for this user.",
                        scaleMulti: 0.8)
                    .ShowDialog();
        }
        #endregion

        #region Loaded Pages Actions ****** //
        /// <summary>
        /// Collapses every menu entry and every tab, then makes visible only the menu entries whose
        /// header text matches a tab header. Entry i in toolStrip.Children is assumed to belong to
        /// Headers[i]. Tabs stay collapsed, so pages are reached only through the tool strip.
        /// SingleOrDefault throws if two tabs share a header, so tab headers must be unique.
        /// </summary>
        private void ToolStrip_Loaded(object sender, RoutedEventArgs e)
        {
            // Hide The Menu Options
            for (int i = 0; i < toolStrip.Headers.Length; i++)
            {
                toolStrip.toolStrip.Children[i].Visibility = System.Windows.Visibility.Collapsed;
            }
            for (int i = 0; i < tcAccessControlPages.Items.Count; i++)
            {
                foreach (var item in tcAccessControlPages.Items)
                {
                    if (item is TabItem)
                    {
                        (item as TabItem).Visibility = Visibility.Collapsed;
                    }
                }
            }

            for (int i = 0; i < toolStrip.Headers.Length; i++)
            {
                if (((TabItem)(tcAccessControlPages.Items)
                    .OfType<TabItem>()
                    .SingleOrDefault(n => ((TabItem)n).Header.ToString() == toolStrip.Headers[i])) != null)
                {
                    toolStrip.toolStrip.Children[i].Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
        private void AccessControlMain_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Selects the tab whose header equals the clicked label. If none matches, the selection
        /// becomes null and is cleared. Assigning only when it differs avoids re-setting the
        /// current tab.
        /// </summary>
        private void ToolStrip_MenuItemIndex(object sender, AccessControlToolStrip.StripContainer e)
        {
            var selection = tcAccessControlPages.Items
                                    .OfType<TabItem>()
                                    .SingleOrDefault(n => n.Header.ToString() == e.Label);
            if (tcAccessControlPages.SelectedItem != selection)
                tcAccessControlPages.SelectedItem = selection;

        }
        #endregion

        #region Window Close Event ****** //
        /// <summary>
        /// Cancel is set first, so every early return keeps the window open. Because the handler is
        /// async void, WPF reads Cancel at the first await while it is still true. Shutdown
        /// therefore always goes through the Kill below, not through the window closing.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;

            if (AccessControlStoredVariables.IsSyncing)
            {
                // A minimised window is hidden, so a standalone box is used; otherwise the
                // in-window panel shows the notice with just OK.
                if (WindowState == WindowState.Minimized)
                {
                    new SoltedexMessageBoxV2("Sync In Progress",
                        "A sync is currently in progress, please wait for this to complete before closing the application.",
                        scaleMulti: 0.8)
                        .ShowDialog();
                }
                else
                {
                    ShowMessageBox("Sync In Progress",
                        "A sync is currently in progress, please wait for this to complete before closing the application.",
                        MessageBoxButton.OK);
                }
                return;
            }

            if (await ShowDialogMessageBox("Application Exit",
                "Are you sure you want to exit the application? Doing so will prevent access control events from being viewed.",
                MessageBoxButton.YesNo))
            {
                e.Cancel = false;
                // The one-second delay lets the overlay message appear before the pages are
                // disposed.
                ShowLoading($"Disconnecting from Access Controllers");
                await Task.Delay(1000);

                await devicePage.Dispose();
                await elevatorPage.Dispose();
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }
        #endregion

        #region Window Message Box ****** //
        /// <summary>
        /// A null button shows only Close. OK shows only OK, while OKCancel and YesNo show both
        /// buttons with matching captions. Any other value, such as YesNoCancel, keeps whatever
        /// buttons were set before. A Tag of null marks the panel as open and waiting for an
        /// answer.
        /// </summary>
        public void ShowMessageBox(string title, string content, MessageBoxButton? button = null)
        {
            if (button == null)
            {
                btnOkMessageBox.Content = "";
                btnCloseMessageBox.Content = "Close";
                btnOkMessageBox.Visibility = Visibility.Collapsed;
                btnCloseMessageBox.Visibility = Visibility.Visible;
            }
            else if (button != null)
            {
                switch (button)
                {
                    case MessageBoxButton.OK:
                        btnOkMessageBox.Content = "OK";
                        btnCloseMessageBox.Content = "";
                        btnOkMessageBox.Visibility = Visibility.Visible;
                        btnCloseMessageBox.Visibility = Visibility.Collapsed;
                        break;
                    case MessageBoxButton.OKCancel:
                        btnOkMessageBox.Content = "OK";
                        btnCloseMessageBox.Content = "Cancel";
                        btnOkMessageBox.Visibility = Visibility.Visible;
                        btnCloseMessageBox.Visibility = Visibility.Visible;
                        break;
                    case MessageBoxButton.YesNo:
                        btnOkMessageBox.Content = "Yes";
                        btnCloseMessageBox.Content = "No";
                        btnOkMessageBox.Visibility = Visibility.Visible;
                        btnCloseMessageBox.Visibility = Visibility.Visible;
                        break;
                    default:
                        break;
                }
            }

            MessageBoxPanel.Tag = null;
            MessageBoxPanel.Visibility = Visibility.Visible;
            txtMbTitle.Text = title;
            txtMbContent.Text = content;
            btnCloseMessageBox.Focus();
        }
        /// <summary>
        /// Polls the panel every 200 ms from a pool thread, reading Tag on the UI thread, until a
        /// button sets it. OK or Yes gives true, and Close or No gives false. A non-bool Tag or any
        /// exception also gives false. There is only one panel, so a second call while it is open
        /// replaces its text, and both waiting calls get the same answer.
        /// </summary>
        public async Task<bool> ShowDialogMessageBox(string title, string content, MessageBoxButton? button = null)
        {
            bool? result = null;
            try
            {
                ShowMessageBox(title, content, button);

                await Task.Run(async () =>
                {
                    while(true)
                    {
                        bool exit = false;
                        Dispatcher.Invoke(() =>
                        {
                            if(MessageBoxPanel.Tag != null)
                            {
                                if (MessageBoxPanel.Tag is bool)
                                    result = (bool)MessageBoxPanel.Tag;
                                exit = true;
                            }
                        });
                        if (exit)
                            break;
                        await Task.Delay(200);
                    }
                });
            }
            catch { }
            return result.GetValueOrDefault();
        }
        /// <summary>
        /// The OK or Yes button; Tag true is what ShowDialogMessageBox returns.
        /// </summary>
        private void btnOkMessageBox_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxPanel.Tag = true;
            MessageBoxPanel.Visibility = Visibility.Collapsed;
            txtMbTitle.Text = txtMbContent.Text = string.Empty;
        }
        /// <summary>
        /// The Close, Cancel or No button, also called from the constructor to start with the panel
        /// closed; Tag false is returned as the answer.
        /// </summary>
        private void btnCloseMessageBox_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxPanel.Tag = false;
            MessageBoxPanel.Visibility = Visibility.Collapsed;
            txtMbTitle.Text = txtMbContent.Text = string.Empty;
        }
        #endregion

        #region Enable/Disable User Control ****** //
        /// <summary>
        /// Enables or disables everything inside dock.
        /// </summary>
        public void Enable()
        {
            dock.IsEnabled = true;
        }
        public void Disable()
        {
            dock.IsEnabled = false;
        }


        #endregion

        #region Loading Screen - Blocks All Pages ****** //
        /// <summary>
        /// The cancellation source is kept for the overlay's cancel control, which is visible only
        /// when a source is passed. It is not cleared by HideLoading, so it stays stored until the
        /// next ShowLoading.
        /// </summary>
        public void ShowLoading(string content = "", System.Threading.CancellationTokenSource cts = null)
        {
            IsLoading = true;
            loadingBg.Visibility = Visibility.Visible;
            loading_cts = cts;
            cancelLoading.Visibility = cts != null ? Visibility.Visible : Visibility.Collapsed;
            loadingControl.Start();
            txtLoadingContent.Text = content;
        }
        /// <summary>
        /// Changes only the text; visibility and the cancellation source are untouched.
        /// </summary>
        public void UpdateLoading(string content = "")
        {
            txtLoadingContent.Text = content;
        }
        public void HideLoading()
        {
            IsLoading = false;
            loadingControl.Stop();
            loadingBg.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region Cancel/Clear Buttons ****** //
        private CancellationTokenSource loading_cts;
        /// <summary>
        /// Asks for confirmation, then cancels whatever source ShowLoading stored; the null check
        /// covers an overlay shown without one.
        /// </summary>
        private async void Loading_Cancel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (await ShowDialogMessageBox("Cancel Sync",
                "Are you sure you want to cancel syncing cards/fobs?\rDoing so will stop the current process and any information uploaded to the controllers will remain and not be completed.",
                MessageBoxButton.YesNo))
            {
                loading_cts?.Cancel();
            }
        }
        /// <summary>
        /// After confirmation, sends SetFireAlarm(false) in turn to each connected door controller,
        /// then to each elevator controller, and skips sockets that are not connected. For a door
        /// controller, a response whose first data byte is 0x06 sets the alarm to None on every
        /// door whose controller ID matches that socket. Elevator responses are awaited but not
        /// checked.
        /// </summary>
        private async void ClearFire_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (await ShowDialogMessageBox("Clear Fire Alarm",
                "Are you sure you want to clear the fire alarm for all door and elevator controllers? This should be performed a few minutes after the all clear has been giving.",
                MessageBoxButton.YesNo))
            {
                ShowLoading($"Resetting Fire Alarms");

                // Door Control
                if(AccessControlStoredVariables.DoorControllerSockets != null && AccessControlStoredVariables.DoorControllerSockets.Count > 0)
                {
                    for (int i = 0; i < AccessControlStoredVariables.DoorControllerSockets.Count; i++)
                    {
                        if (AccessControlStoredVariables.DoorControllerSockets[i].IsConnected)
                        {
                            var result = await AccessControlStoredVariables.DoorControllerSockets[i].SendInstructionWithResponse(Instruction.AlarmControl.SetFireAlarm(false));
                            if (result.Response != null && result.Response.Data[0] == 0x06)
                            {
                                foreach (var door in AccessControlStoredVariables.DoorsControl.FindAll(x => x.Controller.ControllerID == AccessControlStoredVariables.DoorControllerSockets[i].ControllerID))
                                {
                                    door.SetDoorAlarm(DoorUserControl.DoorAlarm.None);
                                }
                            }
                        }
                    }
                }

                // Elevator Controllers
                if (AccessControlStoredVariables.ElevatorControllerSockets != null && AccessControlStoredVariables.ElevatorControllerSockets.Count > 0)
                {
                    for (int i = 0; i < AccessControlStoredVariables.ElevatorControllerSockets.Count; i++)
                    {
                        if (AccessControlStoredVariables.ElevatorControllerSockets[i].IsConnected)
                        {
                            await AccessControlStoredVariables.ElevatorControllerSockets[i].SendInstructionWithResponse(Instruction.AlarmControl.SetFireAlarm(false));
                        }
                    }
                }

                HideLoading();
            }
        }
        #endregion

        #region Pages, Tabs, and Hiding ****** //
        /// <summary>
        /// Set true by ShowLoading and false by HideLoading.
        /// </summary>
        private bool IsLoading;
        private void lblSoltedexLogo_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Saves the current level and sets NoUser so Authorisation's loop prompts. Cancelling
        /// returns false without exiting, and the old level is restored. On success the tab goes to
        /// -1 and, 100 ms later, to _lastTab, which is only updated on minimise.
        /// </summary>
        private async void menuItemSwitchUser_Click(object sender, RoutedEventArgs e)
        {
            var attemptOld = AccessControlStoredVariables.UserLogin;
            AccessControlStoredVariables.UserLogin = AuthUser.NoUser;
            if(Authorisation(false))
            {
                tcAccessControlPages.SelectedIndex = -1;
                await Task.Delay(100);
                tcAccessControlPages.SelectedIndex = _lastTab;
            }
            else
            {
                AccessControlStoredVariables.UserLogin = attemptOld;
            }
        }
        #endregion

        #region Window Functions ****** //
        /// <summary>
        /// Passes the window's size changes on to the device page.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            devicePage.UserControl_SizeChanged(sender, e);
        }

        /// <summary>
        /// True only when the assembly carries exactly one DebuggableAttribute with the JIT
        /// optimiser disabled and JIT tracking enabled, which is how a non-optimised build is
        /// marked.
        /// </summary>
        private static bool IsDebug()
        {
            object[] customAttributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Diagnostics.DebuggableAttribute), false);
            return customAttributes?.Length == 1 && customAttributes[0] is System.Diagnostics.DebuggableAttribute da && da.IsJITOptimizerDisabled && da.IsJITTrackingEnabled;
        }

        /// <summary>
        /// True until FinishUp runs; while true, Authorisation does not call Show.
        /// </summary>
        public bool IsFirstLoad = true;
        #endregion
    }
}
