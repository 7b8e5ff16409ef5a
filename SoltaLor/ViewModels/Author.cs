/*
 * Holds one author entry for a filter list: Count and Role raise notifications for the derived
 * NameWithCount text and the role flags, while IsSelected tracks the user's choice.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;


using SoltaLor.Services;
using SoltaLor.Views;

namespace SoltaLor.ViewModels
{
    public class Author : INotifyPropertyChanged
    {
        private AddonAuthorRole _role;

        public long Id { get; set; }
        public string Name { get; set; }

        private int _count;
        public int Count
        {
            get => _count;
            set
            {
                // Also notifies NameWithCount, which is rebuilt on each read; Name raises nothing,
                // so a change to Name alone is not announced to the view.
                _count = value;
                OnPropertyChanged(nameof(Count));
                OnPropertyChanged(nameof(NameWithCount));
            }
        }

        /// <summary>
        /// A Name of "Alpha" with Count 3 reads "Alpha (3)".
        /// </summary>
        public string NameWithCount => $"{Name} ({Count})";

        public AddonAuthorRole Role
        {
            get => _role;
            set
            {
                // Only an actual change raises notifications, and it covers Role and both derived
                // flags.
                if (_role != value)
                {
                    _role = value;
                    OnPropertyChanged(nameof(Role));
                    OnPropertyChanged(nameof(IsGameMaster));
                    OnPropertyChanged(nameof(IsTeamMember));
                }
            }
        }

        public bool IsGameMaster => Role == AddonAuthorRole.GameMaster;
        public bool IsTeamMember => Role == AddonAuthorRole.Team;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
