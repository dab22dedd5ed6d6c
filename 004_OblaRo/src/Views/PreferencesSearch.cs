using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;

namespace OblaRo.Views;

/// <summary>
/// Loose keys (attached behavior properties) that let
/// <see cref="OblaRo.ViewModels.Preferences.PreferencesPaneSearchProjector"/> address live preference
/// elements: a multi-editor grid cell as (list key + <see cref="RowKeySeparator"/> + row search key),
/// a wrap-only cell by its own key, or a whole glossary-only element as <see cref="PaneKeyProperty"/>
/// plus <see cref="SectionKeyProperty"/>. Section keys match the paging/mini-map chips.
/// </summary>
public static class PreferencesSearch
{
    /// <summary>
    /// Splits a row key into list key and row part at the first occurrence; a list key must not
    /// contain it.
    /// </summary>
    public const char RowKeySeparator = '/';

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(PreferencesSearch));

    public static readonly DependencyProperty PaneKeyProperty =
        DependencyProperty.RegisterAttached("PaneKey", typeof(string), typeof(PreferencesSearch));

    public static readonly DependencyProperty SectionKeyProperty =
        DependencyProperty.RegisterAttached("SectionKey", typeof(string), typeof(PreferencesSearch));

    /// <summary>Set (True/False) only on search-projection clone children; drives the no-match grouping style.</summary>
    public static readonly DependencyProperty HasMatchesProperty =
        DependencyProperty.RegisterAttached("HasMatches", typeof(bool), typeof(PreferencesSearch), new PropertyMetadata(false));

    public static string? GetKey(DependencyObject element) => (string?)element.GetValue(KeyProperty);
    public static void SetKey(DependencyObject element, string? value) => element.SetValue(KeyProperty, value);
    public static string? GetPaneKey(DependencyObject element) => (string?)element.GetValue(PaneKeyProperty);
    public static void SetPaneKey(DependencyObject element, string? value) => element.SetValue(PaneKeyProperty, value);
    public static string? GetSectionKey(DependencyObject element) => (string?)element.GetValue(SectionKeyProperty);
    public static void SetSectionKey(DependencyObject element, string? value) => element.SetValue(SectionKeyProperty, value);
    public static bool GetHasMatches(DependencyObject element) => (bool)element.GetValue(HasMatchesProperty);
    public static void SetHasMatches(DependencyObject element, bool value) => element.SetValue(HasMatchesProperty, value);

    /// <summary>
    /// Elements that carry a <see cref="KeyProperty"/>, each with the nearest ancestor GroupBox
    /// (the preference section), in visual-tree order.
    /// </summary>
    public static IReadOnlyDictionary<string, (FrameworkElement Element, GroupBox? Section)> CollectKeyedElements(DependencyObject root)
    {
        var map = new Dictionary<string, (FrameworkElement, GroupBox?)>();
        Collect(root, section: null, map);
        return map;

        // A section is the innermost enclosing GroupBox; nested group boxes override their parent
        // for their own subtree.
        static void Collect(DependencyObject node, GroupBox? section, Dictionary<string, (FrameworkElement, GroupBox?)> map)
        {
            if (node is GroupBox groupBox)
            {
                section = groupBox;
            }

            if (node is FrameworkElement element && GetKey(element) is { Length: > 0 } key)
            {
                // On a duplicate key the first one in tree order wins.
                map.TryAdd(key, (element, section));
            }

            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                Collect(child, section, map);
            }
        }
    }

    /// <summary>The list key of a cell key, or null when the key isn't a multi-editor row key.</summary>
    public static string? ListKeyOf(string key)
    {
        // Any key containing the separator is treated as a row key.
        var separator = key.IndexOf(RowKeySeparator);
        return separator >= 0 ? key.Substring(0, separator) : null;
    }

    /// <summary>
    /// Row element for a row key in a list's live ItemsControl. Only containers that are currently
    /// generated (i.e. laid out) are ever returned, so reveal after <c>UpdateLayout</c>.
    /// </summary>
    public static FrameworkElement? FindRow(DependencyObject root, string key)
    {
        var listKey = ListKeyOf(key);
        if (listKey is null || FindByKey(root, listKey) is not ItemsControl list)
        {
            return null;
        }

        // ContainerFromItem returns null for virtualized items that have no container yet, so
        // those rows are skipped.
        foreach (var item in list.Items)
        {
            // The row container must carry the full row key itself; matching on the item alone is
            // not enough.
            if (list.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement row && GetKey(row) == key)
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>The live element for either a wrap-cell key or a list-row key (reveal-time resolution).</summary>
    public static FrameworkElement? Resolve(DependencyObject root, string key)
        => FindByKey(root, key) ?? FindRow(root, key);

    /// <summary>
    /// The pane section element carrying a <see cref="SectionKeyProperty"/> equal to
    /// <paramref name="sectionKey"/> — whole glossary-only elements the search projection reveals by pane + section.
    /// </summary>
    public static FrameworkElement? FindSection(DependencyObject root, string sectionKey)
    {
        // Depth-first; the first match in tree order is returned, including the root itself.
        if (root is FrameworkElement element && GetSectionKey(element) == sectionKey)
        {
            return element;
        }

        return LogicalTreeHelper.GetChildren(root)
            .OfType<DependencyObject>()
            .Select(child => FindSection(child, sectionKey))
            .FirstOrDefault(found => found is not null);
    }

    /// <summary>
    /// Distinct section elements carrying a <see cref="SectionKeyProperty"/>, in visual-tree order —
    /// the paging order used by the Prev/Next search. Wrap sections resolve via
    /// <see cref="FindByKey"/>; glossary-only sections via <see cref="FindSection"/>.
    /// </summary>
    public static IReadOnlyList<(string Key, FrameworkElement Element)> CollectSections(DependencyObject root)
    {
        var list = new List<(string, FrameworkElement)>();
        var seen = new HashSet<string>();

        void Collect(DependencyObject node)
        {
            // seen keeps only the first element for each section key, so the paging order follows
            // first appearance.
            if (node is FrameworkElement element && GetSectionKey(element) is { Length: > 0 } key && seen.Add(key))
            {
                list.Add((key, element));
            }

            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                Collect(child);
            }
        }

        Collect(root);

        return list;
    }

    /// <summary>Element with the given key in the live tree, or null if none is currently generated.</summary>
    public static FrameworkElement? FindByKey(DependencyObject root, string key)
    {
        // Logical-tree search, so keys set inside templates or generated containers are not found
        // here; FindRow covers list rows.
        if (root is FrameworkElement element && GetKey(element) == key)
        {
            return element;
        }

        return LogicalTreeHelper.GetChildren(root)
            .OfType<DependencyObject>()
            .Select(child => FindByKey(child, key))
            .FirstOrDefault(found => found is not null);
    }
}
