/*
 * Starts one add-in in-process the way Outlook connects it, and tears it down again. The
 * constructor redirects console output into a Capture, makes a fresh data folder and stores empty
 * EWS settings, which the caller may then edit. It can also start the UCI server with phone ids
 * 201 and 202, then loads mailbox.xml and finally calls OnConnection. Pane builds the view model
 * under an inline synchronization context, and OnUiThread feeds work through that same queue.
 * Dialog rebuilds the settings dialog state partly through reflection, and Dispose disconnects,
 * stops the server and restores the console.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BranoVio;
using BranoVio.Infrastructure.Config;
using BranoVio.Infrastructure.Extensions;
using BranoVio.Interop;
using BranoVio.Interop.Model;
using BranoVio.Persistence;
using BranoVio.ViewModels;
using BranoVio.ViewModels.Settings;
using Microsoft.Office.Interop.Outlook;
using OutlookHostStub;

namespace Tests
{
    /// <summary>
    /// The add-in as Outlook starts it: OutlookHost's mailbox (the shipped mailbox.xml), a fresh data
    /// folder, empty EWS settings, and AddinModule connected. The UCI server stand-in runs beside it.
    /// </summary>
    public class AddinSession : IDisposable
    {
        /// <summary>
        /// Receives everything written to Console.Out while the session lives; the previous writer
        /// is kept in console and put back by Dispose.
        /// </summary>
        public readonly Capture Console = new Capture();
        public readonly string DataFolder;
        public readonly _Application Outlook;
        public readonly AddinModule Addin;
        /// <summary>
        /// Null when the session is made with withServer false; Dispose checks for that.
        /// </summary>
        public UciServerStub.UciServerStub Server;
        private readonly TextWriter console;
        /// <summary>
        /// Pane and OnUiThread share this one context, so posts from the view model and test work
        /// run through the same queue.
        /// </summary>
        private readonly InlineContext ui = new InlineContext();

        public AddinSession(bool withServer = true, Action<EwsSettingsStore> ews = null)
        {
            TestEnvironment.Init();
            console = System.Console.Out;
            System.Console.SetOut(Console);
            DataFolder = TestEnvironment.NewDataFolder();
            // The empty EWS settings are stored first, then the callback edits them through a new
            // store, and both happen before OnConnection at the end of the constructor.
            new EwsSettingsStore().Store(new BranoVio.Infrastructure.Config.EwsSettings());
            if (ews != null) ews(new EwsSettingsStore());
            if (withServer) Server = new UciServerStub.UciServerStub("CYTEREN-UCI", "201", "202");
            // mailbox.xml is read from the folder of the test assembly.
            Outlook = OutlookHost.LoadMailbox(Path.Combine(Path.GetDirectoryName(typeof(AddinSession).Assembly.Location), "mailbox.xml"));
            Addin = new AddinModule();
            Addin.OnConnection(Outlook);
        }

        public Settings Settings
        {
            get { return Addin.Settings; }
        }

        /// <summary>
        /// The explorer pane's view model, made as CyterenForm makes it. Its synchronization context
        /// works like Outlook's UI thread: posts run one at a time, in their order, and a post made
        /// while one runs waits until that one is done.
        /// </summary>
        public MainControlViewModel Pane()
        {
            // The view model is built while ui is current, so anything its constructor takes from
            // SynchronizationContext.Current gets ui. The previous context is restored afterwards
            // so the test thread is left as it was.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ui);
            Addin.MainControlViewModel = new MainControlViewModel();
            SynchronizationContext.SetSynchronizationContext(previous);
            return Addin.MainControlViewModel;
        }

        /// <summary>Runs work as the UI thread would, between two posts; what it posts runs after it.</summary>
        public T OnUiThread<T>(Func<T> work)
        {
            // When the queue is idle, Post runs work before it returns, so result is set. When
            // called from inside a running post, work is only queued and default(T) is returned.
            var result = default(T);
            ui.Post(_ => result = work(), null);
            return result;
        }

        /// <summary>
        /// Runs posts on the calling thread. The lock makes posts from other threads wait for the
        /// running batch. A post made on the same thread during a callback passes the reentrant
        /// lock, sees busy and only enqueues, and the outer loop runs it after the current
        /// callback. For example, A posts B: B is queued, A finishes, then B runs.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            private readonly Queue<Action> posted = new Queue<Action>();
            private bool busy;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (this)
                {
                    posted.Enqueue(() => d(state));
                    if (busy) return;
                    busy = true;
                    try
                    {
                        while (posted.Count > 0) posted.Dequeue()();
                    }
                    finally
                    {
                        // busy is cleared even if a callback throws; callbacks still queued then
                        // run on the next Post.
                        busy = false;
                    }
                }
            }
        }

        public MAPIFolder Folder(string entryId)
        {
            // Folders are looked up by entry id in store S1 of the loaded mailbox.
            return Outlook.Session.GetFolderFromID(entryId, "S1");
        }

        /// <summary>
        /// The settings dialog's state as SettingsViewModel.FromSettings builds it; FromSettings
        /// itself names the WPF MainControl, which Mono cannot load, so its steps are taken here
        /// through the same setters and its private MapFolders.
        /// </summary>
        public SettingsViewModel Dialog(MainControlViewModel pane)
        {
            var settings = Addin.Settings;
            var ews = Addin.EwsSettings;
            var dialog = new SettingsViewModel
            {
                CountryCode = settings.CountryCode,
                UsePhoneNumberNormalization = settings.UsePhoneNumberNormalization,
                AreaCode = settings.AreaCode,
                MaxCallLogEntries = settings.MaxCallLogEntries,
                InternalNumberLength = settings.InternalNumberLength,
                EwsUser = ews.User,
                EwsUrl = ews.Url,
                EwsPassword = ews.Password,
                EwsExchangeVersion = ews.ExchangeVersion,
                IsCallPopupEnabledForExternalIncomingCalls = settings.IsCallPopupEnabledForExternalIncomingCalls,
                IsCallPopupEnabledForInternalIncomingCalls = settings.IsCallPopupEnabledForInternalIncomingCalls,
                RedialController = pane.RedialController
            };
            // Writes a private field of the dialog by name; if no field has that name, GetField
            // returns null and SetValue throws.
            Action<string, object> set = (name, value) =>
                typeof(SettingsViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, value);
            set("_callController", pane.CallController);
            set("_exchangeController", pane.ExchangeController);
            set("_phoneNumberCache", pane.PhoneNumberCache);
            set("_mapiFolderCache", pane.MapiFolderCache);
            // The field names are sorted once and split by settings.SearchFields, so both lists
            // come out sorted and disjoint.
            var fields = ContactController.GetAllPhoneNumberFields().OrderBy(x => x).ToArray();
            dialog.ChosenPhoneNumberFields = new ObservableCollection<string>(fields.Where(settings.SearchFields.Contains));
            dialog.AvailablePhoneNumberFields = new ObservableCollection<string>(fields.Where(x => !settings.SearchFields.Contains(x)));
            dialog.Phones = new ObservableCollection<PhoneViewModel>(pane.CallController.GetAllPhones().Select(x => new PhoneViewModel { Id = x, DisplayName = x }));
            // SelectedPhone stays null if the stored PhoneId is not among the server's phones.
            dialog.SelectedPhone = dialog.Phones.FirstOrDefault(x => x.Id == settings.PhoneId);
            // Calls the private static MapFolders with the mailbox's private contact folders, the
            // stored search folders and the dialog.
            dialog.Folders = (ObservableCollection<FolderViewModel>)typeof(SettingsViewModel)
                .GetMethod("MapFolders", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new FolderManager(Outlook).GetPrivateContactsFolders(), settings.SearchFolders, dialog });
            // Each selected folder pushes its selection down its subtree, as the dialog does.
            foreach (var folder in dialog.Folders.SelectDeep(x => x.SubFolders).Where(x => x.IsSelected))
            {
                folder.UpdateRecursive();
            }
            // Cleared last because the setters and UpdateRecursive above can mark the dialog
            // changed; tests start from an unchanged dialog.
            dialog.HasChanges = false;
            return dialog;
        }

        public void Dispose()
        {
            // The add-in disconnects before the server stops, and the console is restored last.
            Addin.OnDisconnection();
            if (Server != null) Server.Dispose();
            System.Console.SetOut(console);
        }
    }
}
