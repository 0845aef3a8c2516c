using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using NLog;
using BranoVio.Helper;
using BranoVio.Infrastructure.Extensions;
using BranoVio.Model;

namespace BranoVio.Interop
{
    /// <summary>
    /// Maps normalized phone numbers to the contacts of the cached folders that hold them.
    /// </summary>
    public class PhoneNumberCache
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly MapiFolderCache _mapiFolderCache;
        private readonly object _locker = new object();
        private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
        private Dictionary<string, ContactEntry> _contacts = new Dictionary<string, ContactEntry>();
        private CancellationTokenSource _cancellation;

        public PhoneNumberCache(MapiFolderCache mapiFolderCache)
        {
            _mapiFolderCache = mapiFolderCache;
        }

        /// <summary>
        /// Rebuilds the cache on a worker task; a build still running is cancelled. The build starts
        /// through the context the cache was made on (Outlook's UI thread), after the command that
        /// asked for it, so it reads the settings that command saved.
        /// </summary>
        public void Initialize()
        {
            var cancellation = new CancellationTokenSource();
            lock (_locker)
            {
                CancelInitialization();
                _cancellation = cancellation;
            }
            _context.Post(_ => Task.Run(() =>
            {
                var fields = AddinModule.CurrentInstance.Settings.SearchFields;
                var folders = _mapiFolderCache.Folders;
                var contacts = new Dictionary<string, ContactEntry>();
                foreach (var folder in folders)
                {
                    foreach (var contact in folder.Items.OfType<ContactItem>())
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        foreach (var field in fields)
                        {
                            var number = ContactController.GetPhoneNumber(contact, field);
                            if (number.IsNotNullOrWhitespace())
                            {
                                contacts[PhoneNumberHelper.NormalizeNumber(number)] = new ContactEntry
                                {
                                    Name = contact.FullName,
                                    MapiEntryId = contact.EntryID,
                                    MapiStoreId = folder.StoreID
                                };
                            }
                        }
                    }
                }
                lock (_locker)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    _contacts = contacts;
                }
                logger.Info("Phone number cache holds {0} numbers", contacts.Count);
            }, cancellation.Token), null);
        }

        public void CancelInitialization()
        {
            lock (_locker)
            {
                if (_cancellation != null)
                {
                    _cancellation.Cancel();
                    _cancellation = null;
                }
            }
        }

        /// <summary>The contact with this number, written in any form, or null.</summary>
        public ContactEntry FindContact(string number)
        {
            ContactEntry contact;
            lock (_locker)
            {
                _contacts.TryGetValue(PhoneNumberHelper.NormalizeNumber(number), out contact);
            }
            return contact;
        }
    }
}
