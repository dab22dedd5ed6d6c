/*
 * Helpers for WPF element trees: a delayed dispatcher call, searches up and down the tree, lazy
 * walks of the visual tree, and forced refresh of data bindings. The upward search prefers logical
 * parents over visual ones and can hop from a template part to its templated parent. The downward
 * search merges each node's visual and logical children and walks them depth first, yielding a
 * parent before its descendants; the Try methods rest on it. The binding helpers use both walks:
 * TextBox Text bindings are found through the merged tree, other local bindings only through the
 * visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace OblaRo.Windows.Extensions
{
    public static class DependencyObjectExtensions
    {
        #region Methods

        #region InvokeDelayed
        /// <summary>
        /// Invokes the specified action on the current dispatcher after some time.
        /// </summary>
        /// <param name="d">The object.</param>
        /// <param name="action">The action.</param>
        /// <param name="delayMilliseconds">The delay in milliseconds.</param>
        public static Task InvokeDelayed(this DependencyObject d, Action action, int delayMilliseconds = 100)
        {
            // The delay runs on a thread-pool task, and Dispatcher.Invoke then blocks that task
            // until the action has run on the object's UI thread. The returned task therefore
            // completes only after the action, and it faults if the action throws.
            return Task.Run(async () =>
            {
                await Task.Delay(delayMilliseconds);
                d.Dispatcher.Invoke(action);
            });
        }

        #endregion

        #region Visual tree - Find ancestor

        /// <summary>
        /// Finds the optional visual ancestor of a type.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="followTemplatedParents">if set to <c>true</c> [follow templated parents].</param>
        public static T FindVisualAncestor<T>(this DependencyObject current, bool followTemplatedParents)
            where T : DependencyObject
        {
            return current.FindVisualAncestor<T>(null, followTemplatedParents);
        }
        /// <summary>
        /// Finds the visual ancestor of a type matching a predicate.
        /// </summary>
        /// <param name="current">The current.</param>
        /// <param name="predicate">The predicate.</param>
        /// <param name="followTemplatedParents">if set to <c>true</c> [follow templated parents].</param>
        public static T FindVisualAncestor<T>(this DependencyObject current, Func<T, bool> predicate = null, bool followTemplatedParents = false)
            where T : DependencyObject
        {
            // A null predicate accepts any T, so the nearest object of that type wins; the
            // starting object itself is tested first and can be returned.
            predicate = predicate ?? new Func<T, bool>(p => true);

            do
            {
                if (current is T asT && predicate(asT))
                {
                    return asT;
                }

                // Only a null starting object reaches this on the first pass; later nulls end the
                // loop through its condition.
                if (current == null)
                {
                    return null;
                }

                // The logical parent of a FrameworkElement or FrameworkContentElement is tried
                // first, with the visual parent as the fallback.
                var next = (current as FrameworkElement)?.Parent ?? (current as FrameworkContentElement)?.Parent ?? VisualTreeHelper.GetParent(current);
                // With no parent at all, a FrameworkElement moves to its TemplatedParent when the
                // flag is set. With the flag off, or for other types, the walk ends here.
                if (next == null && followTemplatedParents)
                {
                    if (current is FrameworkElement currentAsFE)
                    {
                        current = currentAsFE.TemplatedParent;
                        continue;
                    }
                }

                current = next;
            }
            while (current != null);

            return null;
        }
        #endregion
        #region Visual Tree - Find child

        public static bool TryFindVisualChild<T>(this DependencyObject parent, out T foundChild)
            where T : DependencyObject
        {
            return parent.TryFindVisualChild<T>(child => true, out foundChild);
        }
        public static bool TryFindVisualChild<T>(this DependencyObject parent, Func<T, bool> predicate, out T foundChild)
            where T : DependencyObject
        {
            foundChild = null;

            if (parent == null)
            {
                return false;
            }

            // The whole subtree is enumerated before the first match is taken, so the result is
            // the first match in depth-first order, with a node before its children.
            var matchedChildren = parent.FindVisualChildren<T>(predicate).ToList();
            if (matchedChildren.Count == 0)
            {
                return false;
            }

            foundChild = matchedChildren.First();
            return true;
        }
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent, Func<T, bool> predicate = null)
            where T : DependencyObject
        {
            var children = new List<DependencyObject>();
            predicate = predicate ?? new Func<T, bool>(t => true);

            // Visual children are read only for Visual and Visual3D objects; other objects, such
            // as content elements, contribute logical children alone.
            if (parent is Visual || parent is Visual3D)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childrenCount; i++)
                {
                    children.Add(VisualTreeHelper.GetChild(parent, i));
                }
            }
            
            // OfType drops logical children that are plain data, such as strings. Elements already
            // found as visual children are skipped, so each appears once per parent.
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (!children.Contains(child))
                {
                    children.Add(child);
                }
            }

            foreach (var child in children)
            {
                if (child is T asT && predicate(asT))
                {
                    yield return asT;
                }

                // The recursion passes the same predicate, so T stays fixed at every level.
                // Children that don't match are still descended into.
                foreach (var descendant in child.FindVisualChildren(predicate))
                {
                    yield return descendant;
                }
            }
        }
        #endregion

        #region Visual Tree - Traverse

        public static IEnumerable<DependencyObject> EnumerateVisualChildren(this DependencyObject dependencyObject)
        {
            // This walks the visual tree only, so children that exist only in the logical tree are
            // not visited.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
                yield return VisualTreeHelper.GetChild(dependencyObject, i);
        }

        public static IEnumerable<DependencyObject> EnumerateVisualDescendants(this DependencyObject dependencyObject)
        {
            // The starting object comes first, then each child's subtree in order, making the walk
            // pre-order and lazy.
            yield return dependencyObject;

            var descendants = dependencyObject
                .EnumerateVisualChildren()
                .SelectMany(child => child.EnumerateVisualDescendants());

            foreach (var descendant in descendants)
            {
                yield return descendant;
            }
        }

        #endregion

        #region Visual tree - Update binding

        public static void UpdateBindingSources(this DependencyObject dependencyObject)
        {
            dependencyObject.UpdateBindings(doNotUpdateTargets: true);
        }
        public static void UpdateBindingTargets(this DependencyObject dependencyObject)
        {
            dependencyObject.UpdateBindings(doNotUpdateSources: true);
        }
        /// <summary>
        /// Both flags default to false, so a plain call pushes each found binding to its source and
        /// then refreshes it from the source.
        /// </summary>
        public static void UpdateBindings(this DependencyObject dependencyObject, bool doNotUpdateSources = default, bool doNotUpdateTargets = default)
        {
            if (!doNotUpdateSources)
            {
                // This pass also reaches TextBoxes that are only logical children, which the
                // visual-only walk below skips. TextBoxes in the visual tree get their source
                // updated again there.
                var textBoxes = dependencyObject.FindVisualChildren<TextBox>();

                foreach (var textBox in textBoxes)
                {
                    var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    bindingExpression?.UpdateSource();
                }
            }

            foreach (var descendant in dependencyObject.EnumerateVisualDescendants())
            {
                // Only locally set values are listed, so a binding is found only where it is the
                // element's local value.
                var enumerator = descendant.GetLocalValueEnumerator();
                while (enumerator.MoveNext())
                {
                    var dependencyProperty = enumerator.Current.Property;
                    var bindingExpressionBase = BindingOperations.GetBindingExpressionBase(descendant, dependencyProperty);

                    if (bindingExpressionBase != null)
                    {
                        if (!doNotUpdateSources)
                        {
                            bindingExpressionBase.UpdateSource();
                        }
                        if (!doNotUpdateTargets)
                        {
                            bindingExpressionBase.UpdateTarget();
                        }
                    }
                }
            }
        }

        public static void UpdateBindingSources(this System.Windows.Application application)
        {
            // Runs the per-window update for each window in Application.Windows.
            foreach (Window w in application.Windows)
            {
                w.UpdateBindingSources();
            }
        }
        public static void UpdateBindingTargets(this System.Windows.Application application)
        {
            foreach (Window w in application.Windows)
            {
                w.UpdateBindingTargets();
            }
        }
        #endregion

        #endregion
    }
}
