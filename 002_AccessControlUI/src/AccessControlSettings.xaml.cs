/*
 * Presents the controller and database settings page: it loads stored options into its controls,
 * saves each change straight away through AppSettings, and unlocks controls according to the
 * signed-in role. A shared clock tick drives the scheduled controller refresh, either daily at a
 * set time or every N minutes, and shows a countdown until the next one. Buttons back up both
 * databases to a single zip file, restore from that file, wipe all tables, compress stored images
 * and add missing door-access rows. Changing the SQL connection string is tested before it is
 * saved and then restarts the application.
 */
namespace AccessControlUI
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using AccessControlLibrary;
    using AccessControlLibrary.AccessController;
    using VelraVia;
    using VelraVia.MessageBox;
    using AccessControlUI.Settings;

    /// <summary>
    /// Interaction logic for AccessControlSettings.xaml
    /// </summary>
    public partial class AccessControlSettings : UserControl
    {
        #region "Properties"

        /// <summary>
        /// One-shot latch for the daily refresh, kept across clock ticks: it is set once the
        /// refresh is far enough away and cleared when the refresh fires, so one approach to the
        /// refresh time runs the refresh only once.
        /// </summary>
        bool canRefresh = false;

        private string[] PortNames { get; set; }

        private string[] ports { get; set; }

        #endregion

        #region "Methods"

        public AccessControlSettings()
        {
            this.InitializeComponent();

            // Hour choices 0 to 23. The items are ints, so Loaded can select one by setting Text
            // to Hour.ToString().
            for (int i = 0; i < 24; i++)
            {
                cbTimeToReconnectHour.Items.Add(i);
            }

            // Minute choices 0 to 59, matched the same way as the hours.
            for (int i = 0; i < 60; i++)
            {
                cbTimeToReconnectMinute.Items.Add(i);
            }

            // Each WhenToRefresh value becomes an item whose Content is the enum description and
            // whose Tag is the enum itself. Loaded selects by description, and the selection
            // handler reads the Tag.
            foreach (var item in Enum.GetValues(typeof(Settings.Controllers.WhenToRefresh)).Cast<Settings.Controllers.WhenToRefresh>().Select(n => new { ID = (int)n, Name = n.GetEnumDescription() }))
            {
                // The ID is cast back to the enum so the Tag holds a boxed WhenToRefresh.
                // CbWhenToReconnect_SelectionChanged tests for exactly that type.
                cbWhenToReconnect.Items.Add(new ComboBoxItem() { Content = item.Name, Tag = (Settings.Controllers.WhenToRefresh)item.ID });
            }

            // Interval choices are the strings "30", "60", up to "360" minutes. A stored interval
            // that is not one of these leaves the box with no selection when Loaded sets Text.
            for (int i = 1; i <= 12; i++)
            {
                cbIntervalToReconnect.Items.Add((i * 30).ToString());
            }

            // Subscribes to the shared clock, which drives both the countdown label and the
            // scheduled refresh.
            AccessControlStoredVariables.Clock.Elapsed += Clock_Elapsed;

            // Values and role rules are applied on Loaded, once the XAML controls are ready.
            this.Loaded += this.AccessControlSettings_Loaded;
        }

        /// <summary>
        /// Runs on every shared clock tick. It works out the time to the next scheduled refresh for
        /// the mode in the config, shows it, and starts the door and elevator refresh when that
        /// time is reached. Disabled mode does nothing here.
        /// </summary>
        private void Clock_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Taken once per tick so every calculation in this tick uses the same "now".
            DateTime dt = DateTime.Now;
            // Daily mode: only the hour and minute of WhenToReconnect_Time are used, not its
            // stored date.
            if (AppSettings.Config.Controllers.WhenToReconnect == Settings.Controllers.WhenToRefresh.EverydayAt)
            {
                this.Dispatcher.Invoke(async () =>
                {
                    // Builds today's date with the configured hour and minute. For example, at
                    // 23:50:00 with a setting of 00:10, this gives today at 00:10, which has
                    // already passed.
                    DateTime refreshtime = new DateTime(dt.Year, dt.Month, dt.Day, AppSettings.Config.Controllers.WhenToReconnect_Time.Hour, AppSettings.Config.Controllers.WhenToReconnect_Time.Minute, 0);
                    // A time already passed today moves to tomorrow. In the example, tomorrow at
                    // 00:10 leaves 20 minutes, so the remaining time is always under one day.
                    if (refreshtime.Ticks < dt.Ticks)
                    {
                        refreshtime = refreshtime.AddDays(1);
                    }

                    TimeSpan nextRefresh = TimeSpan.FromTicks(refreshtime.Ticks - dt.Ticks);
                    // The hours part is shown only when it is nonzero, so 20 minutes reads "Next
                    // Refresh in 20 Minutes 00 Seconds".
                    this.lblNextRefresh.Content = $"Next Refresh in {(nextRefresh.Hours > 0 ? nextRefresh.Hours.ToString("00") + " Hours " : "")}{nextRefresh.Minutes.ToString("00")} Minutes {nextRefresh.Seconds.ToString("00")} Seconds";
                    // Armed while more than five seconds remain, so the refresh runs once in the
                    // last two seconds.
                    if (nextRefresh.Ticks > 50000000)
                    {
                        canRefresh = true;
                    }
                    else
                    {
                        // Between five and two seconds out, nothing happens. After firing, the
                        // next tick sees almost a full day remaining, which arms the latch again.
                        if (nextRefresh.Ticks <= 20000000 && canRefresh)
                        {
                            canRefresh = false;
                            // While a sync is running the refresh is skipped, but the latch is
                            // already cleared, so this day's slot is not retried.
                            if (!AccessControlStoredVariables.IsSyncing)
                            {
                                await ControllerUserControl.Current.RefreshControllers();
                                await ElevatorUserControl.Current.RefreshControllers();
                            }
                        }
                    }
                });
            }
            else if (AppSettings.Config.Controllers.WhenToReconnect == Settings.Controllers.WhenToRefresh.Periodically)
            {
                DateTime refreshtime = AccessControlStoredVariables.SetRefreshTime;
                this.Dispatcher.Invoke(async () =>
                {
                    // Periodic mode counts down to SetRefreshTime, which
                    // CbIntervalToReconnect_SelectionChanged first sets to now plus the interval.
                    TimeSpan nextRefresh = TimeSpan.FromTicks(AccessControlStoredVariables.SetRefreshTime.Ticks - dt.Ticks);
                    this.lblNextRefresh.Content = $"Next Refresh in {(nextRefresh.Hours > 0 ? nextRefresh.Hours.ToString("00") + " Hours " : "")}{nextRefresh.Minutes.ToString("00")} Minutes {nextRefresh.Seconds.ToString("00")} Seconds";

                    // A target within two seconds, or already past, counts as reached. The same
                    // test covers a tick that arrives late.
                    if (nextRefresh.Ticks <= 20000000)
                    {
                        // The next target is set before the refresh is awaited, so the following
                        // ticks already count toward the new time. For example, with a 90-minute
                        // interval, the next refresh is 90 minutes from this tick.
                        AccessControlStoredVariables.SetRefreshTime = dt.AddMinutes(AppSettings.Config.Controllers.WhenToReconnect_Interval);
                        // A sync in progress skips this cycle's refresh, yet the schedule still
                        // moves on by one interval.
                        if (!AccessControlStoredVariables.IsSyncing)
                        {
                            await ControllerUserControl.Current.RefreshControllers();
                            await ElevatorUserControl.Current.RefreshControllers();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Handles the Loaded event of the AccessControlSettings control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void AccessControlSettings_Loaded(object sender, RoutedEventArgs e)
        {
            //Load settings
            this.chkSyncSingleDoorController.IsChecked = AppSettings.Config.Controllers.IsSyncSingleController;
            this.chkSyncSingleElevatorController.IsChecked = AppSettings.Config.Controllers.IsSyncSingleElevatorController;
            this.chkDeleteFobs.IsChecked = AppSettings.Config.Controllers.IsDeleteCardsBeforeSync;
            this.chkSyncReminder.IsChecked = AppSettings.Config.Layout.IsSyncReminder;
            this.chkEnableSync.IsChecked = AppSettings.Config.Controllers.IsSyncAllCardsToControllers;
            this.chkEnableWaitingForSync.IsChecked = AppSettings.Config.Layout.IsWaitWhileSyncing;
            // The index cast relies on the cbWhichControllers items being in the same order as the
            // WhichDevice values. The selection handler casts the same way in reverse.
            this.cbWhichControllers.SelectedIndex = (int)AppSettings.Config.Controllers.SyncToWhichController;
            this.chkControllerTimeSync.IsChecked = AppSettings.Config.Controllers.IsKeepTimeUpToDate;
            // Both schedule panels start hidden, and only the one matching the stored mode is
            // shown.
            this.spReconnectInterval.Visibility = this.spReconnectTime.Visibility = Visibility.Collapsed;
            switch (AppSettings.Config.Controllers.WhenToReconnect)
            {
                case Settings.Controllers.WhenToRefresh.EverydayAt:
                    this.spReconnectTime.Visibility = Visibility.Visible;
                    break;
                case Settings.Controllers.WhenToRefresh.Periodically:
                    this.spReconnectInterval.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
            // Setting Text picks the item whose description matches. The resulting
            // SelectionChanged finds the config unchanged and does not save again.
            this.cbWhenToReconnect.Text = AppSettings.Config.Controllers.WhenToReconnect.GetEnumDescription();
            // The hour and minute are set one after the other. The time handler returns while the
            // minute box is still empty, so the stored time is not overwritten with a partial
            // value.
            this.cbTimeToReconnectHour.Text = AppSettings.Config.Controllers.WhenToReconnect_Time.Hour.ToString();
            this.cbTimeToReconnectMinute.Text = AppSettings.Config.Controllers.WhenToReconnect_Time.Minute.ToString();
            // The interval handler runs here as well and restarts the periodic countdown from now.
            this.cbIntervalToReconnect.Text = AppSettings.Config.Controllers.WhenToReconnect_Interval.ToString();

            // Both boxes of each pair are filled with the stored password, so the pairs match and
            // the error labels can be hidden.
            this.pwdAdmin.Password = this.pwdconfirmAdmin.Password = AppSettings.Config.Credentials.AdminPassword;
            this.pwdUser.Password = this.pwdconfirmUser.Password = AppSettings.Config.Credentials.UserPassword;
            this.pwdInstaller.Password = this.pwdconfirmInstaller.Password = AppSettings.Config.Credentials.InstallerPassword;
            this.lblPwdErrorInstaller.Visibility = this.lblPwdErrorUser.Visibility = this.lblPwdErrorAdmin.Visibility = Visibility.Collapsed;

            // Enables controls by the signed-in role: Admin gets everything, User gets only its
            // own password panel, and Installer gets everything except the Admin password panel.
            // Any other value locks everything.
            switch (AccessControlStoredVariables.UserLogin)
            {
                case AuthUser.Admin:
                    chkSyncSingleDoorController.IsEnabled = true;
                    chkSyncSingleElevatorController.IsEnabled = true;
                    this.chkEnableWaitingForSync.IsEnabled = true;
                    this.chkEnableSync.IsEnabled = true;
                    this.chkControllerTimeSync.IsEnabled = true;
                    this.chkDeleteFobs.IsEnabled = true;

                    this.spUser.IsEnabled = true;
                    this.spAdmin.IsEnabled = true;
                    this.spInstaller.IsEnabled = true;
                    this.spBackup.IsEnabled = true;
                    this.spReconnectController.IsEnabled = true;
                    this.spReconnectInterval.IsEnabled = true;
                    this.spReconnectTime.IsEnabled = true;
                    this.btnCompressImages.IsEnabled = true;
                    this.btnRebuildDoorAccess.IsEnabled = true;
                    break;

                // The User role may change only its own password. Sync options, backup, reconnect
                // settings and the maintenance buttons stay disabled.
                case AuthUser.User:
                    chkSyncSingleDoorController.IsEnabled = false;
                    chkSyncSingleElevatorController.IsEnabled = false;
                    this.chkEnableWaitingForSync.IsEnabled = false;
                    this.chkEnableSync.IsEnabled = false;
                    this.chkControllerTimeSync.IsEnabled = false;
                    this.chkDeleteFobs.IsEnabled = false;

                    this.spUser.IsEnabled = true;
                    this.spAdmin.IsEnabled = false;
                    this.spInstaller.IsEnabled = false;
                    this.spBackup.IsEnabled = false;
                    this.spReconnectController.IsEnabled = false;
                    this.spReconnectInterval.IsEnabled = false;
                    this.spReconnectTime.IsEnabled = false;
                    this.btnCompressImages.IsEnabled = false;
                    this.btnRebuildDoorAccess.IsEnabled = false;
                    break;

                // Installer matches Admin except that the Admin password panel stays locked.
                case AuthUser.Installer:
                    chkSyncSingleDoorController.IsEnabled = true;
                    chkSyncSingleElevatorController.IsEnabled = true;
                    this.chkEnableWaitingForSync.IsEnabled = true;
                    this.chkEnableSync.IsEnabled = true;
                    this.chkControllerTimeSync.IsEnabled = true;
                    this.chkDeleteFobs.IsEnabled = true;

                    this.spUser.IsEnabled = true;
                    this.spAdmin.IsEnabled = false;
                    this.spInstaller.IsEnabled = true;
                    this.spBackup.IsEnabled = true;
                    this.spReconnectController.IsEnabled = true;
                    this.spReconnectInterval.IsEnabled = true;
                    this.spReconnectTime.IsEnabled = true;
                    this.btnCompressImages.IsEnabled = true;
                    this.btnRebuildDoorAccess.IsEnabled = true;
                    break;

                // This role gets every control enabled, the same as Admin.
                case AuthUser.Soltedex:
                    chkSyncSingleDoorController.IsEnabled = true;
                    chkSyncSingleElevatorController.IsEnabled = true;
                    this.chkEnableWaitingForSync.IsEnabled = true;
                    this.chkEnableSync.IsEnabled = true;
                    this.chkControllerTimeSync.IsEnabled = true;
                    this.chkDeleteFobs.IsEnabled = true;

                    this.spUser.IsEnabled = true;
                    this.spAdmin.IsEnabled = true;
                    this.spInstaller.IsEnabled = true;
                    this.spBackup.IsEnabled = true;
                    this.spReconnectController.IsEnabled = true;
                    this.spReconnectInterval.IsEnabled = true;
                    this.spReconnectTime.IsEnabled = true;
                    this.btnCompressImages.IsEnabled = true;
                    this.btnRebuildDoorAccess.IsEnabled = true;
                    break;

                // Any role not listed above, for example when no one is signed in, leaves every
                // control disabled.
                default:
                    chkSyncSingleDoorController.IsEnabled = false;
                    chkSyncSingleElevatorController.IsEnabled = false;
                    this.chkEnableWaitingForSync.IsEnabled = false;
                    this.chkEnableSync.IsEnabled = false;
                    this.chkControllerTimeSync.IsEnabled = false;
                    this.chkDeleteFobs.IsEnabled = false;

                    this.spUser.IsEnabled = false;
                    this.spAdmin.IsEnabled = false;
                    this.spInstaller.IsEnabled = false;
                    this.spBackup.IsEnabled = false;
                    this.spReconnectController.IsEnabled = false;
                    this.spReconnectInterval.IsEnabled = false;
                    this.spReconnectTime.IsEnabled = false;
                    this.btnCompressImages.IsEnabled = false;
                    this.btnRebuildDoorAccess.IsEnabled = false;
                    break;
            }
        }



        /// <summary>
        /// Handles the Click event of the btnSaveUserPwd control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void btnSaveUserPwd_Click(object sender, RoutedEventArgs e)
        {
            // The new value is taken from the confirm box. The save button is enabled only while
            // both boxes match, as pwdUser_PasswordChanged enforces.
            if (await AccessControlMain.Current.ShowDialogMessageBox("Password Change", $"Are you sure you would like to change the password for [{AccessControlStoredVariables.UserLogin}]?", MessageBoxButton.YesNo))
            {
                AppSettings.Config.Credentials.UserPassword = this.pwdconfirmUser.Password;
                await AppSettings.Save();
                AccessControlMain.Current.ShowMessageBox("Password Updated", $"Password has been changed successfully.");
            }
        }

        /// <summary>
        /// Handles the Click event of the btnSaveAdminPwd control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void btnSaveAdminPwd_Click(object sender, RoutedEventArgs e)
        {
            if (await AccessControlMain.Current.ShowDialogMessageBox("Password Change", $"Are you sure you would like to change the password for [{AccessControlStoredVariables.UserLogin}]", MessageBoxButton.YesNo))
            {
                // Saves the Admin password only after a Yes; a No leaves the config untouched.
                AppSettings.Config.Credentials.AdminPassword = this.pwdconfirmAdmin.Password;
                await AppSettings.Save();
                AccessControlMain.Current.ShowMessageBox("Password Updated", $"The Administrator password has been changed successfully.");
            }
        }

        /// <summary>
        /// Handles the Click event of the btnSaveInstallerPwd control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void btnSaveInstallerPwd_Click(object sender, RoutedEventArgs e)
        {
            if (await AccessControlMain.Current.ShowDialogMessageBox("Password Change", $"Are you sure you would like to change the password for [{AccessControlStoredVariables.UserLogin}]", MessageBoxButton.YesNo))
            {
                // Saves the Installer password only after a Yes; a No leaves the config untouched.
                AppSettings.Config.Credentials.InstallerPassword = this.pwdconfirmInstaller.Password;
                await AppSettings.Save();
                AccessControlMain.Current.ShowMessageBox("Password Updated", $"The Installer password has been changed successfully.");
            }
        }
        
        /// <summary>
        /// Handles the PasswordChanged event of the pwdUser control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void pwdUser_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Enables saving and hides the error only when both boxes hold the same text. Two
            // empty boxes also count as matching.
            this.btnSaveUserPwd.IsEnabled = this.pwdUser.Password == this.pwdconfirmUser.Password;
            this.lblPwdErrorUser.Visibility = this.pwdUser.Password == this.pwdconfirmUser.Password ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Handles the PasswordChanged event of the pwdAdmin control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void pwdAdmin_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.btnSaveAdminPwd.IsEnabled = this.pwdAdmin.Password == this.pwdconfirmAdmin.Password;
            this.lblPwdErrorAdmin.Visibility = this.pwdAdmin.Password == this.pwdconfirmAdmin.Password ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Handles the PasswordChanged event of the pwdInstaller control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void pwdInstaller_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.btnSaveInstallerPwd.IsEnabled = this.pwdInstaller.Password == this.pwdconfirmInstaller.Password;
            this.lblPwdErrorInstaller.Visibility = this.pwdInstaller.Password == this.pwdconfirmInstaller.Password ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Handles the GotFocus event of the pwdBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void pwdBox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the Checked event of the chkEnableSync control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void chkEnableSync_CheckState(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate state is skipped and nothing is saved.
            if (this.chkEnableSync.IsChecked.HasValue == true)
            {
                AppSettings.Config.Controllers.IsSyncAllCardsToControllers = this.chkEnableSync.IsChecked.Value;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// Handles the Checked event of the CheckBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void chkEnableWaitingForSync_CheckState(object sender, RoutedEventArgs e)
        {
            // Unlike its sibling handlers, this one reads .Value without a HasValue test, so it
            // assumes the box never reports the indeterminate state.
            AppSettings.Config.Layout.IsWaitWhileSyncing = this.chkEnableWaitingForSync.IsChecked.Value;
            await AppSettings.Save();
        }

        /// <summary>
        /// Handles the SelectionChanged event of the cbWhichControllers control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SelectionChangedEventArgs"/> instance containing the event data.</param>
        private async void cbWhichControllers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the index as a WhichDevice value and saves every time the selection changes.
            AppSettings.Config.Controllers.SyncToWhichController = (Settings.Controllers.WhichDevice)this.cbWhichControllers.SelectedIndex;
            await AppSettings.Save();
        }

        /// <summary>
        /// Handles the Checked event of the chkDeleteFobs control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void chkDeleteFobs_CheckState(object sender, RoutedEventArgs e)
        {
            // Same nullable guard: only a definite true or false is stored.
            if (this.chkDeleteFobs.IsChecked.HasValue == true)
            {
                AppSettings.Config.Controllers.IsDeleteCardsBeforeSync = this.chkDeleteFobs.IsChecked.Value;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// Handles the Checked event of the chkControllerTimeSync control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void chkControllerTimeSync_CheckState(object sender, RoutedEventArgs e)
        {
            // Same nullable guard: only a definite true or false is stored.
            if (this.chkControllerTimeSync.IsChecked.HasValue == true)
            {
                AppSettings.Config.Controllers.IsKeepTimeUpToDate = this.chkControllerTimeSync.IsChecked.Value;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// Handles the Expanded event of the Expander control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the spinner in place of the result label while the images are compressed, then
        /// shows the text that CompressDbImages returns.
        /// </summary>
        private async void BtnCompressImages_Click(object sender, RoutedEventArgs e)
        {
            this.lblImgDbCompression.Content = "";
            loadingControl.Visibility = Visibility.Visible;
            lblImgDbCompression.Visibility = Visibility.Collapsed;
            loadingControl.Start();
            string spaceSaved = await CardAccessUserControl.Current.CompressDbImages();
            loadingControl.Stop();
            loadingControl.Visibility = Visibility.Hidden;
            lblImgDbCompression.Visibility = Visibility.Visible;
            this.lblImgDbCompression.Content = spaceSaved;
        }

        /// <summary>
        /// Same nullable guard: only a definite true or false is stored.
        /// </summary>
        private async void chkSyncReminder_CheckState(object sender, RoutedEventArgs e)
        {
            if (this.chkSyncReminder.IsChecked.HasValue == true)
            {
                AppSettings.Config.Layout.IsSyncReminder = this.chkSyncReminder.IsChecked.Value;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// Same nullable guard: only a definite true or false is stored.
        /// </summary>
        private async void chkSyncSingleDoorController_CheckState(object sender, RoutedEventArgs e)
        {
            if (chkSyncSingleDoorController.IsChecked.HasValue == true)
            {
                AppSettings.Config.Controllers.IsSyncSingleController = chkSyncSingleDoorController.IsChecked.Value;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// Same nullable guard: only a definite true or false is stored.
        /// </summary>
        private async void chkSyncSingleElevatorController_CheckState(object sender, RoutedEventArgs e)
        {
            if (chkSyncSingleElevatorController.IsChecked.HasValue == true)
            {
                AppSettings.Config.Controllers.IsSyncSingleElevatorController = chkSyncSingleElevatorController.IsChecked.Value;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// Backs up both databases into one zip file. It asks for confirmation and whether to
        /// include events, scripts each database, writes one .sql entry per table plus a marker
        /// entry, and then saves the archive to the chosen path.
        /// </summary>
        private async void BtnBackupDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (!await AccessControlMain.Current.ShowDialogMessageBox("Database Backup", "You have selected to perform a database backup. Are you sure you want to continue?", MessageBoxButton.YesNo))
            {
                return;
            }

            // The answer is passed to both scripting calls, so events are included or left out for
            // both databases together.
            bool exportEvents = await AccessControlMain.Current.ShowDialogMessageBox("Export Events", "Would you like to export the events database? Performing this action may take longer to perform.", MessageBoxButton.YesNo);

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Backup Database to Directory Location",
                Filter = "Soltedex Database File|*.orcdb"
            };

            // Cancelling the file dialog skips the backup, but HideLoading at the end still runs.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                AccessControlMain.Current.ShowLoading("Backup of Database in Progress");
                try
                {
                    AccessControlMain.Current.ShowLoading("Backup of Database in Progress - Exporting Database: AccessController");
                    // Each result is enumerated as Key/Value pairs. Key becomes the entry file
                    // name, and Value is the list of script lines for that table.
                    var scriptDoors = await Global.ScriptFromDatabase(AppSettings.Config.ConnectionStrings.GlobalConnectionString, "AccessController", exportEvents, true);

                    AccessControlMain.Current.ShowLoading("Backup of Database in Progress - Exporting Database: LiftController");
                    var scriptElevators = await Global.ScriptFromDatabase(AppSettings.Config.ConnectionStrings.GlobalConnectionString, "LiftController", exportEvents, true);

                    // Building and writing the archive runs on a worker thread so the UI stays
                    // responsive. Progress updates go back through the Dispatcher.
                    await Task.Run(() =>
                    {
                        #region File Creation
                        // totalCount is the number of script lines across both databases and is
                        // the denominator for the percentage. With no lines, the loops never run
                        // and no division happens.
                        int totalCount = 0;
                        int currentCount = 0;
                        foreach (var item in scriptDoors)
                        {
                            totalCount += item.Value.Count;
                        }
                        foreach (var item in scriptElevators)
                        {
                            totalCount += item.Value.Count;
                        }
                        // The whole archive is built in memory first, and the file is written only
                        // after it is complete.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // leaveOpen is true so that disposing the archive, which finishes the
                            // zip structure, leaves the MemoryStream usable for the copy below.
                            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                            {
                                // Marker entry that BtnRestoreDatabase_Click reads back to accept
                                // a file. Its text must match the string the restore compares
                                // against exactly.
                                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("database_type.ini").Open()))
                                {
                                    writer.Write("ORC-AC-S");
                                }
                                foreach (var item in scriptDoors)
                                {
                                    // The entry name is "AccessController\<table>.sql". Restore
                                    // splits this name on '\' and '.' to get back the database and
                                    // table names.
                                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry("AccessController\\" + item.Key + ".sql").Open()))
                                    {
                                        int count = 0;
                                        writer.WriteLine("USE [AccessController]");
                                        writer.WriteLine("GO");
                                        foreach (var stringItem in item.Value)
                                        {
                                            writer.WriteLine(stringItem);
                                            count++;
                                            // currentCount is incremented on the UI thread and
                                            // used before the increment. For example, with 200
                                            // lines in total, the 50th line shows 49/200 = 24.5%,
                                            // which Math.Round turns into 24.
                                            this.Dispatcher.Invoke(() =>
                                            {
                                                double expoProgress = ((double)currentCount++ / (double)totalCount) * 100;
                                                string progressMessage = $"Backup of Database in Progress\r\nSaving {Math.Round(expoProgress)}%";
                                                AccessControlMain.Current.ShowLoading(progressMessage);
                                            });
                                        }
                                        // Closes the last batch of the entry, so each entry runs
                                        // as USE, GO, the script lines, GO.
                                        writer.WriteLine("GO");
                                    }
                                }
                                foreach (var item in scriptElevators)
                                {
                                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry("LiftController\\" + item.Key + ".sql").Open()))
                                    {
                                        int count = 0;
                                        writer.WriteLine("USE [LiftController]");
                                        writer.WriteLine("GO");
                                        foreach (var stringItem in item.Value)
                                        {
                                            writer.WriteLine(stringItem);
                                            count++;
                                            this.Dispatcher.Invoke(() =>
                                            {
                                                double expoProgress = ((double)currentCount++ / (double)totalCount) * 100;
                                                string progressMessage = $"Backup of Database in Progress\r\nSaving {Math.Round(expoProgress)}%";
                                                AccessControlMain.Current.ShowLoading(progressMessage);
                                            });
                                        }
                                        writer.WriteLine("GO");
                                    }
                                }
                            }
                            // Only the status text changes here. The zip is already compressed at
                            // this point, and only the copy to disk remains.
                            this.Dispatcher.Invoke(() =>
                            {
                                AccessControlMain.Current.ShowLoading("Backup of Database in Progress - Compressing File");
                            });
                            // The archive is disposed before this copy, so the bytes are complete.
                            // FileMode.Create overwrites an existing file.
                            using (var dataToCompressedFile = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create))
                            {
                                // Rewinds the stream, because writing left the position at the end
                                // and CopyTo would otherwise copy nothing.
                                ms.Seek(0, SeekOrigin.Begin);
                                ms.CopyTo(dataToCompressedFile);
                            }
                        }
                        #endregion
                    });
                    // Any exception from scripting, zipping or writing is reported with its
                    // message instead of this success message.
                    AccessControlMain.Current.ShowMessageBox("Database Backup", "Backup complete.");
                }
                catch (Exception ex)
                {
                    AccessControlMain.Current.ShowMessageBox("Database Backup", "Backup failed.\r\n" + ex.Message);
                }

            }
            // Runs on every path past the first confirmation, including a cancelled file dialog.
            AccessControlMain.Current.HideLoading();
        }

        /// <summary>
        /// Restores both databases from a backup zip. For each table entry it deletes the current
        /// rows and then runs the entry's script, recording per entry whether the script succeeded.
        /// Only a fully successful restore restarts the application.
        /// </summary>
        private async void BtnRestoreDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (await AccessControlMain.Current.ShowDialogMessageBox("Database RESTORE", "Would you like to restore the database?", MessageBoxButton.YesNo))
            {
                var random = new Random();
                // Random.Next excludes the upper bound, so the code is "Restore" followed by a
                // number from 1000 to 9998 that the user must type back.
                var confirmationCode = $"Restore{random.Next(1000, 9999)}";

                SoltedexTextEntryBoxV2 entryBox = new SoltedexTextEntryBoxV2("WARNING - DATABASE DELETE", "Restoring the database will delete and replace all entries! Are you sure that you want to perform this action?\n\rConfirm by entering this code below\n\r" + confirmationCode, isOnTop: true, textEntryNames: new string[] { "Confirmation Code" });
                entryBox.ShowDialog();
                // All three conditions must hold: the box closed with true, and the typed code
                // matches exactly. Anything else ends the handler without a message.
                if (entryBox.DialogResult.HasValue && entryBox.DialogResult.Value && entryBox.ReturnedTextEntryValues["Confirmation Code"] == confirmationCode)
                {
                    // Keyed by entry path. An entry stays false until its restore script reports
                    // success, so a failed delete also counts as a failure.
                    Dictionary<string, bool> errorLog = new Dictionary<string, bool>();
                    System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog
                    {
                        Title = "Restore Database from Directory Location",
                        Filter = "Soltedex Database File|*.orcdb"
                    };

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try
                        {
                            #region Restore
                            double currentProgress = 0;
                            AccessControlMain.Current.ShowLoading("Restoring Database");
                            using (ZipArchive archive = ZipFile.OpenRead(dlg.FileName))
                            {
                                // Every entry starts as failed, so a table that is never restored
                                // still shows up in the failure list.
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    errorLog.Add(entry.FullName, false);
                                }

                                // A file without the marker entry, or with different marker text,
                                // is rejected before any data is deleted.
                                var validationFile = archive.Entries.FirstOrDefault(x => x.FullName == "database_type.ini");
                                if (validationFile == null)
                                {
                                    AccessControlMain.Current.HideLoading();
                                    AccessControlMain.Current.ShowMessageBox("Incorrect File", "The selected file cannot be opened with this application.", MessageBoxButton.OK);
                                    return;
                                }
                                else
                                {
                                    using (StreamReader reader = new StreamReader(validationFile.Open()))
                                    {
                                        var result = await reader.ReadToEndAsync();
                                        if (result != "ORC-AC-S")
                                        {
                                            AccessControlMain.Current.HideLoading();
                                            AccessControlMain.Current.ShowMessageBox("Incorrect File", "The selected file cannot be opened with this application.", MessageBoxButton.OK);
                                            return;
                                        }
                                    }
                                }
                                // The marker entry is removed from the log because it is never
                                // executed, so it cannot count as a failure.
                                errorLog.Remove(validationFile.FullName);
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    if (entry == validationFile)
                                    {
                                        continue;
                                    }

                                    StringBuilder sb = new StringBuilder();
                                    // "AccessController\Cards.sql" splits into
                                    // ["AccessController", "Cards", "sql"]. Index 0 is the
                                    // database and index 1 is the table.
                                    string[] split = entry.FullName.Split(new char[] { '\\', '.' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (split != null)
                                    {
                                        // Each entry counts as two steps, delete and restore, so
                                        // the denominator is twice the number of entries. With 5
                                        // entries it is 10, and each finished step adds 10%.
                                        double progress = (currentProgress / (archive.Entries.Count * 2d)) * 100;
                                        AccessControlMain.Current.UpdateLoading($"Removing Previous Data\r\n{Math.Round(progress)}%");
                                        // Doubling any "]" keeps the name inside the brackets of
                                        // the quoted identifier.
                                        sb.AppendLine($"USE [{split[0].Replace("]", "]]")}]");
                                        sb.AppendLine("GO");
                                        sb.AppendLine($"DELETE FROM [dbo].[{split[1].Replace("]", "]]")}]");
                                        sb.AppendLine("GO");
                                        string analysis = sb.ToString();

                                        // Deleting first keeps the restore from adding rows on top
                                        // of the existing ones.
                                        bool isDeleted = await Global.ExecuteSqlCommand(Global.ConnectionString.ConnectionString, analysis);
                                        progress = (currentProgress++ / (archive.Entries.Count * 2d)) * 100;
                                        AccessControlMain.Current.UpdateLoading($"Removing Previous Data\r\n{Math.Round(progress)}%");

                                        // When the delete fails, the restore script is not run.
                                        // The counter then advances only one step for this entry,
                                        // and its log value stays false.
                                        if (isDeleted)
                                        {
                                            progress = (currentProgress / (archive.Entries.Count * 2d)) * 100;
                                            AccessControlMain.Current.UpdateLoading($"Restoring\r\n{Math.Round(progress)}%");

                                            string command;
                                            using (StreamReader reader = new StreamReader(entry.Open()))
                                            {
                                                command = await reader.ReadToEndAsync();
                                            }

                                            // The entry's whole script, with its own USE and GO
                                            // lines, is sent in one call, and its result is
                                            // recorded in the log.
                                            errorLog[entry.FullName] = await Global.ExecuteSqlCommand(Global.ConnectionString.ConnectionString, command);
                                            progress = (currentProgress++ / (archive.Entries.Count * 2d)) * 100;
                                            AccessControlMain.Current.UpdateLoading($"Restoring\r\n{Math.Round(progress)}%");
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        catch (Exception)
                        {
                            // A file that can't be read is no restore: nothing is restarted.
                            AccessControlMain.Current.HideLoading();
                            AccessControlMain.Current.ShowMessageBox("Database Restore Error", "An error occurred with restoring the current database from the selected file.");
                            return;
                        }

                        // Reached after all entries were processed. Individual failures are
                        // reported from errorLog, not through the catch block.
                        AccessControlMain.Current.HideLoading();
                        // An archive holding only the marker leaves the log empty and is treated
                        // as a success.
                        if (errorLog.Count > 0 && errorLog.ContainsValue(false))
                        {
                            List<string> failedEntries = new List<string>();
                            foreach (var failed in errorLog.Where(x => !x.Value))
                            {
                                failedEntries.Add(failed.Key);
                            }
                            AccessControlMain.Current.ShowMessageBox("Database Restore Failed", "The task was unable to restore the An error occurred with restoring the current database from the selected file.\r\n" + string.Join("\r\n", failedEntries));
                        }
                        else
                        {
                            // The restart waits until this dialog is closed. Shutdown then ends
                            // this process after the helper has been started.
                            await AccessControlMain.Current.ShowDialogMessageBox("Database Restore Complete", "The restore has completed successfully.\n\rAn application restart is required to continue,  this will continue after this window has closed.", MessageBoxButton.OK);
                            System.Diagnostics.Process.Start("SlientAppRestart.exe", "-n Soltedex Access Control -e Soltedex Access Control.exe");
                            System.Windows.Application.Current.Shutdown();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every row from every table in both databases as a single batch, after the user
        /// types back a random code. On success the application restarts.
        /// </summary>
        private async void BtnClearDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (await AccessControlMain.Current.ShowDialogMessageBox("Database DELETE", "Would you like to delete the database?", MessageBoxButton.YesNo))
            {
                var random = new Random();
                // The code is "Delete" followed by a number from 1000 to 9998.
                var confirmationCode = $"Delete{random.Next(1000, 9999)}";

                SoltedexTextEntryBoxV2 entryBox = new SoltedexTextEntryBoxV2("WARNING - DATABASE DELETE", "THIS WILL DELETE ALL DATA! Are you sure that you want to perform this action?\n\rConfirm by entering this code below\n\r" + confirmationCode,isOnTop : true, textEntryNames: new string[] { "Confirmation Code" });
                entryBox.ShowDialog();
                // Closing the box with no result does nothing. A false result, from cancelling,
                // falls to the incorrect-code message like a wrong code does.
                if (entryBox.DialogResult.HasValue)
                {
                    if (entryBox.DialogResult.Value && entryBox.ReturnedTextEntryValues["Confirmation Code"] == confirmationCode)
                    {
                        try
                        {
                            AccessControlMain.Current.ShowLoading("Preparing for Database Deletion");

                            // Only the Keys, the table names, of these results are used, to build
                            // the DELETE statements.
                            var scriptDoors = await Global.ScriptFromDatabase(AppSettings.Config.ConnectionStrings.GlobalConnectionString, "AccessController", true, false);
                            var scriptElevators = await Global.ScriptFromDatabase(AppSettings.Config.ConnectionStrings.GlobalConnectionString, "LiftController", true, false);

                            // One batch with a USE, GO, DELETE, GO group per table, run in a
                            // single call. Identifiers are bracket-quoted with "]" doubled.
                            StringBuilder sb = new StringBuilder();
                            foreach (var item in scriptDoors)
                            {
                                sb.AppendLine("USE [AccessController]");
                                sb.AppendLine("GO");
                                sb.AppendLine($"DELETE FROM [dbo].[{item.Key.Replace("]", "]]")}]");
                                sb.AppendLine("GO");
                            }
                            foreach (var item in scriptElevators)
                            {
                                sb.AppendLine("USE [LiftController]");
                                sb.AppendLine("GO");
                                sb.AppendLine($"DELETE FROM [dbo].[{item.Key.Replace("]", "]]")}]");
                                sb.AppendLine("GO");
                            }
                            string analysis = sb.ToString();
                            AccessControlMain.Current.ShowLoading("DELETING DATABASE");
                            // The restart runs only when the batch reports success. Otherwise the
                            // application keeps running with whatever the batch completed.
                            if (await Global.ExecuteSqlCommand(Global.ConnectionString.ConnectionString, analysis))
                            {
                                await AccessControlMain.Current.ShowDialogMessageBox("Database Deleted", $"All databases have been removed.\n\rAn application restart is required to continue,  this will continue after this window has closed.", MessageBoxButton.OK);
                                System.Diagnostics.Process.Start("SlientAppRestart.exe", "-n Soltedex Access Control -e Soltedex Access Control.exe");
                                System.Windows.Application.Current.Shutdown();
                            }
                            else
                            {
                                await AccessControlMain.Current.ShowDialogMessageBox("Database Delete Incomplete", "There was a problem trying the delete databases.");
                            }
                        }
                        catch (Exception)
                        {
                            await AccessControlMain.Current.ShowDialogMessageBox("Database Delete Error", "There was a problem trying the delete databases.");
                        }
                    }
                    else
                    {
                        // Reached with a wrong code or with a false dialog result.
                        await AccessControlMain.Current.ShowDialogMessageBox("Incorrect Verification Code", "You have entered an incorrect code, please try again.", MessageBoxButton.OK);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the Click event of the btnChangeSqlConnection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private async void BtnChangeSqlConnection_Click(object sender, RoutedEventArgs e)
        {
            await this.ChangeConnectionString();
        }

        /// <summary>
        /// Lets the user reset to the default local connection string or enter a remote one, and
        /// tests it with CheckConnectionString. Only a working string is saved, and the application
        /// then restarts. Saying No to both questions leaves the settings unchanged.
        /// </summary>
        public async Task ChangeConnectionString()
        {
            var localYesNo = new SoltedexMessageBoxV2 
                ("Local Connection String", "Would you like to use a local connection?", options: MessageBoxOption.YesNo);
            localYesNo.ShowDialog();
            // Any result other than true, including closing the dialog, counts as No and moves on
            // to the remote question.
            if (localYesNo.DialogResult != true)
            {
                var remoteYesNo = new SoltedexMessageBoxV2
                    ("Remote Connection String", "Would you like to use a remote connection?", options: MessageBoxOption.YesNo);
                remoteYesNo.ShowDialog();
                if (remoteYesNo.DialogResult != true) 
                {
                    return;
                }

                // The editor opens with the current global string so it can be adjusted rather
                // than typed from scratch.
                ConnectionStringWindow connectionWindow = new ConnectionStringWindow(AppSettings.Config.ConnectionStrings.GlobalConnectionString);
                connectionWindow.ShowDialog();
                if (connectionWindow.DialogResult == true)
                {
                    // The candidate is written to the in-memory config before the check, because
                    // CheckConnectionString reads it from there. It is saved to disk only if the
                    // check succeeds.
                    AppSettings.Config.ConnectionStrings.GlobalConnectionString = connectionWindow.ConnectionString.ToString();
                    // On failure, CheckConnectionString may call this method again. The two
                    // methods loop until a string works or the user declines.
                    if ((await this.CheckConnectionString()).AccessControlConnectionStatus == Global.Status.ConnectionEstablished)
                    {
                        await AppSettings.Save();
                        new SoltedexMessageBoxV2
                            ("Application Restart", "An application restart is required to complete the following changes to SQL settings.\r\n Application will now close.").ShowDialog();

                        System.Diagnostics.Process.Start("SlientAppRestart.exe", "-n Soltedex Access Control -e Soltedex Access Control.exe");
                        System.Windows.Application.Current.Shutdown();
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                // A new ConnectionStrings instance supplies the default value, which is used as
                // the local connection.
                AppSettings.Config.ConnectionStrings.GlobalConnectionString = new Settings.ConnectionStrings().GlobalConnectionString;
                if ((await CheckConnectionString()).AccessControlConnectionStatus == Global.Status.ConnectionEstablished)
                {
                    await AppSettings.Save();
                    new SoltedexMessageBoxV2
                        ("Application Restart", "An application restart is required to complete the following changes to SQL settings.\r\n Application will now close.").ShowDialog();
                    
                    System.Diagnostics.Process.Start("SlientAppRestart.exe", "-n Soltedex Access Control -e Soltedex Access Control.exe");
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Tests the configured global connection string through Global.SetConnectionString. On
        /// failure it shows the error code and offers to edit the string by calling
        /// ChangeConnectionString again.
        /// </summary>
        public async Task<ConnectionStringState> CheckConnectionString()
        {
            // The builder parses the stored string before it is passed on; a malformed string
            // makes this constructor throw.
            SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder(AppSettings.Config.ConnectionStrings.GlobalConnectionString);
            var connectStateAccess = await Global.SetConnectionString(sqlBuilder.ConnectionString);
            if (connectStateAccess != Global.Status.ConnectionEstablished)
            {
                new SoltedexMessageBoxV2
                    ("Concierge Database Error", $"There was an error connecting the database, please ensure the SQL Connection String is correct and try again. If connecting to a remote database, please confirm that the instance of SQL Server is running and that firewall rules have been configured. Error Code: {(int)connectStateAccess}").ShowDialog();
                var msgBox = new SoltedexMessageBoxV2
                    ("Modify Connection String", "Modify Connection String", "Would you like to modify the database connection string for this application? This should be only completed by a commissioning or Soltedex engineer.", options: MessageBoxOption.YesNo);
                msgBox.ShowDialog();

                // Declining returns Error_TimeToStop, so the caller neither saves nor restarts.
                if (msgBox.DialogResult != true)
                {
                    return new ConnectionStringState()
                    {
                        AccessControlConnectionStatus = Global.Status.Error_TimeToStop,
                    };
                }

                // The nested change saves and restarts on its own when it succeeds, so this method
                // still returns the status of its own failed attempt.
                await this.ChangeConnectionString();
            }
            return new ConnectionStringState()
            {
                AccessControlConnectionStatus = connectStateAccess,
            };
        }

        /// <summary>
        /// Shows the schedule panel and countdown label for the chosen mode, then saves the mode if
        /// it differs from the config.
        /// </summary>
        private async void CbWhenToReconnect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores an empty selection or an item that is not a ComboBoxItem with a
            // WhenToRefresh Tag. This can happen while the items are being filled.
            if (cbWhenToReconnect.SelectedItem == null || !(cbWhenToReconnect.SelectedItem is ComboBoxItem))
            {
                return;
            }
            else if (!((cbWhenToReconnect.SelectedItem as ComboBoxItem).Tag is Settings.Controllers.WhenToRefresh))
            {
                return;
            }
            // Both panels are hidden first, so only the panel for the chosen mode is visible
            // afterwards.
            this.spReconnectInterval.Visibility = this.spReconnectTime.Visibility = Visibility.Collapsed;
            switch ((Settings.Controllers.WhenToRefresh)(cbWhenToReconnect.SelectedItem as ComboBoxItem).Tag)
            {
                case Settings.Controllers.WhenToRefresh.EverydayAt:
                    this.spReconnectTime.Visibility = Visibility.Visible;
                    this.lblNextRefresh.Visibility = Visibility.Visible;
                    break;
                case Settings.Controllers.WhenToRefresh.Periodically:
                    this.spReconnectInterval.Visibility = Visibility.Visible;
                    this.lblNextRefresh.Visibility = Visibility.Visible;
                    break;
                case Settings.Controllers.WhenToRefresh.Disabled:
                    this.lblNextRefresh.Visibility = Visibility.Collapsed;
                    break;
                default:
                    break;
            }
            // Saving only on an actual change avoids a save when Loaded selects the stored mode.
            if ((AppSettings.Config.Controllers.WhenToReconnect != (Settings.Controllers.WhenToRefresh)(cbWhenToReconnect.SelectedItem as ComboBoxItem).Tag))
            {
                AppSettings.Config.Controllers.WhenToReconnect = (Settings.Controllers.WhenToRefresh)(cbWhenToReconnect.SelectedItem as ComboBoxItem).Tag;
                await AppSettings.Save();
            }
        }

        /// <summary>
        /// The interval items are strings such as "90", so they are parsed back to minutes.
        /// </summary>
        private async void CbIntervalToReconnect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbIntervalToReconnect.SelectedItem == null)
            { 
                return;
            }

            if (int.TryParse(cbIntervalToReconnect.SelectedItem.ToString(), out int int32Minute))
            {
                // The countdown restarts from now on every selection, even when the interval is
                // unchanged. This includes the selection Loaded makes.
                AccessControlStoredVariables.SetRefreshTime = DateTime.Now.AddMinutes(int32Minute);
                // The config is saved only when the interval actually changes.
                if ((AppSettings.Config.Controllers.WhenToReconnect_Interval != int32Minute))
                {
                    AppSettings.Config.Controllers.WhenToReconnect_Interval = int32Minute;
                    await AppSettings.Save();
                }
            }
        }

        /// <summary>
        /// Builds the daily refresh time from the hour and minute boxes and saves it when it
        /// differs from the config.
        /// </summary>
        private async void CbTimeToReconnect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both boxes must have a selection. While one is empty, nothing is built or saved.
            if (cbTimeToReconnectHour.SelectedItem == null || cbTimeToReconnectMinute.SelectedItem == null)
            {
                return;
            }

            if (int.TryParse(cbTimeToReconnectHour.SelectedItem.ToString(), out int int32Hour) 
                && int.TryParse(cbTimeToReconnectMinute.SelectedItem.ToString(), out int int32Minute))
            {
                var dateTime = DateTime.Now;
                // Today's date is stored with the chosen time. Clock_Elapsed reads only Hour and
                // Minute, but a stored value from an earlier day compares unequal here and is
                // saved again.
                DateTime dtNew = new DateTime(dateTime.Year,dateTime.Month,dateTime.Day, int32Hour, int32Minute, 0);
                if ((AppSettings.Config.Controllers.WhenToReconnect_Time != dtNew))
                {
                    AppSettings.Config.Controllers.WhenToReconnect_Time = dtNew;
                    await AppSettings.Save();
                }
            }
        }

        /// <summary>
        /// Adds the door-access rows that are missing: it forms every pair of controller and access
        /// group, and inserts each pair that has no DoorAccess row yet. It returns the number of
        /// rows inserted, or 0 when there are no groups or no controllers.
        /// </summary>
        private async Task<int> RebuildMissingDoorAccess()
        {
            List<DoorAccess> doorAccess = new List<DoorAccess>();

            await Task.Run(() =>
            {
                using (var dc = new AccessControlLibrary.AccessController.AccessControlManager.DynamicAccessControlDataClassesDataContext())
                {
                    // Only the access group ID is used when building the pairs.
                    var accessGroupFetch = from ag in dc.AccessGroups
                                           select new 
                                           { 
                                               AccessGroupID = ag.AccessGroupID, 
                                               Group = ag.Group,
                                               UserCategoryID = ag.UserCategoryID,
                                           };
                    var controllerFetch = from con in dc.Controllers
                                          select new 
                                          { 
                                              ControllerID = con.ControllerID,
                                              Description = con.Description,
                                          };
                    // Existing rows are reduced to their ControllerID and AccessGroupID pairs,
                    // which is all the matching below compares.
                    var authFetch = from da in dc.DoorAccesses
                                    select new 
                                    { 
                                        ControllerID = da.ControllerID,
                                        AccessGroupID = da.AccessGroupID,
                                    };

                    // With no access groups or no controllers there are no pairs to build, so
                    // nothing is inserted and 0 is returned.
                    if (accessGroupFetch != null && accessGroupFetch.Count() > 0)
                    {
                        if (controllerFetch != null && controllerFetch.Count() > 0)
                        {
                            var accessGroups = accessGroupFetch.ToList();
                            var controllers = controllerFetch.ToList();
                            var matchedCollection = authFetch.ToList();
                            // The full cross product: 3 controllers and 4 groups give 12 pairs.
                            var allAccessGroupsAndControllers = new List<DoorAccess>();
                            foreach (var controller in controllers)
                            {
                                foreach (var accessGroup in accessGroups)
                                {
                                    allAccessGroupsAndControllers.Add(new DoorAccess() { AccessGroupID = accessGroup.AccessGroupID, AccessLevel = new byte[4], ControllerID = controller.ControllerID, Description = string.Empty });
                                }
                            }
                            foreach (var doorAuth in allAccessGroupsAndControllers)
                            {
                                // A pair is added only when no existing row has the same group and
                                // controller. With 10 of the 12 pairs already present, 2 rows are
                                // queued.
                                if (!matchedCollection.Exists(x => x.AccessGroupID == doorAuth.AccessGroupID && x.ControllerID == doorAuth.ControllerID))
                                {
                                    doorAccess.Add(new DoorAccess() { AccessGroupID = doorAuth.AccessGroupID, AccessLevel = new byte[4], ControllerID = doorAuth.ControllerID, Description = string.Empty });
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        this.lblRebuildDoorAccess.Content = $"Processing {doorAccess.Count} Rows";
                                    });
                                }
                            }
                            // SubmitChanges is called only when at least one row is queued.
                            if (doorAccess.Count > 0)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    this.lblRebuildDoorAccess.Content = $"Saving {doorAccess.Count} Rows";
                                });
                                // All new rows go in one SubmitChanges call on the same data
                                // context that read them.
                                dc.DoorAccesses.InsertAllOnSubmit(doorAccess);
                                dc.SubmitChanges();
                            }
                        }
                    }
                }
            });

            // The count is read after the worker task has finished, so it includes every queued
            // row.
            return doorAccess.Count;
        }

        /// <summary>
        /// Shows the spinner and then the number of rows RebuildMissingDoorAccess inserted. The
        /// label shows progress while the task runs.
        /// </summary>
        private async void BtnRebuildDoorAccess_Click(object sender, RoutedEventArgs e)
        {
            this.lblRebuildDoorAccess.Content = "";
            loadingControl2.Visibility = Visibility.Visible;
            lblRebuildDoorAccess.Visibility = Visibility.Visible;
            loadingControl2.Start();
            var rowsUpdated = await RebuildMissingDoorAccess();
            loadingControl2.Stop();
            this.loadingControl2.Visibility = Visibility.Hidden;
            this.lblRebuildDoorAccess.Content = $"{rowsUpdated} Rows Updated";
        }

        #endregion
    }
}
