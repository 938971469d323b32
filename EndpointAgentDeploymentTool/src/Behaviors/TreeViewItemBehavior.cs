/*
 * Attached property for tree view items: setting it to true makes a selected item scroll itself
 * into view. The change callback adds the Selected handler when the value is true and removes it
 * when false. The handler brings the selected item into view.
 */
using System.Windows;
using System.Windows.Controls;

namespace EndpointAgentDeploymentTool.Behaviors
{
    public static class TreeViewItemBehavior
    {
        public static readonly DependencyProperty IsBroughtIntoViewWhenSelectedProperty =
            DependencyProperty.RegisterAttached(
                "IsBroughtIntoViewWhenSelected",
                typeof(bool),
                typeof(TreeViewItemBehavior),
                new UIPropertyMetadata(false, OnIsBroughtIntoViewWhenSelectedChanged));

        public static bool GetIsBroughtIntoViewWhenSelected(TreeViewItem treeViewItem)
        {
            return (bool)treeViewItem.GetValue(IsBroughtIntoViewWhenSelectedProperty);
        }

        public static void SetIsBroughtIntoViewWhenSelected(TreeViewItem treeViewItem, bool value)
        {
            treeViewItem.SetValue(IsBroughtIntoViewWhenSelectedProperty, value);
        }

        /// <summary>
        /// The value is ignored on anything that is not a TreeViewItem, and when the new value is
        /// not a bool.
        /// </summary>
        static void OnIsBroughtIntoViewWhenSelectedChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            TreeViewItem item = depObj as TreeViewItem;
            if (item == null)
                return;

            if (!(e.NewValue is bool))
                return;

            if ((bool)e.NewValue)
                item.Selected += OnTreeViewItemSelected;
            else
                item.Selected -= OnTreeViewItemSelected;
        }

        static void OnTreeViewItemSelected(object sender, RoutedEventArgs e)
        {
            // Selected bubbles up through ancestor items that also have the handler, so
            // OriginalSource is used, not sender, to bring the item that was actually selected
            // into view.
            TreeViewItem item = e.OriginalSource as TreeViewItem;
            item?.BringIntoView();
        }
    }
}
