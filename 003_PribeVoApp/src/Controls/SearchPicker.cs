/*
 * Keeps a filtered copy of ItemsSource in FilteredItems and the text of the current SelectedValue
 * in SelectedDisplayText, and Refresh recomputes both when the source, its contents, the search
 * text or the template change, and on each opening of the drop-down. The template parts are found
 * in OnApplyTemplate; without them the list is not filtered by any text and the keyboard and click
 * handlers have nothing to act on. Choosing an item, by Enter in the search box or the list or by
 * a click on a row, writes its value with SetCurrentValue so two-way bindings are kept, closes the
 * drop-down and returns focus to the picker. Items are matched to SelectedValue by Equals on the
 * value read through the type descriptor.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PribeVo.App.Controls;

/// <summary>
/// Drop-down picker for long lists (wilayas, communes, saved permits): a button shows the chosen
/// item, and its popup holds a search box over the items. An item's value is its Value property,
/// else its Id, else the item itself; its text is its Label property, else ToString(). Search
/// ignores case and accents. The look comes from the SearchPicker style in Themes/Generic.xaml,
/// whose parts are PickerButton, PART_SearchBox and PART_List.
/// </summary>
public sealed class SearchPicker : Control
{
    /// <summary>
    /// Changing the source moves the collection-change subscription from the old list to the new
    /// one and refilters; see OnItemsSourceChanged.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SearchPicker),
            new FrameworkPropertyMetadata(null, (d, e) => ((SearchPicker)d).OnItemsSourceChanged(e.OldValue, e.NewValue)));

    /// <summary>
    /// Binds two-way so a choice reaches the bound property; a change from either side only
    /// recomputes the display text and does not move the list highlight until the next Refresh.
    /// </summary>
    public static readonly DependencyProperty SelectedValueProperty =
        DependencyProperty.Register(nameof(SelectedValue), typeof(object), typeof(SearchPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SearchPicker)d).UpdateSelectedDisplayText()));

    /// <summary>
    /// Only opening has an effect: it clears the search and refilters. Closing leaves the search
    /// text as it was until the next opening.
    /// </summary>
    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(SearchPicker),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((SearchPicker)d).OnDropDownChanged((bool)e.NewValue)));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchPicker), new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty SearchPlaceholderProperty =
        DependencyProperty.Register(nameof(SearchPlaceholder), typeof(string), typeof(SearchPicker), new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(SearchPicker), new FrameworkPropertyMetadata(string.Empty));

    /// <summary>
    /// Read-only to users of the control; only UpdateSelectedDisplayText writes it, through this
    /// key.
    /// </summary>
    private static readonly DependencyPropertyKey SelectedDisplayTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(SelectedDisplayText), typeof(string), typeof(SearchPicker), new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty SelectedDisplayTextProperty = SelectedDisplayTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Starts as an empty array and is replaced by a new array on each Refresh rather than edited
    /// in place, so bindings see a new value every time.
    /// </summary>
    private static readonly DependencyPropertyKey FilteredItemsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FilteredItems), typeof(IReadOnlyList<object>), typeof(SearchPicker), new FrameworkPropertyMetadata(Array.Empty<object>()));

    public static readonly DependencyProperty FilteredItemsProperty = FilteredItemsPropertyKey.DependencyProperty;

    /// <summary>
    /// Defaults to true to match the empty default list; Refresh keeps it equal to FilteredItems
    /// being empty.
    /// </summary>
    private static readonly DependencyPropertyKey HasNoResultsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasNoResults), typeof(bool), typeof(SearchPicker), new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty HasNoResultsProperty = HasNoResultsPropertyKey.DependencyProperty;

    /// <summary>
    /// Template parts, null until OnApplyTemplate finds them or when the template lacks them, so
    /// every handler checks them before use.
    /// </summary>
    private TextBox? _searchBox;
    private ListBox? _list;

    static SearchPicker()
    {
        // Makes the control look up its default style by this type, which is where its template
        // comes from.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchPicker), new FrameworkPropertyMetadata(typeof(SearchPicker)));
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedValue
    {
        get => GetValue(SelectedValueProperty);
        set => SetValue(SelectedValueProperty, value);
    }

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string SearchPlaceholder
    {
        get => (string)GetValue(SearchPlaceholderProperty);
        set => SetValue(SearchPlaceholderProperty, value);
    }

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    /// <summary>Text of the selected item; empty when nothing in ItemsSource has SelectedValue.</summary>
    public string SelectedDisplayText => (string)GetValue(SelectedDisplayTextProperty);

    public IReadOnlyList<object> FilteredItems => (IReadOnlyList<object>)GetValue(FilteredItemsProperty);

    public bool HasNoResults => (bool)GetValue(HasNoResultsProperty);

    public override void OnApplyTemplate()
    {
        // Handlers are detached from the previous parts first, so a reapplied template neither
        // leaves old parts subscribed nor subscribes the same part twice.
        if (_searchBox is not null) _searchBox.TextChanged -= SearchBox_TextChanged;
        if (_searchBox is not null) _searchBox.PreviewKeyDown -= SearchBox_PreviewKeyDown;
        if (_list is not null) _list.PreviewMouseLeftButtonUp -= List_PreviewMouseLeftButtonUp;
        if (_list is not null) _list.PreviewKeyDown -= List_PreviewKeyDown;

        base.OnApplyTemplate();
        _searchBox = GetTemplateChild("PART_SearchBox") as TextBox;
        _list = GetTemplateChild("PART_List") as ListBox;

        if (_searchBox is not null) _searchBox.TextChanged += SearchBox_TextChanged;
        if (_searchBox is not null) _searchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
        if (_list is not null) _list.PreviewMouseLeftButtonUp += List_PreviewMouseLeftButtonUp;
        if (_list is not null) _list.PreviewKeyDown += List_PreviewKeyDown;
        // Refilters now that the search box and list exist, since earlier refreshes ran without
        // them.
        Refresh();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only while closed do Down, Enter or F4 open the drop-down; once it is open, keys go to
        // the search box and list handlers.
        if (!IsDropDownOpen && e.Key is Key.Down or Key.Enter or Key.F4)
        {
            SetCurrentValue(IsDropDownOpenProperty, true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Lists that change in place (the commune list follows the chosen wilaya) refresh the picker.
    /// </summary>
    private void OnItemsSourceChanged(object? oldValue, object? newValue)
    {
        // Only sources that raise collection changes are followed; a plain enumerable is read
        // again only when another trigger calls Refresh.
        if (oldValue is INotifyCollectionChanged oldCollection) oldCollection.CollectionChanged -= ItemsSource_CollectionChanged;
        if (newValue is INotifyCollectionChanged newCollection) newCollection.CollectionChanged += ItemsSource_CollectionChanged;
        Refresh();
    }

    private void ItemsSource_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Refresh();

    private void OnDropDownChanged(bool isOpen)
    {
        // Before the template is applied there is no search box to clear or focus, so opening
        // changes nothing but the property.
        if (_searchBox is null) return;
        if (isOpen)
        {
            // Each opening starts from the whole list, with the chosen item in view.
            _searchBox.Text = string.Empty;
            // Setting Text to empty raises TextChanged only when it held text, so this call also
            // covers an opening whose box was already empty.
            Refresh();
            // Focus is queued at Input priority instead of being set now, so it runs after the
            // opening has been processed.
            Dispatcher.BeginInvoke(() => _searchBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With no matches there is nothing to move to or choose, so Down and Enter are left to the
        // search box.
        if (_list is null || FilteredItems.Count == 0) return;
        if (e.Key == Key.Down)
        {
            // Moves one row down and stops at the last: with 3 matches and no highlight (-1), Down
            // goes to 0; from 2 it stays at 2.
            _list.SelectedIndex = Math.Min(_list.SelectedIndex + 1, FilteredItems.Count - 1);
            FocusSelectedListItem();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter in the search box takes the highlighted item, else the first match.
            Choose(_list.SelectedItem ?? FilteredItems[0]);
            e.Handled = true;
        }
    }

    private void List_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter with no highlighted row is left to the list's own handling.
        if (e.Key == Key.Enter && _list?.SelectedItem is { } item)
        {
            Choose(item);
            e.Handled = true;
        }
    }

    private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Finds the row that holds the clicked element, so a click on a row's text or padding
        // still chooses it; a click outside any row, such as on the scroll bar, chooses nothing.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(_list, source) is ListBoxItem { Content: { } item })
        {
            Choose(item);
        }
    }

    private void FocusSelectedListItem()
    {
        if (_list?.SelectedItem is null) return;
        // The row is scrolled into view first so its container exists before it is asked for
        // focus; a row that still has no container is not focused.
        _list.ScrollIntoView(_list.SelectedItem);
        (_list.ItemContainerGenerator.ContainerFromItem(_list.SelectedItem) as ListBoxItem)?.Focus();
    }

    private void Choose(object item)
    {
        // Stores the item's Value, Id or the item itself, so SelectedValue holds a key rather than
        // the item when the item has one.
        SetCurrentValue(SelectedValueProperty, ValueOf(item));
        SetCurrentValue(IsDropDownOpenProperty, false);
        // Focus returns to the picker so keyboard use continues after the popup closes.
        Focus();
    }

    private void Refresh()
    {
        // Copies the source to an array so it can be filtered and stored; a null source gives an
        // empty list.
        var items = ItemsSource?.Cast<object>().ToArray() ?? [];
        // Surrounding spaces are ignored, so a search of only spaces shows the whole list.
        var search = _searchBox?.Text.Trim() ?? string.Empty;
        var filtered = search.Length == 0
            ? items
            : items.Where(item => Matches(TextOf(item), search)).ToArray();
        SetValue(FilteredItemsPropertyKey, filtered);
        SetValue(HasNoResultsPropertyKey, filtered.Length == 0);
        if (_list is not null)
        {
            // Highlights the row whose value equals SelectedValue, or clears the highlight when
            // the chosen item is filtered out.
            _list.SelectedItem = filtered.FirstOrDefault(item => Equals(ValueOf(item), SelectedValue));
            if (_list.SelectedItem is not null) _list.ScrollIntoView(_list.SelectedItem);
        }

        UpdateSelectedDisplayText();
    }

    private void UpdateSelectedDisplayText()
    {
        // Searches the whole source, not the filtered list, so the button keeps its text while a
        // search hides the chosen item.
        var selected = ItemsSource?.Cast<object>().FirstOrDefault(item => Equals(ValueOf(item), SelectedValue));
        SetValue(SelectedDisplayTextPropertyKey, selected is null ? string.Empty : TextOf(selected));
    }

    /// <summary>
    /// Substring test under the invariant culture ignoring case, diacritics, kana type and width: a
    /// search of "setif" matches "Sétif".
    /// </summary>
    private static bool Matches(string text, string search) =>
        CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, search,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth) >= 0;

    /// <summary>
    /// A Value property wins over Id even when its value is null; the result is then null, with no
    /// fall-back to Id or the item.
    /// </summary>
    private static object? ValueOf(object item) =>
        Property(item, "Value") is { } value ? value.GetValue(item)
        : Property(item, "Id") is { } id ? id.GetValue(item)
        : item;

    /// <summary>
    /// A Label property holding null falls back to the item's own ToString.
    /// </summary>
    private static string TextOf(object item) =>
        (Property(item, "Label")?.GetValue(item) ?? item)?.ToString() ?? string.Empty;

    /// <summary>
    /// Reads the item's properties through the type descriptor, so a type without the named
    /// property gives null and the callers fall back.
    /// </summary>
    private static PropertyDescriptor? Property(object item, string name) =>
        TypeDescriptor.GetProperties(item)[name];
}
