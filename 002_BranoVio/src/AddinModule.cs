/*
 * Starts the add-in: when the host raises AddinInitialize, it loads general and EWS settings,
 * writes the EWS settings straight back, runs the Bootstrapper over the loaded Settings and a
 * FolderManager built on the Outlook application, then saves Settings. Other code reaches this
 * state through the static CurrentInstance.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using NLog;
using BranoVio.Infrastructure.Config;
using BranoVio.Interop;
using BranoVio.Persistence;
using BranoVio.ViewModels;
using Exception = System.Exception;

namespace BranoVio
{
    public partial class AddinModule
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null when the running module is not an AddinModule, since the cast uses as.
        /// </summary>
        public static AddinModule CurrentInstance
        {
            get { return AddinExpress.MSO.ADXAddinModule.CurrentInstance as AddinModule; }
        }

        public _Application OutlookApp
        {
            get { return HostApplication as _Application; }
        }

        public Settings Settings { get; set; }
        public EwsSettings EwsSettings { get; set; }
        public MainControlViewModel MainControlViewModel { get; set; }

        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            var settingStore = new SettingsStore();
            Settings = settingStore.Load();

            var ewsSettingsStore = new EwsSettingsStore();
            EwsSettings = ewsSettingsStore.Load();
            //Required to save encrypted password in .config if not already there on startup
            ewsSettingsStore.Store(EwsSettings);

            var folderManager = new FolderManager(OutlookApp);
            // Initialize may change Settings in place on first run, which is why the store call
            // below comes after it.
            new Bootstrapper(OutlookApp)
                {
                    Settings = Settings,
                    FolderManager = folderManager
                }.Initialize();

            //Required to store auto-detected host and port. So a manual 'settings.store' call isn't necessary
            settingStore.Store(Settings);
        }
    }
}
