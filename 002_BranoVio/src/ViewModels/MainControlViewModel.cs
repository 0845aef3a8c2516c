/*
 * Builds the pane's controllers and caches from the add-in's settings and ties the call
 * controller's events to popups and the call log. Those events arrive on the threads that deliver
 * the server's callbacks, so each handler only posts its work to the context captured in the
 * constructor, where OnInboundCall, ClosePopup and OnCallEnded run. _popups holds the ids of calls
 * whose popup was requested, so PopupClosed is raised only for those, and only once per popup.
 * PlaceCall and OnInboundCall read the settings anew each time, while PhoneId and the folder
 * selection are taken only at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Cyteren.Ms.Outlook.Uci;
using Microsoft.Office.Interop.Outlook;
using NLog;
using BranoVio.Helper;
using BranoVio.Infrastructure;
using BranoVio.Infrastructure.Extensions;
using BranoVio.Interop;
using BranoVio.Model;
using BranoVio.ViewModels.Settings;
using Exception = System.Exception;

namespace BranoVio.ViewModels
{
    /// <summary>
    /// State of the explorer pane: dial box, call log, settings, and the popups of incoming calls.
    /// Work that comes from the UCI.NET server's threads is posted to the synchronization context
    /// captured at creation.
    /// </summary>
    public class MainControlViewModel : ViewModelBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Without a current context, the base SynchronizationContext is used; its Post queues work
        /// to the thread pool, so the handlers would then run on pool threads.
        /// </summary>
        private readonly SynchronizationContext _context;
        /// <summary>
        /// Touched only from posted callbacks, so it is not locked.
        /// </summary>
        private readonly HashSet<string> _popups = new HashSet<string>();
        private RelayCommand _redialCommand;
        private RelayCommand _settingsCommand;

        /// <summary>The view shows a popup: call id, number, name.</summary>
        public event Action<string, string, string> PopupRequested;

        /// <summary>The view closes the popup of this call id.</summary>
        public event Action<string> PopupClosed;

        public MainControlViewModel()
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            var addin = AddinModule.CurrentInstance;
            var settings = addin.Settings;

            // The CallController constructor already tries to attach; PhoneId is set right after
            // and is read at each PlaceCall.
            CallController = new CallController { PhoneId = settings.PhoneId };
            CallController.InboundCallStarted += (id, number, name) => _context.Post(_ => OnInboundCall(id, number, name), null);
            CallController.CallAnswered += id => _context.Post(_ => ClosePopup(id), null);
            CallController.CallEnded += (id, entry) => _context.Post(_ => OnCallEnded(id, entry), null);

            ExchangeController = new ExchangeController();
            var ews = addin.EwsSettings;
            try
            {
                // A stored encrypted password wins over the plain one. Any failure is logged and
                // construction goes on, with the Exchange connection not initialized.
                ExchangeController.Initialize(ews.User,
                    ews.EncryptedPassword.IsNullOrEmpty() ? ews.Password : PasswordEncryption.decrypt(ews.EncryptedPassword),
                    ews.Url, ews.ExchangeVersion);
            }
            catch (Exception e)
            {
                logger.WarnException("Cannot initialize the Exchange connection", e);
            }

            MapiFolderCache = new MapiFolderCache(addin.OutlookApp);
            // The folder cache is filled from the selected search folders before the phone number
            // cache is built on it.
            MapiFolderCache.Initialize(settings.SearchFolders);
            PhoneNumberCache = new PhoneNumberCache(MapiFolderCache);
            if (settings.UsePhoneNumberNormalization)
            {
                // The phone number cache is initialized only when normalization is on, yet
                // FindContact is called on it in either case.
                PhoneNumberCache.Initialize();
            }
            RedialController = new RedialController();
            DialBox = new SimplePhoneNumberViewModel { MainControlViewModel = this };
        }

        public CallController CallController { get; private set; }
        public ExchangeController ExchangeController { get; private set; }
        public MapiFolderCache MapiFolderCache { get; private set; }
        public PhoneNumberCache PhoneNumberCache { get; private set; }
        public RedialController RedialController { get; private set; }

        /// <summary>The dial box.</summary>
        public SimplePhoneNumberViewModel DialBox { get; private set; }

        public ObservableCollection<RedialEntry> CallLog
        {
            // The view binds to the RedialController's own collection, so each Add in OnCallEnded
            // shows up there directly.
            get { return RedialController.Entries; }
        }

        /// <summary>Calls a call log entry again.</summary>
        public RelayCommand RedialCommand
        {
            get
            {
                // The command is created on first access. It can execute only for a RedialEntry
                // parameter, so null or any other type disables it.
                return _redialCommand ?? (_redialCommand = new RelayCommand(
                    entry => PlaceCall(((RedialEntry)entry).Name, ((RedialEntry)entry).Number),
                    entry => entry is RedialEntry));
            }
        }

        public RelayCommand SettingsCommand
        {
            get { return _settingsCommand ?? (_settingsCommand = new RelayCommand(_ => ShowSettings())); }
        }

        public void PlaceCall(string name, string number)
        {
            if (AddinModule.CurrentInstance.Settings.UsePhoneNumberNormalization)
            {
                // The number is normalized before it reaches the server, so the dialed number may
                // differ from the one shown.
                number = PhoneNumberHelper.NormalizeNumber(number);
            }
            try
            {
                CallController.PlaceCall(number);
            }
            catch (Exception e)
            {
                // Every failure, including a RemotingException passed on by CallController, is
                // only logged; the caller gets no signal.
                logger.ErrorException("Cannot place call to " + name + " " + number, e);
            }
        }

        /// <summary>The numbers of an opened mail (found in its body) or contact, each with its call command.</summary>
        public List<SimplePhoneNumberViewModel> GetPhoneNumbers(object item)
        {
            // Items that are neither mail nor contact give an empty list.
            IEnumerable<string> numbers = Enumerable.Empty<string>();
            var mail = item as MailItem;
            var contact = item as ContactItem;
            if (mail != null)
            {
                numbers = EmailParser.GetPhoneNumbers(mail.Body);
            }
            else if (contact != null)
            {
                // Reads each phone field of the contact and drops blank ones; duplicates across
                // fields are kept.
                numbers = ContactController.GetAllPhoneNumberFields()
                    .Select(field => ContactController.GetPhoneNumber(contact, field))
                    .Where(number => number.IsNotNullOrWhitespace());
            }
            // ToList runs the lazy query now and gives each number a back-reference to this view
            // model.
            return numbers.Select(number => new SimplePhoneNumberViewModel { Number = number, MainControlViewModel = this }).ToList();
        }

        /// <summary>
        /// A popup is shown when the setting for internal or external numbers allows it, with the
        /// name of the contact the cache finds.
        /// </summary>
        private void OnInboundCall(string id, string number, string name)
        {
            var settings = AddinModule.CurrentInstance.Settings;
            // The internal/external classification chooses which of the two popup settings
            // applies.
            var show = PhoneNumberHelper.IsInternalNumber(number)
                ? settings.IsCallPopupEnabledForInternalIncomingCalls
                : settings.IsCallPopupEnabledForExternalIncomingCalls;
            if (!show)
            {
                return;
            }
            // A contact found in the cache overrides the caller name the server reported.
            var contact = PhoneNumberCache.FindContact(number);
            // The id is recorded even when no one handles PopupRequested; adding an id twice has
            // no effect.
            _popups.Add(id);
            if (PopupRequested != null)
            {
                PopupRequested(id, number, contact != null ? contact.Name : name);
            }
        }

        private void ClosePopup(string id)
        {
            // Remove is false for calls with no requested popup, such as outbound calls or
            // suppressed popups. So an answered call that later ends raises PopupClosed only once.
            if (_popups.Remove(id) && PopupClosed != null)
            {
                PopupClosed(id);
            }
        }

        private void OnCallEnded(string id, RedialEntry entry)
        {
            // Closes the popup of a call that ended without being answered.
            ClosePopup(id);
            // The name is looked up only when the server gave none; if no contact is found, the
            // entry keeps its blank name.
            if (entry.Name.IsNullOrWhitespace())
            {
                var contact = PhoneNumberCache.FindContact(entry.Number);
                entry.Name = contact == null ? entry.Name : contact.Name;
            }
            RedialController.Add(entry);
        }

        private void ShowSettings()
        {
            var addin = AddinModule.CurrentInstance;
            // The dialog works on the live controllers and caches, not on copies.
            var viewModel = SettingsViewModel.FromSettings(addin.Settings, addin.EwsSettings, CallController,
                ExchangeController, PhoneNumberCache, MapiFolderCache);
            viewModel.RedialController = RedialController;
            var window = new SettingsWindow { DataContext = viewModel };
            // ShowDialog blocks until RequestClose closes the window.
            viewModel.RequestClose += window.Close;
            window.ShowDialog();
        }
    }
}
