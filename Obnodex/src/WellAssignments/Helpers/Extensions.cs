/*
 * Walks the WPF visual tree with VisualTreeHelper: down from an element to find a named control or
 * all descendants of a type, and up to the nearest ancestor of a type. ExtendedDataGrid and
 * PlateMouseClickBehaviors use these to reach scroll viewers, partner grids and the enclosing
 * UserControl.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obnodex.WellAssignments.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Depth-first search, the element itself first, then children in order; returns the first
        /// match or null. The runtime type must equal targetType exactly, so subclasses do not
        /// match, and an omitted ControlName matches only elements with an empty Name.
        /// </summary>
        public static T FindControl<T>(this UIElement parent, System.Type targetType, string ControlName = "") where T : FrameworkElement
        {
            if (parent == null)
            {
                return null;
            }

            if (parent.GetType() == targetType && ((T)parent).Name == ControlName)
            {
                return parent as T;
            }

            T childResult = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                if (VisualTreeHelper.GetChild(parent, i) is UIElement child && FindControl<T>(child, targetType, ControlName) != null)
                {
                    childResult = FindControl<T>(child, targetType, ControlName);
                    break;
                }
            }

            return childResult;
        }
        /// <summary>
        /// Lazily yields every descendant of type T in pre-order, each before its own descendants.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj)
        where T : DependencyObject
        {
            if (depObj == null) yield return default;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child != null && child is T)
                {
                    yield return (T)child;
                }

                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }

        /// <summary>
        /// Starts at the parent, so the child itself never matches; returns null at the root.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentDependencyObject = VisualTreeHelper.GetParent(child);
            if (parentDependencyObject == null) return null;
            if (parentDependencyObject is T parent)
            {
                return parent;
            }

            return FindParent<T>(parentDependencyObject);
        }
    }
}
