/*
 * Holds an error message and the name of the view that failed, raising PropertyChanged when either
 * changes, and exposes a retry command built from the caller's action.
 */
using System;
using System.ComponentModel;

namespace SoltaLor.ViewModels
{
    public class ErrorViewModel : INotifyPropertyChanged
    {
        private string _errorMessage;
        private string _failedViewName;

        public string ErrorMessage
        {
            get => _errorMessage;

            set
            {
                // Assigning an equal string raises no notification, so repeating the same error
                // leaves bindings untouched.
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public string FailedViewName
        {
            get => _failedViewName;

            set
            {
                if (_failedViewName != value)
                {
                    _failedViewName = value;
                    OnPropertyChanged(nameof(FailedViewName));
                }
            }
        }

        public RelayCommand RetryCommand { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ErrorViewModel(Action<object> retryAction)
        {
            // The action passed in by the caller is what the view runs through RetryCommand.
            RetryCommand = new RelayCommand(retryAction);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }


}
