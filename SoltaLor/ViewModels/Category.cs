/*
 * Describes one addon category for filtering, with a count-bearing display name, an icon class
 * chosen from the id, and a selection flag; CategoryComparer lets collections treat categories
 * with the same Id as equal.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// Represents an addon category
    /// </summary>
    public class Category : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Name { get; set; }

        private int _count;
        public int Count
        {
            get => _count;
            set
            {
                _count = value;
                OnPropertyChanged(nameof(Count));
                OnPropertyChanged(nameof(NameWithCount));
            }
        }

        /// <summary>
        /// A Name of "Maps" with Count 12 reads "Maps (12)"; the Count setter notifies this text.
        /// </summary>
        public string NameWithCount => $"{Name} ({Count})";
        
        /// <summary>
        /// Gets the appropriate icon class for this category based on its ID
        /// </summary>
        public string Icon 
        {
            // Computed on each read: each listed id maps to a fixed icon class string, and every
            // other id, including 0, falls back to the tags icon. Changing Id raises no
            // notification for Icon.
            get 
            {
                // Map category IDs to appropriate FontAwesome icons
                return Id switch
                {
                    4784 => "fa-solid fa-grip",
                    4785 => "fa-solid fa-palette",
                    4786 => "fa-solid fa-coins",
                    4787 => "fa-solid fa-bag-shopping",
                    4788 => "fa-solid fa-comments",
                    4789 => "fa-solid fa-hammer",
                    4790 => "fa-solid fa-code",
                    4791 => "fa-solid fa-book",
                    4792 => "fa-solid fa-map",
                    4793 => "fa-solid fa-gamepad",
                    4794 => "fa-solid fa-puzzle-piece",
                    4795 => "fa-solid fa-shield-halved",
                    4796 => "fa-solid fa-scroll",
                    4797 => "fa-solid fa-comment-dots",
                    4798 => "fa-solid fa-users",
                    4799 => "fa-solid fa-gauge-high",
                    4800 => "fa-solid fa-video",
                    _ => "fa-solid fa-tags"                     // Default for unknown categories
                };
            }
        }
        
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
    
    /// <summary>
    /// Helper class to compare categories by ID
    /// </summary>
    public class CategoryComparer : IEqualityComparer<Category>
    {
        /// <summary>
        /// Only Id is compared, so two instances with different names but the same Id count as
        /// equal, for example in Distinct or a HashSet.
        /// </summary>
        public bool Equals(Category? x, Category? y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(Category obj)
        {
            // Hashes the Id alone, matching Equals, so equal categories land in the same bucket.
            return obj.Id.GetHashCode();
        }
    }
}
