using ZendeRix.Helper;
using PelbeVan.UI.Purchase;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// A location picker shown as a <see cref="ContextMenu"/> under the anchor: every node of the
    /// location tree is listed, indented by its <see cref="LocationTreeNode.Depth"/>, with the
    /// current location checked.
    /// </summary>
    public static class LocationDropDown
    {
        public static async System.Threading.Tasks.Task ShowAsync(
            FrameworkElement anchor, string? currentLocationId, Action<LocationTreeNode> onPick)
        {
            IEnumerable<LocationTreeNode> tree;
            // If the tree can't be loaded, the error is shown and no menu opens, so onPick is
            // never called.
            try { tree = await LocationTreeStore.LoadTreeAsync(); }
            catch (Exception ex) { ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message); return; }

            // Normalised once here so the checked-row comparison below matches however the
            // incoming ID is written.
            var current = StockLocationIdConverter.Normalise(currentLocationId);

            ContextMenu menu = new ContextMenu
            {
                PlacementTarget = anchor,
                Placement = PlacementMode.Bottom,
                // Keep the menu as wide as the control so the rows line up under it.
                MinWidth = anchor.ActualWidth,
                MaxHeight = 420
            };

            // Depth-first, each parent before its children, so the flat menu reads top-down as the
            // tree; a node at depth 2 is indented 28 px.
            void Build(IEnumerable<LocationTreeNode> nodes)
            {
                foreach (LocationTreeNode node in nodes)
                {
                    // Indent by depth so the path reads as a tree, with the free-form kind alongside.
                    StackPanel header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    header.Margin = new Thickness(node.Depth * 14, 0, 0, 0);
                    header.Children.Add(new TextBlock
                    {
                        Text = node.Name,
                        FontWeight = node.IsRoot ? FontWeights.SemiBold : FontWeights.Normal
                    });
                    if (node.Kind.Length > 0)
                    {
                        TextBlock kind = new TextBlock
                        {
                            Text = node.Kind,
                            Margin = new Thickness(6, 0, 0, 0),
                            FontSize = 11,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        // A resource reference rather than a fixed brush, so the tint follows
                        // theme changes while the menu is open.
                        kind.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
                        header.Children.Add(kind);
                    }

                    MenuItem item = new MenuItem
                    {
                        Header = header,
                        IsChecked = node.StockLocationId == current,
                        ToolTip = node.Path
                    };
                    LocationTreeNode picked = node;
                    item.Click += (_, _) => onPick(picked);
                    menu.Items.Add(item);

                    Build(node.Children);
                }
            }

            Build(tree);
            // Opened only after every row is added; closing the menu without a click picks
            // nothing.
            menu.IsOpen = true;
        }
    }
}
