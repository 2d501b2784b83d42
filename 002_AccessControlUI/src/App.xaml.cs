/*
 * Starts the WPF application: it shows a splash screen, stops if another copy is already running,
 * loads the settings file, and makes sure the database connection string works. It then loads
 * cards, doors and card-holder access from AccessControlManager into AccessControlStoredVariables
 * and builds the main window. AppSettings.Load must finish before the connection check, because
 * the check reads the string from the loaded AppSettings.Config. The connection check and
 * ChangeConnectionString both overwrite GlobalConnectionString, re-test it through
 * Global.SetConnectionString, and save only a string that works. Several failure paths end the app
 * with Current.Shutdown instead of throwing.
 */
using AccessControlLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using log4net;
using log4net.Config;
using VelraVia;
using VelraVia.MessageBox;
using System.Threading.Tasks;
using DorleZo;
using System.Data.SqlClient;
using AccessControlUI.Settings;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private SoltedexLoadingMessageBox loadingDb;
        /// <summary>
        /// Startup splash window; OnStartup creates it, shows it, and advances its progress bar as
        /// each loading stage finishes.
        /// </summary>
        private LoadingScreen splash;
        //==========
        // Check for debug
        //==========
        private static bool IsDebug()
        {
            // A debug build carries a DebuggableAttribute with the JIT optimizer disabled and JIT
            // tracking enabled. A missing attribute, or more than one, counts as a release build.
            object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(DebuggableAttribute), false);
            if (customAttributes != null && customAttributes.Length == 1)
            {
                DebuggableAttribute debuggableAttribute = customAttributes[0] as DebuggableAttribute;
                return debuggableAttribute.IsJITOptimizerDisabled && debuggableAttribute.IsJITTrackingEnabled;
            }
            return false;
        }

        //==========
        // Override Startup
        //==========
        protected override async void OnStartup(StartupEventArgs e)
        {
            // ProductVersion comes from the file version resource of the running assembly's file,
            // not from the assembly version number.
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            // Splits at every lowercase 'v', and only the part before the first one is used. With
            // the default AppID "Access Control v1.00", appId[0] is "Access Control " with its
            // trailing space, so a name containing a 'v' would be cut short.
            string[] appId = AccessControlUI.Properties.Settings.Default.AppID.Split('v');
            // Debug builds label the version with " b" and pass true as the third argument;
            // release builds use " v" and false.
            if (IsDebug())
            {
                this.splash = new LoadingScreen(appId[0] + " b" + version, "", true);
            }
            else
            {
                this.splash = new LoadingScreen(appId[0] + " v" + version, "", false);
            }

            // The splash appears before the single-instance check, so a second copy shows its
            // splash briefly before the warning.
            this.splash.Show();

            Process proc = Process.GetCurrentProcess();
            // Counts every running process that has this process's name, the current one included,
            // so a count above 1 means another copy is running. Matching is by name only, so any
            // other program with the same process name also blocks startup.
            if (((IEnumerable<Process>)Process.GetProcesses())
                .Where<Process>((Func<Process, bool>)(p => p.ProcessName == proc.ProcessName))
                .Count<Process>() > 1)
            {
                new SoltedexMessageBoxV2("Soltedex Access Control", "Access Control Startup", "There is already an instance of this application running...", MessageBoxOption.Ok, 0.8).ShowDialog();
                Current.Shutdown();
                // Returning right after Shutdown keeps the loading stages below from running.
                return;
            }
            this.splash.SetProgressBar(5, "Loading Settings");
            // Must come before the connection check, which reads the connection string from
            // AppSettings.Config.
            await AppSettings.Load();
            this.splash.SetProgressBar(10, "Checking Database");
            this.LoadStartupArgs();
            // Any status other than Success ends startup here without building the main window. By
            // this point CheckConnectionString has already shown its dialogs and, on the decline
            // paths, called Shutdown.
            if ((await this.CheckConnectionString()).AccessControlConnectionStatus != Global.Status.Success)
            {
                return;
            }
            this.splash.SetProgressBar(20, "Database Success");
            this.splash.SetProgressBar(30, "Loading Card Holders");
            try
            {
                // The three lists go into shared static state for the rest of the UI. An exception
                // from any call skips the calls after it.
                AccessControlStoredVariables.Cards = AccessControlLibrary.AccessController.AccessControlManager.ListCards();
                AccessControlStoredVariables.Doors = AccessControlLibrary.AccessController.AccessControlManager.ListDoors();
                AccessControlStoredVariables.CardHolders = AccessControlLibrary.AccessController.AccessControlManager.ListUserAccess();
            }
            catch (Exception ex)
            {
                new SoltedexMessageBoxV2("Soltedex Access Control", "Start-up Error", string.Format("There was an error loading variables from the database.\r\n {0}", ex.Message), MessageBoxOption.Ok, 0.8).ShowDialog();
                // Offers a new connection string after the error. A successful change restarts the
                // app; otherwise startup goes on to the UI stage below.
                await this.ChangeConnectionString();
            }
            this.splash.SetProgressBar(40, "Loading UI");
            try
            {
                // Only the constructor runs here. An exception from it is shown and the app shuts
                // down.
                new AccessControlMain();
            }
            catch (Exception ex)
            {
                new SoltedexMessageBoxV2("Soltedex Access Control", "Start-up Error", string.Format("There was an error loading the application.\r\n {0}", ex.Message), MessageBoxOption.Ok, 0.8).ShowDialog();
                Current.Shutdown();
            }
            // Runs after all the awaits above, so base startup handling happens only once every
            // stage has completed or been handled.
            base.OnStartup(e);
        }

        /// <summary>
        /// Lets the user switch to the built-in local connection string or to one entered in
        /// ConnectionStringWindow. A string that passes the re-test is saved and the app restarts
        /// through an external helper. Declining both questions, or cancelling the window, leaves
        /// the setting unchanged.
        /// </summary>
        public async Task ChangeConnectionString()
        {
            bool? dialogResult = new SoltedexMessageBoxV2("Local Connection String", "Would you like to use a local connection?", MessageBoxOption.YesNo, 0.8).ShowDialog();
            if (dialogResult != true)
            {
                dialogResult = new SoltedexMessageBoxV2("Remote Connection String", "Would you like to use a remote connection?", MessageBoxOption.YesNo, 0.8).ShowDialog();
                if (dialogResult != true)
                {
                    return;
                }

                // The window opens prefilled with the current string, whereas the repair path in
                // CheckConnectionString opens it empty.
                ConnectionStringWindow connectionStringWindow = new ConnectionStringWindow(AppSettings.Config.ConnectionStrings.GlobalConnectionString);
                if (connectionStringWindow.ShowDialog() == true)
                {
                    // The string is set in memory before it is tested. If it fails,
                    // CheckConnectionString runs its own error and repair dialogs on it.
                    AppSettings.Config.ConnectionStrings.GlobalConnectionString = connectionStringWindow.ConnectionString.ToString();
                    if ((await CheckConnectionString()).AccessControlConnectionStatus == Global.Status.Success)
                    {
                        await AppSettings.Save();
                        new SoltedexMessageBoxV2("Application Restart", "An application restart is required to complete the following changes to SQL settings.\r\n Application will now close.", MessageBoxOption.Ok, 0.8).ShowDialog();
                        // Starts the restart helper with -n and -e arguments naming the
                        // application and its executable, then shuts this instance down. The save
                        // above has already written the new string.
                        Process.Start("SlientAppRestart.exe", "-n Soltedex Access Control -e Soltedex Access Control.exe");
                        Current.Shutdown();
                    }

                }

            } else
            {
                // A fresh ConnectionStrings supplies the default string for a local SQL Server
                // Express instance with integrated security.
                AppSettings.Config.ConnectionStrings.GlobalConnectionString = new ConnectionStrings().GlobalConnectionString;
                if ((await this.CheckConnectionString()).AccessControlConnectionStatus == Global.Status.Success)
                {
                    await AppSettings.Save();
                    new SoltedexMessageBoxV2("Application Restart", "An application restart is required to complete the following changes to SQL settings.\r\n Application will now close.", MessageBoxOption.Ok, 0.8).ShowDialog();
                    Process.Start("SlientAppRestart.exe", "-n Soltedex Access Control -e Soltedex Access Control.exe");
                    Current.Shutdown();
                }
            }
            
        }

        //==========
        // Load startup args
        //==========
        private void LoadStartupArgs()
        {
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            bool ExecuteCommand = false;
            if (commandLineArgs.GetLength(0) > 1 && commandLineArgs[1].EndsWith(".orcdb"))
            {
            }
        }

        /// <summary>
        /// Tests the configured string and, on failure, walks the user through a repair: quit,
        /// switch to the default local string, or enter a remote one. Each repair path re-tests by
        /// calling this method again, so the prompts repeat until a string works or the user
        /// declines. Declining shuts the app down and returns ConfigMissing.
        /// </summary>
        public async Task<ConnectionStringState> CheckConnectionString()
        {
            // Global parses the string itself, so malformed key/value syntax comes back as a
            // failed connection and the repair is offered.
            Global.Status connectStateAccess = await Global.SetConnectionString(AppSettings.Config.ConnectionStrings.GlobalConnectionString);
            if (connectStateAccess != Global.Status.Success)
            {
                // The error shows the status as its integer value followed by the text from its
                // enum Description.
                new SoltedexMessageBoxV2("Access Control Database Error", string.Format("There was an error connecting the database, please ensure the SQL Connection String is correct and try again. If connecting to a remote database, please confirm that the instance of SQL Server is running and that firewall rules have been configured. Error Code: {0} - {1}", (int)connectStateAccess, Helpers.GetEnumDescription((Enum)connectStateAccess)), MessageBoxOption.Ok, 0.8).ShowDialog();
                bool? dialogResult = new SoltedexMessageBoxV2("Modify Connection String", "Modify Connection String", "Would you like to modify the database connection string for this application? This should be only completed by a commissioning or Soltedex engineer.", MessageBoxOption.YesNo, 0.8).ShowDialog();
                bool flag = true;

                // True only when the dialog returned true; a null result, such as closing the box,
                // counts as No.
                if ((dialogResult.GetValueOrDefault() == flag) & dialogResult.HasValue)
                {
                    dialogResult = new SoltedexMessageBoxV2("Local Connection String", "Would you like to use a local connection?", MessageBoxOption.YesNo, 0.8).ShowDialog();
                    flag = true;

                    if ((dialogResult.GetValueOrDefault() == flag) & dialogResult.HasValue)
                    {
                        // The default local string is only set here; the shared re-check below
                        // tests it.
                        AppSettings.Config.ConnectionStrings.GlobalConnectionString = new ConnectionStrings().GlobalConnectionString;
                    }
                    else
                    {
                        dialogResult = new SoltedexMessageBoxV2("Remote Connection String", "Would you like to use a remote connection?", MessageBoxOption.YesNo, 0.8).ShowDialog();
                        flag = true;

                        if ((dialogResult.GetValueOrDefault() == flag) & dialogResult.HasValue)
                        {
                            // Opens with no prefilled string.
                            ConnectionStringWindow connectionStringWindow = new ConnectionStringWindow();
                            dialogResult = connectionStringWindow.ShowDialog();
                            flag = true;
                            // A cancelled window falls through to the shared re-check below with
                            // the string unchanged, so the same error and repair prompts appear
                            // again.
                            if ((dialogResult.GetValueOrDefault() == flag) & dialogResult.HasValue)
                            {
                                AppSettings.Config.ConnectionStrings.GlobalConnectionString = connectionStringWindow.ConnectionString.ToString();
                                ConnectionStringState remoteState = await this.CheckConnectionString();
                                if (remoteState.AccessControlConnectionStatus == Global.Status.Success)
                                {
                                    // Saved only after the re-test succeeds, so this path never
                                    // writes a failing string to the settings file.
                                    await AppSettings.Save();
                                }
                                return remoteState;
                            }
                        }
                        else
                        {
                            // Declining the remote option after declining the local one quits the
                            // app.
                            Current.Shutdown();
                            return new ConnectionStringState { AccessControlConnectionStatus = Global.Status.ConfigMissing };
                        }
                    }

                    // Shared re-check for the local choice and for a cancelled remote window.
                    ConnectionStringState recheckState = await this.CheckConnectionString();
                    if (recheckState.AccessControlConnectionStatus == Global.Status.Success)
                    {
                        await AppSettings.Save();
                    }
                    return recheckState;

                }
                else
                {
                    Current.Shutdown();
                    return new ConnectionStringState { AccessControlConnectionStatus = Global.Status.ConfigMissing };
                }

            }
            // Reached only when the first attempt succeeded; a repair returns its re-check's status.
            return new ConnectionStringState { AccessControlConnectionStatus = connectStateAccess };
        }
    }
}
