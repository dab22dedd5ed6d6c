/*
 * Extension helpers for WPF elements that walk up and down the visual and logical trees, push
 * binding values, and close pending DataGrid edit transactions. FindVisualChildren is the main
 * downward walk: it merges visual and logical children without duplicates. TryFindVisualChild,
 * EndDataGridEdits and the source pass of UpdateBindings all build on it. UpdateBindings also uses
 * EnumerateVisualDescendants, which follows only the visual tree, to refresh each local binding.
 * No state is kept between calls, so each walk reads the trees as they are at that moment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using JetBrains.Annotations;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Services;

namespace OblaRo.Extensions;

public static class DependencyObjectExtensions
{
    /// <summary>
    /// The wait runs on a thread-pool thread, and then Dispatcher.Invoke runs the action
    /// synchronously on the element's thread. The returned task therefore completes only after the
    /// action has finished, and it faults if the action throws.
    /// </summary>
    public static Task InvokeDelayed(
        this DependencyObject d, Action action, int delayMilliseconds = 100)
    {
        return Task.Run(async () =>
        {
            await Task.Delay(delayMilliseconds);
            d.Dispatcher.Invoke(action);
        });
    }

    public static T? FindVisualAncestor<T>(
        this DependencyObject? current, bool followTemplatedParents)
        where T : DependencyObject?
    {
        return FindVisualAncestor<T>(current, null, followTemplatedParents);
    }

    /// <summary>
    /// The walk starts at current itself, so current is returned when it is a T that passes the
    /// predicate.
    /// </summary>
    public static T? FindVisualAncestor<T>(
        this DependencyObject? current,
        Func<T, bool>? predicate = null,
        bool followTemplatedParents = false)
        where T : DependencyObject?
    {
        predicate ??= _ => true;

        var currentCandidate = current;
        while (currentCandidate != null)
        {
            if (currentCandidate is T target && predicate(target))
                return target;

            // The logical parent of a FrameworkElement or FrameworkContentElement is used first,
            // and the visual parent only when there is no logical parent.
            var nextCandidate
                = (currentCandidate as FrameworkElement)?.Parent
                  ?? (currentCandidate as FrameworkContentElement)?.Parent
                  ?? VisualTreeHelper.GetParent(currentCandidate);

            // When both lookups give null, the walk can still climb out of a control template
            // through TemplatedParent if followTemplatedParents is set; otherwise a null ends the
            // loop.
            if (nextCandidate == null && followTemplatedParents
                                      && currentCandidate is FrameworkElement fe)
                currentCandidate = fe.TemplatedParent;
            else
                currentCandidate = nextCandidate;
        }

        return null;
    }

    public static bool TryFindVisualChild<T>(
        this DependencyObject? parent, out T? foundChild)
        where T : DependencyObject?
    {
        return parent.TryFindVisualChild(child => true, out foundChild);
    }

    public static bool TryFindVisualChild<T>(
        this DependencyObject? parent, Func<T, bool> predicate, out T? foundChild)
        where T : DependencyObject?
    {
        foundChild = null;
        if (parent == null)
            return false;

        // All matches are collected, and the first one in the depth-first, visual-before-logical
        // order of FindVisualChildren is returned.
        var children = parent.FindVisualChildren(predicate).ToList();
        if (children.Count == 0)
            return false;

        foundChild = children.First();
        return true;
    }

    public static IEnumerable<T> FindVisualChildren<T>(
        this DependencyObject? parent,
        Func<T, bool>? predicate = null,
        bool descendIntoMatches = true)
        where T : DependencyObject?
    {
        // Visual children are gathered first, then any logical children not already in the list,
        // so an object that is in both trees is visited once, at its visual position.
        var dependencyObjects = new List<DependencyObject?>();
        predicate ??= _ => true;

        // VisualTreeHelper accepts only Visual or Visual3D, so any other object contributes only
        // its logical children.
        if (parent is Visual or Visual3D)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                dependencyObjects.Add(VisualTreeHelper.GetChild(parent, i));
            }
        }

        foreach (var logicalChild in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if(!dependencyObjects.Contains(logicalChild))
                dependencyObjects.Add(logicalChild);
        }

        foreach (var child in dependencyObjects)
        {
            // A match is yielded before its own descendants. With descendIntoMatches false, its
            // subtree is skipped, so matches nested inside it are not returned, but children that
            // do not match are always searched.
            if (child is T childAsT && predicate(childAsT))
            {
                yield return childAsT;

                if (!descendIntoMatches)
                    continue;
            }

            foreach (var match in FindVisualChildren(child, predicate, descendIntoMatches))
                yield return match;
        }
    }

    public static void EndDataGridEdits([CanBeNull] this DependencyObject? root)
    {
        if (root == null)
            return;

        // A DataGrid root handles only itself. Otherwise only the outermost grids below root are
        // found, because descendIntoMatches is false, and grids nested inside them are left alone.
        var grids = root is DataGrid directGrid
            ? [directGrid]
            : root.FindVisualChildren<DataGrid>(descendIntoMatches: false);
        foreach (var grid in grids)
            EndDataGridEdits(grid);
    }

    private static void EndDataGridEdits(DataGrid grid)
    {
        IEditableCollectionView view = grid.Items;
        if (view == null || !HasTransaction(view))
            return;

        Log.Info($"Ending the {(view.IsAddingNew ? "AddNew" : "EditItem")} transaction of {nameof(DataGrid)} '{grid.Name}' before its view goes away.");
        try
        {
            // The grid first tries to commit the row. If the commit returns false, for example
            // because validation fails, the row edit is cancelled instead. Exceptions are logged
            // and not rethrown.
            if (!grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
                grid.CancelEdit(DataGridEditingUnit.Row);
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }

        // If the grid-level commit or cancel threw or left the view still adding or editing, the
        // view's own transaction is ended directly.
        if (HasTransaction(view))
            EndTransaction(view);
    }

    private static bool HasTransaction(System.ComponentModel.IEditableCollectionView view)
        => view.IsEditingItem || view.IsAddingNew;

    /// <summary>
    /// An add-new transaction is ended before an edit transaction. A commit that throws is logged
    /// and followed by a cancel if the transaction is still open, and the outer catch logs anything
    /// the cancel throws.
    /// </summary>
    private static void EndTransaction(System.ComponentModel.IEditableCollectionView view)
    {
        try
        {
            if (view.IsAddingNew)
            {
                try { view.CommitNew(); }
                catch (Exception ex)
                {
                    Log.Handle(ex);
                    if (view.IsAddingNew)
                        view.CancelNew();
                }
            }
            else if (view.IsEditingItem)
            {
                try { view.CommitEdit(); }
                catch (Exception ex)
                {
                    Log.Handle(ex);
                    if (view.IsEditingItem)
                        view.CancelEdit();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    public static IEnumerable<DependencyObject> EnumerateVisualChildren(
        this DependencyObject dependencyObject)
    {
        // Only visual children are returned, unlike FindVisualChildren, which also includes
        // logical children.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
        {
            yield return VisualTreeHelper.GetChild(dependencyObject, i);
        }
    }

    /// <summary>
    /// Pre-order: the starting object is yielded first, then each child subtree in full.
    /// </summary>
    public static IEnumerable<DependencyObject> EnumerateVisualDescendants(
        this DependencyObject dependencyObject)
    {
        yield return dependencyObject;

        foreach (var child in dependencyObject.EnumerateVisualChildren())
        {
            foreach (var descendant in child.EnumerateVisualDescendants())
                yield return descendant;
        }
    }

    public static void UpdateBindingSources([CanBeNull] this DependencyObject? dependencyObject)
        => dependencyObject.UpdateBindings(BindingUpdateDirection.TowardsSources);

    public static void UpdateBindingTargets([CanBeNull] this DependencyObject? dependencyObject)
        => dependencyObject.UpdateBindings(BindingUpdateDirection.TowardsTargets);

    public static void UpdateBindings(
        [CanBeNull] this DependencyObject? dependencyObject,
        BindingUpdateDirection direction = BindingUpdateDirection.Both)
    {
        // The enum maps to two negated flags. TowardsSources gives doNotUpdateSources false and
        // doNotUpdateTargets true, Both clears both flags, and any other value sets both, so
        // nothing is updated.
        bool doNotUpdateSources = direction is not (BindingUpdateDirection.TowardsSources or BindingUpdateDirection.Both);
        bool doNotUpdateTargets = direction is not (BindingUpdateDirection.TowardsTargets or BindingUpdateDirection.Both);

        dependencyObject.UpdateBindings(doNotUpdateSources, doNotUpdateTargets);
    }

    /// <summary>
    /// There are two passes. The first pushes TextBox.Text through the combined visual and logical
    /// walk, which also reaches TextBoxes found only logically. The second visits every visual
    /// descendant, so a TextBox reached by both walks has its source updated twice.
    /// </summary>
    private static void UpdateBindings(
        [CanBeNull] this DependencyObject? dependencyObject,
        bool doNotUpdateSources = false,
        bool doNotUpdateTargets = false)
    {
        if (!doNotUpdateSources)
        {
            var textBoxes = dependencyObject.FindVisualChildren<TextBox>();
            foreach (var textBox in textBoxes)
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        foreach (var dependentObject in dependencyObject.EnumerateVisualDescendants())
        {
            // Only locally set values are enumerated, so a binding applied only through a style or
            // template setter is not visited.
            var properties = dependentObject.GetLocalValueEnumerator();
            while (properties.MoveNext())
            {
                var bindingExpr
                    = BindingOperations.GetBindingExpressionBase(dependentObject, properties.Current.Property);

                if (bindingExpr != null)
                {
                    // Sources are updated before targets, so with Both the target refresh reads
                    // back the value that was just written to the source.
                    if(!doNotUpdateSources)
                        bindingExpr.UpdateSource();

                    if(!doNotUpdateTargets)
                        bindingExpr.UpdateTarget();
                }
            }
        }
    }

    /// <summary>
    /// Each window in application.Windows has its binding sources updated in turn.
    /// </summary>
    public static void UpdateBindingSources([CanBeNull] this System.Windows.Application? application)
    {
        foreach (Window window in application.Windows)
            window.UpdateBindingSources();
    }

    public static void UpdateBindingTargets([CanBeNull] this System.Windows.Application? application)
    {
        foreach (Window window in application.Windows)
            window.UpdateBindingTargets();
    }
}
