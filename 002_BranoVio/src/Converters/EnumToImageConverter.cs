/*
 * Chooses an icon path for a RedialEntryState value in a one-way WPF binding.
 */
using System;
using System.Globalization;
using BranoVio.Model.Enums;
using System.Windows.Data;

namespace BranoVio.Converters
{
    public class EnumToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a RedialEntryState, including null, becomes null here and the
            // converter returns null, so the binding shows no image.
            var redialState = value as RedialEntryState?;
            if (redialState == null)
                return null;

            switch (redialState)
            {
                case RedialEntryState.InboundOk:
                    return "Resources/Icons/Incoming.png";
                case RedialEntryState.InboundMissed:
                    return "Resources/Icons/Missed.png";
                case RedialEntryState.OutboundOk:
                    return "Resources/Icons/Outgoing.png";
                case RedialEntryState.OutboundMissed:
                    // Missed calls share one icon whatever their direction.
                    return "Resources/Icons/Missed.png";
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way binding is supported, so converting back throws.
            throw new NotImplementedException();
        }
    }
}
