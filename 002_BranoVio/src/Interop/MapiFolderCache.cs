/*
 * Turns the chosen folder tree into a flat list of live Outlook folders, parents before children,
 * skipping any that Outlook cannot open.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using NLog;
using BranoVio.Infrastructure.Extensions;
using BranoVio.Interop.Model;

namespace BranoVio.Interop
{
    /// <summary>The Outlook folders chosen for the phone number cache.</summary>
    public class MapiFolderCache
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly _Application _outlookApp;

        public MapiFolderCache(_Application outlookApp)
        {
            _outlookApp = outlookApp;
            Folders = new List<MAPIFolder>();
        }

        public List<MAPIFolder> Folders { get; private set; }

        /// <summary>Resolves the chosen folders, at every depth, through Outlook.</summary>
        public void Initialize(List<PrivateFolder> folders)
        {
            var resolved = new List<MAPIFolder>();
            // Every node is resolved, whatever its IsContactFolder value.
            foreach (var folder in folders.SelectDeep(x => x.SubFolders))
            {
                try
                {
                    resolved.Add(_outlookApp.Session.GetFolderFromID(folder.EntryId, folder.StoreId));
                }
                catch (Exception e)
                {
                    // A failing folder is logged and left out, so it does not stop the rest.
                    logger.WarnException("Cannot open folder " + folder.Name, e);
                }
            }
            // Folders is swapped only after the loop, so a reader sees either the old list or the
            // full new one.
            Folders = resolved;
        }
    }
}
