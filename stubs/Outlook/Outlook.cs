// Stand-in for Microsoft.Office.Interop.Outlook: the members of Outlook's object model that the
// add-in calls, held in memory (stubs/OutlookHost fills them from a mailbox file).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olContactItem = 2 }

    public enum OlExchangeStoreType { olPrimaryExchangeMailbox = 0, olExchangeMailbox = 1, olExchangePublicFolder = 2, olNotExchange = 3 }

    public class _Application
    {
        public _Application()
        {
            Session = new NameSpace();
        }

        public NameSpace Session { get; private set; }
    }

    public class NameSpace
    {
        public NameSpace()
        {
            Stores = new Stores();
        }

        public Stores Stores { get; private set; }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore)
        {
            // The folder is searched only in the store whose StoreID equals EntryIDStore; Outlook
            // uses the default store when that argument is omitted.
            Store store = Stores.FirstOrDefault(s => s.StoreID == (string)EntryIDStore);
            MAPIFolder folder = store == null ? null : Find(store.GetRootFolder().Folders, EntryIDFolder);
            if (folder == null)
            {
                throw new COMException("The folder " + EntryIDFolder + " is not there.");
            }
            return folder;
        }

        private static MAPIFolder Find(Folders folders, string entryId)
        {
            foreach (MAPIFolder folder in folders)
            {
                MAPIFolder found = folder.EntryID == entryId ? folder : Find(folder.Folders, entryId);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// These collections index from 0, as List does; Outlook's Stores, Folders and Items
    /// collections index from 1.
    /// </summary>
    public class Stores : List<Store> { }

    public class Folders : List<MAPIFolder> { }

    public class Items : List<object> { }

    public class Store
    {
        private readonly MAPIFolder root = new MAPIFolder();

        public string DisplayName { get; set; }
        public string StoreID { get; set; }
        public OlExchangeStoreType ExchangeStoreType { get; set; }

        public MAPIFolder GetRootFolder()
        {
            return root;
        }
    }

    public class MAPIFolder
    {
        public MAPIFolder()
        {
            Folders = new Folders();
            Items = new Items();
        }

        public string EntryID { get; set; }
        public string StoreID { get; set; }
        public string Name { get; set; }
        public OlItemType DefaultItemType { get; set; }
        public Folders Folders { get; private set; }
        public Items Items { get; private set; }
    }

    public class Inspector
    {
        public object CurrentItem { get; set; }
    }

    public class MailItem
    {
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    public class ContactItem
    {
        public string EntryID { get; set; }
        public string FullName { get; set; }
        public string AssistantTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string CallbackTelephoneNumber { get; set; }
        public string CarTelephoneNumber { get; set; }
        public string CompanyMainTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string ISDNNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OtherFaxNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string PagerNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string RadioTelephoneNumber { get; set; }
        public string TelexNumber { get; set; }
        public string TTYTDDTelephoneNumber { get; set; }
    }
}
