/*
 * Lists Outlook contact phone number properties by name and reads one of them from a contact by
 * reflection, so a property name stored in the settings picks the field to read.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace BranoVio.Interop
{
    public static class ContactController
    {
        /// <summary>
        /// Property names of ContactItem, matched exactly by the reflection lookup in
        /// GetPhoneNumber.
        /// </summary>
        private static readonly string[] PhoneNumberFields =
        {
            "AssistantTelephoneNumber", "Business2TelephoneNumber", "BusinessFaxNumber", "BusinessTelephoneNumber",
            "CallbackTelephoneNumber", "CarTelephoneNumber", "CompanyMainTelephoneNumber", "Home2TelephoneNumber",
            "HomeFaxNumber", "HomeTelephoneNumber", "ISDNNumber", "MobileTelephoneNumber", "OtherFaxNumber",
            "OtherTelephoneNumber", "PagerNumber", "PrimaryTelephoneNumber", "RadioTelephoneNumber", "TelexNumber",
            "TTYTDDTelephoneNumber"
        };

        /// <summary>Outlook's contact phone number properties.</summary>
        public static IEnumerable<string> GetAllPhoneNumberFields()
        {
            return PhoneNumberFields;
        }

        public static List<string> GetDefaultPhoneNumberFields()
        {
            // A new list on each call, so callers may change it freely.
            return new List<string> { "BusinessTelephoneNumber", "HomeTelephoneNumber", "MobileTelephoneNumber" };
        }

        /// <summary>The value of one phone number property of a contact.</summary>
        public static string GetPhoneNumber(ContactItem contact, string field)
        {
            // A name that is no public property of ContactItem gives null instead of an exception.
            var property = typeof(ContactItem).GetProperty(field);
            return property == null ? null : (string)property.GetValue(contact, null);
        }
    }
}
