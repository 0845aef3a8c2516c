/*
 * Normalizes phone numbers into digits with a country prefix, using the add-in's Settings for
 * internal number length, country code and area code, and spots internal numbers by that same
 * length.
 */
using System;
using System.Text.RegularExpressions;
using BranoVio.Infrastructure;
using BranoVio.Infrastructure.Config;
using BranoVio.Infrastructure.Extensions;

namespace BranoVio.Helper
{
    public static class PhoneNumberHelper
    {
        private static readonly Regex NoFigureRegex = new Regex(@"[^0-9]");

        public static string NormalizeNumber(string number)
        {
            // Read before the empty check, so AddinModule.CurrentInstance and its Settings must
            // exist even for empty input.
            Settings settings = AddinModule.CurrentInstance.Settings;
            if (string.IsNullOrEmpty(number))
            {
                return "";
            }
            string resultNumber = number;
            // Drops any label up to the first colon, as in "Tel: 030 123"; with no colon IndexOf
            // gives -1 and the whole string is kept.
            int colonPos = resultNumber.IndexOf(':');
            resultNumber = resultNumber.Substring(colonPos + 1).Trim();

            bool isInternationalNumber = false;
            bool isAreaSpecificNumber = false;

            // Strings no longer than an internal number come back only trimmed; longer ones have
            // prefixes stripped, non-digits removed and a prefix added.
            if (resultNumber.Length > settings.InternalNumberLength)
            {
                if (resultNumber.StartsWith("+"))
                {
                    resultNumber = resultNumber.Replace("(0", string.Empty);
                    isInternationalNumber = true;
                }
                else if (resultNumber.StartsWith("00"))
                {
                    resultNumber = resultNumber.Substring(2).Replace("(0", string.Empty);
                    isInternationalNumber = true;
                }
                else if (resultNumber.StartsWith("0"))
                {
                    resultNumber = resultNumber.Substring(1);
                    isAreaSpecificNumber = true;
                }
                else if (resultNumber.StartsWith("(0"))
                {
                    resultNumber = resultNumber.Substring(2);
                    isAreaSpecificNumber = true;
                }
                else if (resultNumber.StartsWith("("))
                {
                    resultNumber = resultNumber.Substring(1);
                    isAreaSpecificNumber = true;
                }

                // Example: "0049 (0)30 123" becomes "49 (0)30 123", then "49 )30 123" once "(0" is
                // removed, then "4930123" here, and "+4930123" below.
                resultNumber = NoFigureRegex.Replace(resultNumber, string.Empty);

                if (isInternationalNumber)
                {
                    resultNumber = "+" + resultNumber;
                }
                else
                {
                    // An area-specific "030 1234" becomes "301234" with the country code in front;
                    // with no country code the "0" comes back, giving "0301234". Other numbers get
                    // country and area code only when AreaCode is set.
                    string countryCodeToUse = settings.CountryCode;
                    if (string.IsNullOrEmpty(countryCodeToUse))
                    {
                        countryCodeToUse = "0";
                    }
                    if (isAreaSpecificNumber)
                    {
                        resultNumber = countryCodeToUse + resultNumber;
                    }
                    else
                    {
                        string areaCodeToUse = settings.AreaCode;
                        if (areaCodeToUse.IsNotNullOrEmpty())
                        {
                            resultNumber = countryCodeToUse + areaCodeToUse + resultNumber;
                        }
                    }
                }
            }
            return resultNumber;
        }

        public static bool IsInternalNumber(string number)
        {
            if (number.IsNullOrWhitespace())
            {
                return false;
            }
            // Compares the raw length, so spaces or dashes count.
            return number.Length == AddinModule.CurrentInstance.Settings.InternalNumberLength;
        }
    }
}
