/*
 * Walks the folder trees of the Outlook session's stores and returns a pruned copy that keeps only
 * contact folders and the folders on the path to them. Each node carries its store id, so the
 * folder can be reopened later by entry and store id.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using BranoVio.Interop.Model;

namespace BranoVio.Interop
{
    public class FolderManager
    {
        private readonly _Application _outlookApp;

        public FolderManager(_Application outlookApp)
        {
            _outlookApp = outlookApp;
        }

        /// <summary>
        /// The folder tree of the user's stores, public folders left out: every contact folder and
        /// every folder that holds one.
        /// </summary>
        public List<PrivateFolder> GetPrivateContactsFolders()
        {
            var folders = new List<PrivateFolder>();
            foreach (Store store in _outlookApp.Session.Stores)
            {
                if (store.ExchangeStoreType != OlExchangeStoreType.olExchangePublicFolder)
                {
                    // The store's root is not itself included; the walk starts at its child
                    // folders.
                    folders.AddRange(GetContactsFolders(store.GetRootFolder().Folders, store.StoreID));
                }
            }
            return folders;
        }

        private static List<PrivateFolder> GetContactsFolders(Folders outlookFolders, string storeId)
        {
            var folders = new List<PrivateFolder>();
            foreach (MAPIFolder folder in outlookFolders)
            {
                // Children are searched first, so a non-contact folder is kept only when some
                // descendant is a contact folder; for an Inbox holding a contact folder, both are
                // kept.
                var subFolders = GetContactsFolders(folder.Folders, storeId);
                var isContactFolder = folder.DefaultItemType == OlItemType.olContactItem;
                if (isContactFolder || subFolders.Count > 0)
                {
                    folders.Add(new PrivateFolder
                    {
                        EntryId = folder.EntryID,
                        StoreId = storeId,
                        Name = folder.Name,
                        IsContactFolder = isContactFolder,
                        SubFolders = subFolders
                    });
                }
            }
            return folders;
        }
    }
}
