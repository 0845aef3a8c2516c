/*
 * Tests for the Outlook add-in, run against stubs. One test registers the add-in and checks the
 * Outlook add-in key under LocalMachine, then unregisters it and checks the key is gone. Another
 * checks what the first start of a session leaves behind: default search folders and fields, the
 * exe configuration's plain password moved into an encrypted value, and a log file. It then checks
 * that connecting again keeps settings already saved. The last tests check phone number
 * normalization and internal number detection, which read the started session's settings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using BranoVio;
using BranoVio.Helper;
using BranoVio.Infrastructure;
using BranoVio.Persistence;
using Microsoft.Win32;
using OutlookHostStub;
using Xunit;

namespace Tests
{
    /// <summary>Registration, the add-in's start and number normalization.</summary>
    public class AddinStartTests
    {
        [Fact]
        public void RegisterWritesTheAddinKeyAndUnregisterRemovesIt()
        {
            // Calling Init runs TestEnvironment's static constructor, so the registry path is set
            // before Register touches the registry.
            TestEnvironment.Init();
            var path = typeof(AddinModule).Assembly.Location;
            const string key = @"Software\Microsoft\Office\Outlook\Addins\BranoVio.AddinModule";
            OutlookHost.Register(path, true);
            using (var addin = Registry.LocalMachine.OpenSubKey(key))
            {
                Assert.Equal("BranoVio", addin.GetValue("FriendlyName"));
                Assert.Equal(3, addin.GetValue("LoadBehavior"));
                Assert.Equal(path, addin.GetValue("Manifest"));
            }
            OutlookHost.Register(path, false);
            // OpenSubKey returns null for a missing key, so this proves the whole key was deleted,
            // not only its values.
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
        }

        [Fact]
        public void FirstStartStoresDefaultsAndTheEncryptedPasswordAndSecondStartKeepsSettings()
        {
            // The hook writes a plain password into the configuration of the add-in assembly's
            // exe. Its store argument is not used. The assertions below expect the password to
            // come back encrypted, with the plain value emptied.
            Action<EwsSettingsStore> plainPassword = store =>
            {
                var config = ConfigurationManager.OpenExeConfiguration(typeof(AddinModule).Assembly.Location);
                config.AppSettings.Settings["EwsPassword"].Value = "geheim";
                config.Save();
            };
            using (var s = new AddinSession(withServer: false, ews: plainPassword))
            {
                var stored = new SettingsStore().Load();
                Assert.False(stored.IsFirstRun);
                Assert.Equal(new[] { "F2" }, stored.SearchFolders.Select(f => f.EntryId));
                Assert.Equal(new[] { "F3" }, stored.SearchFolders[0].SubFolders.Select(f => f.EntryId));
                Assert.Equal(new[] { "BusinessTelephoneNumber", "HomeTelephoneNumber", "MobileTelephoneNumber" }, stored.SearchFields);
                var ews = new EwsSettingsStore().Load();
                // The plain value is empty and the encrypted one decrypts to the written password,
                // so the first start moved the password rather than copying it.
                Assert.Equal("", ews.Password);
                Assert.Equal("geheim", PasswordEncryption.decrypt(ews.EncryptedPassword));
                Assert.Contains("Logging configured", File.ReadAllText(Path.Combine(s.DataFolder, "BranoVio", "BranoVio.log")));

                // Both lists are cleared and stored, and then OnConnection runs again. This checks
                // that a later start keeps saved settings and does not put the defaults back.
                stored.SearchFields.Clear();
                stored.SearchFolders.Clear();
                new SettingsStore().Store(stored);
                s.Addin.OnConnection(s.Outlook);
                Assert.Empty(s.Settings.SearchFields);
                Assert.Empty(new SettingsStore().Load().SearchFolders);
            }
        }

        /// <summary>
        /// Each row gives country code, area code, internal length, input and expected result. For
        /// example, "0049 (0)30 1234567" must become "+49301234567". "201" with length 3 and "20 1"
        /// with length 4 stay exactly as written. With an empty area code, "1234567" is returned as
        /// it is.
        /// </summary>
        [Theory]
        [InlineData("+49", "30", 3, "+49 (0)30 1234567", "+49301234567")]
        [InlineData("+49", "30", 3, "0049 (0)30 1234567", "+49301234567")]
        [InlineData("+49", "30", 3, "030 123-4567", "+49301234567")]
        [InlineData("+49", "30", 3, "(030) 1234567", "+49301234567")]
        [InlineData("+49", "30", 3, "(30) 1234567", "+49301234567")]
        [InlineData("+49", "30", 3, "1234567", "+49301234567")]
        [InlineData("+49", "", 3, "1234567", "1234567")]
        [InlineData("", "30", 3, "030 1234567", "0301234567")]
        [InlineData("+49", "30", 3, "201", "201")]
        [InlineData("+49", "30", 4, "20 1", "20 1")]
        [InlineData("+49", "30", 3, "Tel.: 030 1234567", "+49301234567")]
        [InlineData("+49", "30", 3, "", "")]
        public void NormalizeNumberWithTheStartedAddinsSettings(string countryCode, string areaCode, int internalLength, string number, string expected)
        {
            using (var s = new AddinSession(withServer: false))
            {
                // NormalizeNumber takes only the number, so it must read these values from the
                // started session's settings; they are set here, after the start.
                s.Settings.CountryCode = countryCode;
                s.Settings.AreaCode = areaCode;
                s.Settings.InternalNumberLength = internalLength;
                Assert.Equal(expected, PhoneNumberHelper.NormalizeNumber(number));
            }
        }

        [Fact]
        public void InternalNumbersHaveTheInternalLength()
        {
            using (new AddinSession(withServer: false))
            {
                // With the session's settings, three digits count as internal and four do not.
                // Blanks and null give false rather than an exception.
                Assert.True(PhoneNumberHelper.IsInternalNumber("201"));
                Assert.False(PhoneNumberHelper.IsInternalNumber("2011"));
                Assert.False(PhoneNumberHelper.IsInternalNumber("   "));
                Assert.False(PhoneNumberHelper.IsInternalNumber(null));
            }
        }
    }
}
