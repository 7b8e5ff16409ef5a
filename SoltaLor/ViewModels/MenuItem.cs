/*
 * A bindable navigation menu entry that raises PropertyChanged for its own state and also for
 * derived values (AvailabilityOpacity, HasSubItems, SubItemsHeight, ToggleIconTransform) when
 * their inputs change. Children nest as further MenuItem instances in an observable collection.
 * The item subscribes to that collection, so adding or removing children refreshes the count-based
 * values without replacing the list. The expansion flag drives both the rotation of the toggle
 * icon and the computed height of the child list. Badge state such as the update count, the
 * legal-update marker and the promo text sits beside it for a view to show.
 */
using System;
using DnsClient;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Media;
using System.Text.Json;
using Avalonia.Styling;
using System.Net.Http;
using IniParser.Model;
using IniParser.Parser;
using Avalonia.Controls;
using System.Text.Json.Nodes;
using SoltaLor.Services;
using Avalonia.Media.Transformation;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;

namespace SoltaLor.ViewModels;

public class MenuItem : INotifyPropertyChanged
{
    public string Name { get; set; }
    public string IconValue { get; set; }
    public bool RequiresInternet { get; set; } // Marks menu items that need internet
    
    /// <summary>
    /// Items start available, so AvailabilityOpacity is 1.0 until something sets this to false.
    /// </summary>
    private bool _isAvailable = true;
    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            if (_isAvailable != value)
            {
                _isAvailable = value;
                OnPropertyChanged(nameof(IsAvailable));
                // AvailabilityOpacity has no setter and is computed from IsAvailable, so it must
                // be announced here or bindings to it keep the old value.
                OnPropertyChanged(nameof(AvailabilityOpacity));
            }
        }
    }
    
    private string _availabilityToolTip;
    public string AvailabilityToolTip
    {
        get => _availabilityToolTip;
        set
        {
            if (_availabilityToolTip != value)
            {
                _availabilityToolTip = value;
                OnPropertyChanged(nameof(AvailabilityToolTip));
            }
        }
    }
    
    /// <summary>
    /// Unavailable items are drawn at 0.48 opacity and available ones at full opacity.
    /// </summary>
    public double AvailabilityOpacity => IsAvailable ? 1.0 : 0.48;
    
    private ObservableCollection<MenuItem> _subItems;
    public ObservableCollection<MenuItem> SubItems
    {
        get => _subItems;
        set
        {
            if (_subItems != value)
            {
                if (_subItems != null)
                {
                    // Unhook the old collection first, or it would keep a handler into this item
                    // and still trigger its notifications after being replaced.
                    _subItems.CollectionChanged -= SubItems_CollectionChanged;
                }
                _subItems = value;
                if (_subItems != null)
                {
                    // Subscribing means adds and removes inside the collection, not only replacing
                    // it, refresh HasSubItems and SubItemsHeight.
                    _subItems.CollectionChanged += SubItems_CollectionChanged;
                }
                OnPropertyChanged(nameof(SubItems));
                // Both values depend on the collection, so they are re-announced on every
                // replacement, including a replacement with null.
                OnPropertyChanged(nameof(HasSubItems));
                OnPropertyChanged(nameof(SubItemsHeight));
            }
        }
    }
    
    private void SubItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Logs each change with its action and the resulting count. A null collection reports 0.
        Console.WriteLine($"[MENU] SubItems collection changed for '{Name}'. Action: {e.Action}, Count: {SubItems?.Count ?? 0}");
        OnPropertyChanged(nameof(HasSubItems));
        OnPropertyChanged(nameof(SubItemsHeight));
    }
    public string Link { get; set; }
    public Type ViewType { get; set; }
    /// <summary>
    /// False for both a null and an empty collection, so an item with an empty list behaves like a
    /// leaf.
    /// </summary>
    public bool HasSubItems => SubItems != null && SubItems.Count > 0;
    /// <summary>
    /// The &amp;&amp; binds before ?:, so the height is nonzero only when the item is expanded and
    /// has a list. Each child counts as 32, so three children give 96.
    /// </summary>
    public double SubItemsHeight => IsSubItemsVisible && SubItems != null ? SubItems.Count * 32 : 0;
    public IBrush BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            // There is no equality check here, so assigning the same brush still raises a
            // notification. The promo and countdown setters below behave the same way.
            _backgroundColor = value;
            OnPropertyChanged(nameof(BackgroundColor));
        }
    }

    private string _promoValueText;
    public string PromoValueText
    {
        get => _promoValueText;
        set
        {
            _promoValueText = value;
            OnPropertyChanged(nameof(PromoValueText));
        }
    }

    private string _countdownText;
    public string CountdownText
    {
        get => _countdownText;
        set
        {
            _countdownText = value;
            OnPropertyChanged(nameof(CountdownText));
        }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private int _updateCount; 
    public int UpdateCount
    {
        get => _updateCount;
        set
        {
            if (_updateCount != value)
            {
                _updateCount = value;
                // Any count above zero shows the badge, and zero or a negative count hides it. The
                // assignment goes through the property setter, which notifies if the flag actually
                // changes.
                IsUpdateCountVisible = _updateCount > 0; // Automatically show/hide based on count
                OnPropertyChanged(nameof(UpdateCount));
                OnPropertyChanged(nameof(IsUpdateCountVisible));
            }
        }
    }

    private bool _isUpdateCountVisible;
    /// <summary>
    /// This can also be set directly, but the next UpdateCount change overwrites it.
    /// </summary>
    public bool IsUpdateCountVisible
    {
        get => _isUpdateCountVisible;
        set
        {
            if (_isUpdateCountVisible != value)
            {
                _isUpdateCountVisible = value;
                OnPropertyChanged(nameof(IsUpdateCountVisible));
            }
        }
    }
    
    /// <summary>
    /// Both transforms are parsed once and shared by all items. Expanded turns the toggle icon 180
    /// degrees, and collapsed leaves it at 0.
    /// </summary>
    private static readonly TransformOperations ToggleCollapsedTransform = TransformOperations.Parse("rotate(0deg)");
    private static readonly TransformOperations ToggleExpandedTransform = TransformOperations.Parse("rotate(180deg)");

    public ITransform ToggleIconTransform => IsSubItemsVisible
        ? ToggleExpandedTransform
        : ToggleCollapsedTransform;

    private bool _isSubItemsVisible;
    public bool IsSubItemsVisible
    {
        get => _isSubItemsVisible;
        set
        {
            if (_isSubItemsVisible != value)
            {
                _isSubItemsVisible = value;
                OnPropertyChanged(nameof(IsSubItemsVisible));
                // ToggleIconTransform and SubItemsHeight are derived from this flag, so both are
                // re-announced whenever it flips.
                OnPropertyChanged(nameof(ToggleIconTransform));
                OnPropertyChanged(nameof(SubItemsHeight));
            }
            
        }
    }

    private double _subItemsHeight;
    
    /// <summary>
    /// The default background is a transparent solid brush, so an item shows no fill until a brush
    /// is assigned.
    /// </summary>
    private IBrush _backgroundColor = new SolidColorBrush(Colors.Transparent, 1);

    /// <summary>
    /// Raises PropertyChanged with the given name and does nothing when no handler is attached. It
    /// is virtual, so a subclass can override it to change how notifications are raised.
    /// </summary>
    public virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private int _promoValue;

    public int PromoValue
    {
        get => _promoValue;
        set
        {
            _promoValue = value;
            OnPropertyChanged(nameof(PromoValue));
        }
    }
    
    /// <summary>
    /// Unlike the promo properties around it, this raises no change notification, so changing it
    /// does not update bindings by itself.
    /// </summary>
    public DateTime PromoEndDateUtc { get; set; }

    // for legal updates
    private bool _hasLegalUpdates;
    public bool HasLegalUpdates
    {
        get => _hasLegalUpdates;
        set
        {
            _hasLegalUpdates = value;
            // True sets the solid-circle icon class and false clears it to null, so a view can
            // show the marker only while updates exist.
            UpdateIconValue = value ? "fa-solid fa-circle" : null;
            OnPropertyChanged(nameof(HasLegalUpdates));
            OnPropertyChanged(nameof(UpdateIconValue));
        }
    }

    private string _updateIconValue;
    /// <summary>
    /// This can be set directly, but the next HasLegalUpdates assignment replaces the value.
    /// </summary>
    public string UpdateIconValue
    {
        get => _updateIconValue;
        set
        {
            _updateIconValue = value;
            OnPropertyChanged(nameof(UpdateIconValue));
        }
    }
}
