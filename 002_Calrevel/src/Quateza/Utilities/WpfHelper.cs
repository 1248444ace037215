/*
 * Walks upward through WPF element trees to find the nearest ancestor, or the object itself, of a
 * requested type. Content elements have no visual parent, so the walk checks content, logical and
 * visual parents in turn.
 */
using System.Windows;
using System.Windows.Media;

namespace Calrevel.Quateza.Utilities
{
    public class WpfHelper
    {
        /// <summary>
        /// Tries the content parent first, then the FrameworkContentElement logical Parent, which
        /// returns null for any other ContentElement. For other objects it uses the
        /// FrameworkElement logical Parent, and falls back to the visual parent when that is null.
        /// </summary>
        public static DependencyObject GetParent(DependencyObject obj)
        {
            if (obj == null) 
                return null;

            ContentElement content = obj as ContentElement;
            if (content != null)
            {
                DependencyObject parent = ContentOperations.GetParent(content);
                if (parent != null) 
                    return parent;

                FrameworkContentElement fce = content as FrameworkContentElement;
                if (fce == null) 
                    return null;

                return fce.Parent;
            }

            FrameworkElement element = obj as FrameworkElement;
            if (element != null)
            {
                DependencyObject parent = element.Parent;
                if (parent != null) 
                    return parent;
            }

            return VisualTreeHelper.GetParent(obj);
        }

        /// <summary>
        /// Returns obj itself when it is already a T. The walk stops at the first match, or returns
        /// null once GetParent yields null.
        /// </summary>
        public static T FindAncestorOrSelf<T>(DependencyObject obj)
          where T : DependencyObject
        {
            while (obj != null)
            {
                T objTest = obj as T;
                if (objTest != null)
                    return objTest;
                obj = GetParent(obj);
            }

            return null;
        }
    }
}
