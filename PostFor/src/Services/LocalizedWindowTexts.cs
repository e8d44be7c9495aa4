using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PostFor.Services;

/// <summary>
/// The WPF side of AppLocalizationService: it records each element's Spanish text and writes the
/// translation. Covered: Window.Title, TextBlock and Run text, string Content, string Header
/// (tabs, group boxes, menus, DataGrid columns) and string ToolTip. Data-bound values, style and
/// trigger values, text box input and ComboBoxItem content (read by the code as filter and profile
/// keys) are left alone, and so are containers generated for data items.
/// </summary>
internal static class LocalizedWindowTexts
{
    private sealed class TextRecord
    {
        public required string Original { get; set; }
        public string Written { get; set; } = "";
    }

    private static readonly object Sync = new();
    private static readonly List<WeakReference<Window>> Windows = [];
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, TextRecord>> Records = new();
    private static readonly ConditionalWeakTable<ItemContainerGenerator, object> HookedGenerators = new();
    private static readonly ConditionalWeakTable<DependencyObject, object> SeenContainers = new();
    private static AppLocalizationService? _localization;

    public static void Attach(AppLocalizationService localization, Window window)
    {
        lock (Sync)
        {
            _localization = localization;
            Windows.RemoveAll(reference => !reference.TryGetTarget(out var target) || ReferenceEquals(target, window));
            Windows.Add(new WeakReference<Window>(window));
        }

        window.Closed += (_, _) =>
        {
            lock (Sync) Windows.RemoveAll(reference => !reference.TryGetTarget(out var target) || ReferenceEquals(target, window));
        };
        ApplyTree(localization, window);
        // Templates are applied at first layout, so their texts are reached once the window is
        // loaded.
        if (!window.IsLoaded) window.Loaded += (_, _) => ApplyTree(Localization(localization), window);
    }

    public static void ReapplyAll(AppLocalizationService localization)
    {
        List<Window> windows;
        lock (Sync)
        {
            _localization = localization;
            windows = Windows.Select(reference => reference.TryGetTarget(out var target) ? target : null).OfType<Window>().ToList();
        }

        foreach (var window in windows)
        {
            if (window.Dispatcher.CheckAccess()) ApplyTree(localization, window);
            else window.Dispatcher.BeginInvoke(() => ApplyTree(localization, window));
        }
    }

