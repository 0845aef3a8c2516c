using System;
using System.IO;
using System.Xml.Serialization;
using BranoVio.Infrastructure.Config;

namespace BranoVio.Persistence
{
    /// <summary>
    /// Keeps the settings as XML in the user's application data folder.
    /// </summary>
    public class SettingsStore
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Settings));

        /// <summary>The add-in's data folder: settings, call log and log file.</summary>
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BranoVio"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(DataFolder, "Settings.xml"); }
        }

        /// <summary>A new Settings, with its first-run defaults, when none was stored.</summary>
        public Settings Load()
        {
            if (!File.Exists(FilePath))
            {
                return new Settings();
            }
            using (var stream = File.OpenRead(FilePath))
            {
                return (Settings)Serializer.Deserialize(stream);
            }
        }

        public void Store(Settings settings)
        {
            Directory.CreateDirectory(DataFolder);
            using (var stream = File.Create(FilePath))
            {
                Serializer.Serialize(stream, settings);
            }
        }
    }
}
