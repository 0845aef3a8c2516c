using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using BranoVio.Model;
using BranoVio.Persistence;

namespace BranoVio.Infrastructure
{
    /// <summary>
    /// The call log: every ended call, newest first, kept as XML in the add-in's data folder.
    /// </summary>
    public class RedialController
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<RedialEntry>));

        public RedialController()
        {
            Entries = new ObservableCollection<RedialEntry>();
            if (File.Exists(FilePath))
            {
                using (var stream = File.OpenRead(FilePath))
                {
                    foreach (var entry in (List<RedialEntry>)Serializer.Deserialize(stream))
                    {
                        Entries.Add(entry);
                    }
                }
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(SettingsStore.DataFolder, "CallLog.xml"); }
        }

        public ObservableCollection<RedialEntry> Entries { get; private set; }

        /// <summary>Adds an ended call in front; the log is cut to Settings.MaxCallLogEntries.</summary>
        public void Add(RedialEntry entry)
        {
            Entries.Insert(0, entry);
            while (Entries.Count > AddinModule.CurrentInstance.Settings.MaxCallLogEntries)
            {
                Entries.RemoveAt(Entries.Count - 1);
            }
            Save();
        }

        /// <summary>Empties the log and returns how many entries it removed.</summary>
        public int Clear()
        {
            var count = Entries.Count;
            Entries.Clear();
            Save();
            return count;
        }

        private void Save()
        {
            Directory.CreateDirectory(SettingsStore.DataFolder);
            using (var stream = File.Create(FilePath))
            {
                Serializer.Serialize(stream, new List<RedialEntry>(Entries));
            }
        }
    }
}
