using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Editor;

namespace TaskCanvas
{
    /// <summary>
    /// Reaches into the WPF elements that Visual Studio builds around an editor's host control.
    /// </summary>
    static class VS2019HostControl
    {
        /// <summary>
        /// The outermost element wrapping the host control, the one that can be placed elsewhere.
        /// </summary>
        public static UIElement GetTopParent(UIElement hostControl)
        {
            UIElement top = hostControl;
            while ((LogicalTreeHelper.GetParent(top) ?? VisualTreeHelper.GetParent(top)) is UIElement parent)
                top = parent;
            return top;
        }

        /// <summary>
        /// Collapses the bottom margin area (zoom, file health, line and column), so only text shows.
        /// A host that is not laid out yet has no margins, so it is done once the host has loaded.
        /// </summary>
        public static void HideBottomMargin(UIElement hostControl)
        {
            if (hostControl is FrameworkElement host && !host.IsLoaded)
            {
                RoutedEventHandler onLoaded = null;
                onLoaded = (sender, e) =>
                {
                    host.Loaded -= onLoaded;
                    // Queued, like the first try, behind the editor's own work on Loaded.
                    VSServices.BackgroundInvoke(() => HideBottomMargin(host));
                };
                host.Loaded += onLoaded;
                return;
            }

            var bottom = FindMargin(hostControl, PredefinedMarginNames.Bottom);
            if (bottom != null)
                bottom.VisualElement.Visibility = Visibility.Collapsed;
        }

        private static IWpfTextViewMargin FindMargin(DependencyObject element, string marginName)
        {
            var margin = (element as IWpfTextViewMargin)?.GetTextViewMargin(marginName) as IWpfTextViewMargin;
            if (margin != null)
                return margin;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                margin = FindMargin(VisualTreeHelper.GetChild(element, i), marginName);
                if (margin != null)
                    return margin;
            }
            return null;
        }
    }
}
