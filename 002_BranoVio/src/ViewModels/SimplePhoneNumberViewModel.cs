/*
 * Holds a bindable phone number and a call command that passes it to
 * MainControlViewModel.PlaceCall, which must be assigned before the command runs.
 */
using System.Linq.Expressions;
using BranoVio.Infrastructure;
using BranoVio.Infrastructure.Extensions;

namespace BranoVio.ViewModels
{
    public class SimplePhoneNumberViewModel : ViewModelBase
    {
        private string _number;
        private RelayCommand _callCommand;

        public MainControlViewModel MainControlViewModel { get; set; }

        public RelayCommand CallCommand
        {
            get
            {
                // The command is built once on first access and then reused. Its can-execute check
                // reads the current backing field each time, so it follows later Number changes.
                return _callCommand ??
                       (_callCommand =
                        new RelayCommand(
                            _ => { MainControlViewModel.PlaceCall( null, Number); },
                            _ => _number.IsNotNullOrWhitespace()));
            }
        }

        public string Number
        {
            get { return _number; }
            set
            {
                _number = value;
                // The expression names the Number property for the change notification.
                NotifyPropertyChanged(() => Number);
            }
        }
    }
}