    public static bool MatchesOriginal(FrameworkElement element, string originalText)
    {
        var property = element switch
        {
            HeaderedContentControl => HeaderedContentControl.HeaderProperty,
            HeaderedItemsControl => HeaderedItemsControl.HeaderProperty,
            ContentControl => ContentControl.ContentProperty,
            TextBlock => TextBlock.TextProperty,
            _ => null
        };
        if (property is null) return false;

        var current = element.GetValue(property)?.ToString() ?? "";
        // A text the code replaced after translation is compared as it is now.
        if (Records.TryGetValue(element, out var records) &&
            records.TryGetValue(property, out var record) &&
            string.Equals(current, record.Written, StringComparison.Ordinal))
        {
            return string.Equals(record.Original, originalText, StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(current, originalText, StringComparison.OrdinalIgnoreCase);
    }

    private static AppLocalizationService Localization(AppLocalizationService fallback)
    {
        lock (Sync) return _localization ?? fallback;
    }

    /// <summary>
    /// Rows and items generated after the window loaded (data arriving, scrolling) carry template
    /// texts too; each new container is translated once it is laid out.
    /// </summary>
    private static void HookGenerator(AppLocalizationService localization, ItemsControl items)
    {
        var generator = items.ItemContainerGenerator;
        lock (Sync)
        {
            if (HookedGenerators.TryGetValue(generator, out _)) return;
            HookedGenerators.Add(generator, new object());
        }

        generator.StatusChanged += (_, _) =>
        {
            if (generator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) return;
            for (var index = 0; index < items.Items.Count; index++)
            {
                if (generator.ContainerFromIndex(index) is not FrameworkElement container) continue;
                lock (Sync)
                {
                    if (SeenContainers.TryGetValue(container, out _)) continue;
                    SeenContainers.Add(container, new object());
                }
                if (container.IsLoaded) ApplySubtree(Localization(localization), container);
                else container.Loaded += (_, _) => ApplySubtree(Localization(localization), container);
            }
        };
    }

    private static void ApplySubtree(AppLocalizationService localization, DependencyObject root)
        => WalkVisual(localization, root, new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));

    /// <summary>
    /// The logical tree covers every tab's content, selected or not; the visual tree adds what
    /// templates generated.
    /// </summary>
    private static void ApplyTree(AppLocalizationService localization, Window window)
    {
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        WalkLogical(localization, window, visited);
        WalkVisual(localization, window, visited);
    }

    private static void WalkLogical(AppLocalizationService localization, DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node)) return;
        ApplyElement(localization, node);
        if (node is ItemsControl items) HookGenerator(localization, items);
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            WalkLogical(localization, child, visited);
    }

    private static void WalkVisual(AppLocalizationService localization, DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (visited.Add(node))
        {
            ApplyElement(localization, node);
            if (node is ItemsControl items) HookGenerator(localization, items);
        }
        if (node is not (Visual or Visual3D)) return;
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
            WalkVisual(localization, VisualTreeHelper.GetChild(node, index), visited);
    }

    private static void ApplyElement(AppLocalizationService localization, DependencyObject node)
    {
        switch (node)
        {
            case Window window:
                Apply(localization, window, Window.TitleProperty);
                break;
            case TextBlock textBlock:
                // A TextBlock made of several inlines keeps its formatting: its runs are
                // translated one by one instead.
                if (textBlock.Inlines.Count <= 1) Apply(localization, textBlock, TextBlock.TextProperty);
                break;
            case Run run:
                if (run.Parent is not TextBlock { Inlines.Count: <= 1 }) Apply(localization, run, Run.TextProperty);
                break;
            case ComboBoxItem:
                break;
            case HeaderedContentControl headered when !IsDataItemContainer(headered):
                Apply(localization, headered, HeaderedContentControl.HeaderProperty);
                Apply(localization, headered, ContentControl.ContentProperty);
                break;
            case HeaderedItemsControl headeredItems when !IsDataItemContainer(headeredItems):
                Apply(localization, headeredItems, HeaderedItemsControl.HeaderProperty);
                break;
            case ContentControl content when !IsDataItemContainer(content):
                Apply(localization, content, ContentControl.ContentProperty);
                break;
            case DataGrid grid:
                foreach (var column in grid.Columns) Apply(localization, column, DataGridColumn.HeaderProperty);
                break;
        }

        if (node is FrameworkElement element) Apply(localization, element, FrameworkElement.ToolTipProperty);
    }

    /// <summary>
    /// A ListBoxItem or TabItem generated for an ItemsSource entry shows data, not a UI text.
    /// </summary>
    private static bool IsDataItemContainer(DependencyObject container)
        => ItemsControl.ItemsControlFromItemContainer(container) is { } owner &&
           !ReferenceEquals(owner.ItemContainerGenerator.ItemFromContainer(container), container);

    /// <summary>
    /// The Spanish original is recorded once. When the current text is no longer the one written
    /// here, the code has set a new text since, and that becomes the original: a code-set status
    /// is never reverted to a stale text on a language change.
    /// </summary>
    private static void Apply(AppLocalizationService localization, DependencyObject target, DependencyProperty property)
    {
        if (BindingOperations.IsDataBound(target, property)) return;
        // Only texts written on the element (or in its template) are translated. A local value
        // written over a style or trigger value, such as the catalog buttons' "Detalles" and
        // "Instalar", would stop the triggers from switching it.
        var valueSource = DependencyPropertyHelper.GetValueSource(target, property);
        if (valueSource.IsExpression || valueSource.BaseValueSource is not (BaseValueSource.Local or BaseValueSource.ParentTemplate)) return;
        if (target.GetValue(property) is not string current || string.IsNullOrWhiteSpace(current)) return;

        var records = Records.GetOrCreateValue(target);
        if (!records.TryGetValue(property, out var record) || !string.Equals(current, record.Written, StringComparison.Ordinal))
        {
            record = new TextRecord { Original = current };
            records[property] = record;
        }

        var translated = localization.Translate(record.Original);
        record.Written = translated;
        if (!string.Equals(current, translated, StringComparison.Ordinal)) target.SetValue(property, translated);
    }
}
