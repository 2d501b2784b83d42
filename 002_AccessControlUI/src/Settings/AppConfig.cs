/*
 * Root of the settings tree that AppSettings serializes. The constructor fills each of the four
 * sections with its defaults, so a fresh config can be saved without nulls. AppSettings.Save
 * raises SettingsSaved through OnSave after a successful write.
 */
using System;

namespace AccessControlUI.Settings
{
    public class AppConfig
    {
        public event EventHandler<AppConfig> SettingsSaved;
        protected virtual void OnSettingsSaved(AppConfig e)
        {
            EventHandler<AppConfig> handler = SettingsSaved;
            handler?.Invoke(this, e);
        }

        public Credentials Credentials { get; set; }
        public Layout Layout { get; set; }
        public Controllers Controllers { get; set; }

        public ConnectionStrings ConnectionStrings { get; set; }

        public AppConfig()
        {
            Credentials = new Settings.Credentials();
            Layout = new Layout();
            Controllers = new Controllers();
            ConnectionStrings = new ConnectionStrings();
        }

        /// <summary>
        /// Lets AppSettings raise the event from outside the class, passing the saved config as the
        /// event argument.
        /// </summary>
        internal void OnSave(AppConfig e)
        {
            OnSettingsSaved(e);
        }
    }
}
