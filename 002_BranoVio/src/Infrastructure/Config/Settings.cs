using System.Collections.Generic;
using BranoVio.Interop.Model;

namespace BranoVio.Infrastructure.Config
{
    /// <summary>
    /// The add-in's settings, stored by SettingsStore. A new instance holds the defaults of a
    /// first run.
    /// </summary>
    public class Settings
    {
        public Settings()
        {
            IsFirstRun = true;
            SearchFolders = new List<PrivateFolder>();
            SearchFields = new List<string>();
            CountryCode = "+49";
            AreaCode = "";
            InternalNumberLength = 3;
            UsePhoneNumberNormalization = true;
            MaxCallLogEntries = 50;
            IsCallPopupEnabledForInternalIncomingCalls = true;
            IsCallPopupEnabledForExternalIncomingCalls = true;
        }

        public bool IsFirstRun { get; set; }

        /// <summary>Contact folders whose contacts fill the phone number cache.</summary>
        public List<PrivateFolder> SearchFolders { get; set; }

        /// <summary>Contact phone number fields read into the phone number cache.</summary>
        public List<string> SearchFields { get; set; }

        public string CountryCode { get; set; }
        public string AreaCode { get; set; }
        public int InternalNumberLength { get; set; }
        public bool UsePhoneNumberNormalization { get; set; }
        public int MaxCallLogEntries { get; set; }

        /// <summary>The phone calls are placed from.</summary>
        public string PhoneId { get; set; }

        public bool IsCallPopupEnabledForInternalIncomingCalls { get; set; }
        public bool IsCallPopupEnabledForExternalIncomingCalls { get; set; }
    }
}
