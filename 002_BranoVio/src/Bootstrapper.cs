/*
 * Prepares settings and logging at startup: on the first run it fills default search folders and
 * phone number fields into Settings, then configures NLog.
 */
using System.Windows.Media.Animation;
using Microsoft.Office.Interop.Outlook;
using NLog;
using BranoVio.Infrastructure.Config;
using BranoVio.Infrastructure.Logging;
using BranoVio.Interop;

namespace BranoVio
{
    public class Bootstrapper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly _Application outlookApp;
        public Settings Settings { get; set; }
        public FolderManager FolderManager { get; set; }

        public Bootstrapper(_Application outlookApp)
        {
            this.outlookApp = outlookApp;
        }

        /// <summary>
        /// Settings and FolderManager must be set before this call, and changes stay in memory
        /// until the caller stores them. Returns itself for chaining.
        /// </summary>
        public Bootstrapper Initialize()
        {
            if (Settings.IsFirstRun)
            {
                Settings.IsFirstRun = false;
                Settings.SearchFolders = FolderManager.GetPrivateContactsFolders();
                Settings.SearchFields = ContactController.GetDefaultPhoneNumberFields();
            }

            NLogConfigurator.Configure();


            return this;
        }
    }
}
