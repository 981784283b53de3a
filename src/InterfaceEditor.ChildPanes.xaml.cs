/*
 * Builds the WPF Border elements that the interface editor places on its design surface, choosing
 * the shape from a type string. A "Window" gets a clipped transparent canvas tagged "main", and
 * "SubWindow" is handed to CreateSubWindowControl. A "Child" holds a grid with two canvases and a
 * GridSplitter between them, and any other type shows a centered text label. ConfigureChildSplit
 * rebuilds a child pane's grid from its "orientation" and "splitter" properties and keeps the
 * existing canvases and divider. Both it and CreateChildPaneGrid leave the row or column layout to
 * ConfigureChildGrid.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace codelanguage
{
    public partial class InterfaceEditor : UserControl
    {
        /// <summary>
        /// The main window lists only three resize handle codes, while ordinary controls list all
        /// eight.
        /// </summary>
        private static readonly string[] MainWindowResizeHandles = ["e", "s", "se"];
        private static readonly string[] ControlResizeHandles = ["nw", "n", "ne", "e", "se", "s", "sw", "w"];

        /// <summary>
        /// Compares the Element references, so two different list items that wrap the same element
        /// count as a match. The index must be within _layerItems, or the indexer throws.
        /// </summary>
        private bool IsLayerItemAt(LayerListItem item, int index)
        {
            return ReferenceEquals(item.Element, _layerItems[index].Element);
        }

        /// <summary>
        /// Panes are tagged "left" and "right" whatever the orientation, and ConfigureChildSplit
        /// uses the "right" tag to order them.
        /// </summary>
        private static Grid CreateChildPaneGrid(string orientation, double split)
        {
            var grid = new Grid();
            var first = new Canvas { Tag = "left", ClipToBounds = true, Background = Brushes.Transparent };
            var divider = new GridSplitter { Background = Brushes.Gray, ShowsPreview = true, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            var second = new Canvas { Tag = "right", ClipToBounds = true, Background = Brushes.Transparent };

            grid.Children.Add(first);
            grid.Children.Add(divider);
            grid.Children.Add(second);
            ConfigureChildGrid(grid, first, divider, second, orientation, split);
            return grid;
        }

        private static void ConfigureChildSplit(Border container, IReadOnlyDictionary<string, string> properties)
        {
            var grid = container.Child as Grid;
            // Sorts the canvas tagged "right" last and every other canvas first. OrderBy is
            // stable, so ties keep their child order.
            var panes = (grid?.Children.OfType<Canvas>().OrderBy(canvas => canvas.Tag?.ToString() == "right" ? 1 : 0).ToArray()) ?? [];
            // With no Grid, or fewer than two canvases, two new empty panes are used, and a lone
            // existing canvas is dropped together with its contents.
            if (panes.Length < 2)
            {
                panes =
                [
                    new Canvas { Tag = "left", ClipToBounds = true, Background = Brushes.Transparent },
                    new Canvas { Tag = "right", ClipToBounds = true, Background = Brushes.Transparent }
                ];
            }

            // Reuses the existing divider, or makes one set up like the one in
            // CreateChildPaneGrid.
            var divider = grid?.Children.OfType<GridSplitter>().FirstOrDefault() ?? new GridSplitter { Background = Brushes.Gray, ShowsPreview = true, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            var orientation = properties.GetValueOrDefault("orientation", "horizontal");
            // Falls back to 50 when the value is not a number, below 10 or above 90. For example,
            // "30" gives star sizes of 30 and 70, while "95" or "abc" gives 50 and 50. The
            // invariant culture lets "30.5" parse in any locale.
            var split = !double.TryParse(properties.GetValueOrDefault("splitter", "50"), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) || parsed < 10 || parsed > 90 ? 50 : parsed;

            // The old grid is detached and cleared first, because a WPF element can have only one
            // logical parent. Adding the panes to the new host while they are still in the old
            // grid would throw.
            container.Child = null;
            grid?.Children.Clear();
            var host = new Grid();
            host.Children.Add(panes[0]);
            host.Children.Add(divider);
            host.Children.Add(panes[1]);
            ConfigureChildGrid(host, panes[0], divider, panes[1], orientation, split);
            container.Child = host;
        }

        private static void ConfigureChildGrid(Grid grid, Canvas first, GridSplitter divider, Canvas second, string orientation, double split)
        {
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();

            // Any orientation other than "vertical" (case ignored), including unknown values, lays
            // the panes out side by side in columns.
            if (!orientation.Equals("vertical", StringComparison.OrdinalIgnoreCase))
            {
                // Star widths split the space in proportion, so a split of 30 gives 30* and 70*.
                // The Auto middle column takes the width of the 5-pixel divider.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(split, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - split, GridUnitType.Star) });
                Grid.SetColumn(first, 0);
                Grid.SetColumn(divider, 1);
                Grid.SetColumn(second, 2);
                divider.Width = 5;
                // NaN clears a fixed height left over from an earlier vertical layout, so the
                // splitter stretches the full height of its column.
                divider.Height = double.NaN;
                divider.HorizontalAlignment = HorizontalAlignment.Stretch;
                divider.VerticalAlignment = VerticalAlignment.Stretch;
                divider.ResizeDirection = GridResizeDirection.Columns;
                divider.Cursor = Cursors.SizeWE;
                return;
            }

            // A vertical layout stacks the panes in rows, using the same proportional rule as the
            // columns.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(split, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100 - split, GridUnitType.Star) });
            Grid.SetRow(first, 0);
            Grid.SetRow(divider, 1);
            Grid.SetRow(second, 2);
            divider.Height = 5;
            // Clears a fixed width left over from an earlier horizontal layout.
            divider.Width = double.NaN;
            divider.HorizontalAlignment = HorizontalAlignment.Stretch;
            divider.VerticalAlignment = VerticalAlignment.Stretch;
            divider.ResizeDirection = GridResizeDirection.Rows;
            divider.Cursor = Cursors.SizeNS;
        }

        private static Border CreatePanel(string type, double width, double height, string? text = null, string? background = null)
        {
            if (type.Equals("Window", StringComparison.OrdinalIgnoreCase))
            {
                // The document canvas size replaces a width or height that is not positive,
                // whereas the other types below replace only an exact zero.
                var mainWindow = new Border
                {
                    Uid = "Window",
                    Width = width > 0 ? width : DmfInterfaceDocument.CanvasWidth,
                    Height = height > 0 ? height : DmfInterfaceDocument.CanvasHeight,
                    Background = Brushes.WhiteSmoke,
                    BorderBrush = Brushes.SteelBlue,
                    BorderThickness = new Thickness(0),
                    ToolTip = string.IsNullOrWhiteSpace(text) ? "Game" : text,
                    Tag = "can-resize=true;can-minimize=true;is-visible=true"
                };
                mainWindow.Child = new Canvas { Background = Brushes.Transparent, ClipToBounds = true, Tag = "main" };
                return mainWindow;
            }

            if (type.Equals("SubWindow", StringComparison.OrdinalIgnoreCase))
            {
                return CreateSubWindowControl(width, height, text, background);
            }

            var isMap = type.Equals("Map", StringComparison.OrdinalIgnoreCase);
            Brush brush = isMap ? Brushes.DarkSlateGray : Brushes.WhiteSmoke;
            if (!string.IsNullOrWhiteSpace(background))
            {
                // A color string that cannot be converted is ignored, so the default brush stays:
                // dark slate gray for Map, white smoke for everything else.
                try { brush = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(background)!; } catch { }
            }

            if (type.Equals("Child", StringComparison.OrdinalIgnoreCase))
            {
                // A child pane has an empty Tag and a default size of 280 by 180, and it starts
                // with a horizontal 50/50 split.
                var pane = new Border
                {
                    Width = width == 0 ? 280 : width,
                    Height = height == 0 ? 180 : height,
                    Background = brush,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Uid = type,
                    Tag = string.Empty
                };
                pane.Child = CreateChildPaneGrid("horizontal", 50);
                return pane;
            }
            // Defaults are 480 by 360 for Map and 280 by 180 for other types. The Tag repeats the
            // type name.
            var panel = new Border
            {
                Width = width == 0 ? (isMap ? 480 : 280) : width,
                Height = height == 0 ? (isMap ? 360 : 180) : height,
                Background = brush,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Uid = type,
                Tag = type
            };
            // The label shows the given text, or the type name when the text is blank. It is drawn
            // in white on maps and dim gray on other panels.
            panel.Child = new TextBlock { Text = string.IsNullOrWhiteSpace(text) ? type : text, Foreground = isMap ? Brushes.White : Brushes.DimGray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return panel;
        }
    }
}
