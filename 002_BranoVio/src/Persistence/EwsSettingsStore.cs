/*
 * Reads and writes EWS connection settings as appSettings entries of the configuration file
 * belonging to this assembly. Load gives empty strings for missing keys and keeps ExchangeVersion
 * unchanged when the stored text does not parse. Store encrypts a plain password before writing
 * every key.
 */
using System;
using System.Configuration;
using Microsoft.Exchange.WebServices.Data;
using BranoVio.Infrastructure;
using BranoVio.Infrastructure.Config;

namespace BranoVio.Persistence
{
    /// <summary>
    /// Keeps the EWS settings in the appSettings of the add-in's own .config file.
    /// </summary>
    public class EwsSettingsStore
    {
        private static Configuration Open()
        {
            // Opened anew on each call, so Load sees what Store last saved.
            return ConfigurationManager.OpenExeConfiguration(typeof(EwsSettingsStore).Assembly.Location);
        }

        public EwsSettings Load()
        {
            var values = Open().AppSettings.Settings;
            Func<string, string> read = key => values[key] == null ? "" : values[key].Value;
            var settings = new EwsSettings
            {
                User = read("EwsUser"),
                Password = read("EwsPassword"),
                EncryptedPassword = read("EwsEncryptedPassword"),
                Url = read("EwsUrl")
            };
            ExchangeVersion version;
            // Enum.TryParse also accepts a number; an empty value fails, so the version stays as
            // EwsSettings set it.
            if (Enum.TryParse(read("EwsExchangeVersion"), out version))
            {
                settings.ExchangeVersion = version;
            }
            return settings;
        }

        /// <summary>
        /// A plain password is moved into EncryptedPassword and blanked first, so the file never
        /// keeps it in plain text.
        /// </summary>
        public void Store(EwsSettings settings)
        {
            if (!string.IsNullOrEmpty(settings.Password))
            {
                settings.EncryptedPassword = PasswordEncryption.encrypt(settings.Password);
                // The caller's settings object is changed too: afterwards it holds only the
                // encrypted form.
                settings.Password = "";
            }
            var configuration = Open();
            var values = configuration.AppSettings.Settings;
            Action<string, string> write = (key, value) =>
            {
                // Remove then Add replaces an existing key instead of adding a second value to it.
                values.Remove(key);
                values.Add(key, value ?? "");
            };
            write("EwsUser", settings.User);
            write("EwsPassword", settings.Password);
            write("EwsEncryptedPassword", settings.EncryptedPassword);
            write("EwsUrl", settings.Url);
            write("EwsExchangeVersion", settings.ExchangeVersion.ToString());
            configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}
