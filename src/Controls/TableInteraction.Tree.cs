using System.Windows;
using System.Windows.Media;

namespace CellTool.Controls;

internal sealed partial class TableInteraction
{
    /// <summary>
    /// The element itself or its nearest ancestor of type T. Elements that are not Visuals (a Run
    /// inside a TextBlock) are climbed through their logical parent.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null)
        {
            if (element is T found) return found;
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
        return null;
    }
}
