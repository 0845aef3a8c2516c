/*
 * Pairs an ExchangeVersion value with a DisplayName for one choice of version.
 */
using Microsoft.Exchange.WebServices.Data;

namespace BranoVio.ViewModels.Settings
{
    public class ExchangeVersionViewModel
    {
        public ExchangeVersion ExchangeVersion { get; set; }
        public string DisplayName { get; set; }
    }
}
