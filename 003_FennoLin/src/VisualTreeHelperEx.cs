/* Walks the visual tree: the first descendant of a type (optionally by name), or the nearest ancestor of a type. */
using System.Windows;
using System.Windows.Media;

namespace FennoLin
{
    public static class VisualTreeHelperEx
    {
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                    return typed;
                var found = FindChild<T>(child, childName);
                if (found != null) return found;
            }
            return null;
        }

        public static T FindAncestorOrSelf<T>(DependencyObject obj) where T : DependencyObject
        {
            while (obj != null)
            {
                if (obj is T typed) return typed;
                obj = obj is Visual || obj is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(obj)
                    : LogicalTreeHelper.GetParent(obj);
            }
            return null;
        }
    }
}
