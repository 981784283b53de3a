/*
 * Builds the editor's property grid for the selected design element and writes edits back to that
 * element. UpdatePropertyGrid fills _properties with rows that each carry a label, the current
 * text and a setter; the setter runs when the row is edited. Skin settings live in the element's
 * Tag as a string. ParseSkinProperties turns that string into a dictionary, and the anchor
 * commands write the dictionary back, joined with ";". The anchor commands save history first,
 * rewrite the Tag, and then rebuild the grid, the overlay and the layer list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace codelanguage;

public partial class InterfaceEditor
{
    /// <summary>
    /// Rebuilds every row from scratch for _selectedElement. It adds the shared layout rows first,
    /// then the rows for the element's type through the switch, and it calls UpdateStatus on both
    /// the empty path and the full path. The anchor commands call it again, so the grid shows their
    /// new Tag values.
    /// </summary>
    private void UpdatePropertyGrid()
    {

        // Clearing comes first, so rows left from the previous selection never stay visible, even
        // when the selection is now empty.
        _properties.Clear();

        if (_selectedElement == null)
        {
            UpdateStatus();
            return;
        }
        // Name, Parent and the type-specific setters close over this local. Left, Top, Width and
        // Height instead read _selectedElement when the edit happens.
        var selected = _selectedElement;
        var isMainWindow = IsMainWindow(selected);

        // Canvas.GetLeft and Canvas.GetTop give NaN when no position was ever set, so an unplaced
        // element shows 0 instead of "NaN".
        double left = double.IsFinite(Canvas.GetLeft(_selectedElement)) ? Canvas.GetLeft(_selectedElement) : 0;
        double top = double.IsFinite(Canvas.GetTop(_selectedElement)) ? Canvas.GetTop(_selectedElement) : 0;

        double width = GetElementSize(_selectedElement, FrameworkElement.WidthProperty);
        double height = GetElementSize(_selectedElement, FrameworkElement.HeightProperty);

        // The last argument is isMainWindow for Name, Left and Top. The main window therefore gets
        // the same flag as the derived screen_loc row, while Width and Height pass false.
        _properties.Add(new PropertyItem("Name", (selected as FrameworkElement)?.Name ?? "", val =>
        {
            ((FrameworkElement)selected).Name = val;
        }, isMainWindow));

        // Text that fails double.TryParse is dropped and the element keeps its position, so
        // nothing is written for input such as "abc".
        _properties.Add(new PropertyItem("Left", left.ToString("F0"), val => { if (double.TryParse(val, out var v)) Canvas.SetLeft(_selectedElement, v); }, isMainWindow));
        _properties.Add(new PropertyItem("Top", top.ToString("F0"), val => { if (double.TryParse(val, out var v)) Canvas.SetTop(_selectedElement, v); }, isMainWindow));
        // Shows the position measured up from the canvas bottom. With a canvas height of 600, top
        // 100 and height 50, the row reads "x,450". Its setter does nothing.
        _properties.Add(new PropertyItem("screen_loc", $"{left:0},{DesignCanvas.Height - top - height:0}", _ => { }, true));

        _properties.Add(new PropertyItem("Width", width.ToString("F0"), val => { if (double.TryParse(val, out var v) && _selectedElement is FrameworkElement fe) fe.Width = v; }, false));
        _properties.Add(new PropertyItem("Height", height.ToString("F0"), val => { if (double.TryParse(val, out var v) && _selectedElement is FrameworkElement fe) fe.Height = v; }, false));

        if (!isMainWindow)
        {
            // Parent comes from the "parent" key in the Tag and is empty when that key is absent.
            // Editing it hands the typed name to ReparentElement.
            var parent_val = ParseSkinProperties((selected as FrameworkElement)?.Tag?.ToString())
                .GetValueOrDefault("parent", "");
            _properties.Add(new PropertyItem("Parent", parent_val, val =>
            {
                ReparentElement(selected, val);
            }, false));
        }
        // The first case that matches wins. Types not listed get only the shared rows. Image gets
        // a Source row but no skin rows, because its case never calls AddSkinProperties.
        switch (selected)
        {
            case Menu menu:
                AddSkinProperties(menu);
                break;

            case CheckBox check:
                _properties.Add(new PropertyItem("Text", check.Content?.ToString() ?? "",
                    val => check.Content = val, false));
                AddSkinProperties(check);
                break;

            case RadioButton radio:
                _properties.Add(new PropertyItem("Text", radio.Content?.ToString() ?? "",
                    val => radio.Content = val, false));
                AddSkinProperties(radio);
                break;

            case TabControl tabs:
                // Page headers are joined with "|", so tabs "Main" and "Log" show as "Main|Log".
                // The setter clears Items and adds new, empty TabItems from the trimmed titles, so
                // content held in the old tabs is replaced.
                _properties.Add(new PropertyItem("Pages", string.Join("|", tabs.Items.OfType<TabItem>().Select(tab => tab.Header?.ToString() ?? "")),
                    val =>
                    {
                        tabs.Items.Clear();
                        foreach (var title in val.Split('|'))
                        {
                            tabs.Items.Add(new TabItem { Header = title.Trim() });
                        }
                    }, false));
                // The header must match exactly. If nothing matches, the selection stays as it
                // was. With duplicate headers the loop keeps going, so the last match is selected.
                _properties.Add(new PropertyItem("Selected page", (tabs.SelectedItem as TabItem)?.Header?.ToString() ?? "",
                    val =>
                    {
                        foreach (var tab in tabs.Items.OfType<TabItem>())
                        {
                            if (tab.Header?.ToString() == val)
                                tabs.SelectedItem = tab;
                        }
                    }, false));
                AddSkinProperties(tabs);
                break;

            case Grid grid:
                // BrushConverter parses named colours or hex text such as "#FF0000". A solid
                // brush's ToString gives "#AARRGGBB", so the shown value can be entered back as it
                // is.
                _properties.Add(new PropertyItem("Background", grid.Background?.ToString() ?? "",
                val => { grid.Background = (Brush)new BrushConverter().ConvertFromString(val); }, false));
                if (selected is FrameworkElement grid_skin)
                {
                    AddSkinProperties(grid_skin);
                }
                break;

            case Button button:
                _properties.Add(new PropertyItem("Text", button.Content?.ToString() ?? "",
                    val => button.Content = val, false));

                _properties.Add(new PropertyItem("Background", button.Background?.ToString() ?? "",
                    val => { button.Background = (Brush)new BrushConverter().ConvertFromString(val); }, false));
                if (selected is FrameworkElement button_skin)
                {
                    AddSkinProperties(button_skin);
                }
                break;

            case TextBlock block:
                _properties.Add(new PropertyItem("Text", block.Text, val =>
                {
                    block.Text = val;
                }, false));
                _properties.Add(new PropertyItem("TextAlignment", block.TextAlignment.ToString(), val =>
                {
                    // Parsing ignores case, so "center" sets Center. Unknown names leave the
                    // alignment unchanged.
                    if (Enum.TryParse(typeof(TextAlignment), val, true, out var result))
                        block.TextAlignment = (TextAlignment)result;
                }, false));
                _properties.Add(new PropertyItem("Background", block.Background?.ToString() ?? "",
                val => { block.Background = (Brush)new BrushConverter().ConvertFromString(val); }, false));
                AddSkinProperties(block);
                break;

            case Image img:
                // UriKind.RelativeOrAbsolute lets both a bare file path and a full URI build the
                // BitmapImage.
                _properties.Add(new PropertyItem("Source", img.Source?.ToString() ?? "",
                    val => { img.Source = new BitmapImage(new Uri(val, UriKind.RelativeOrAbsolute)); }, false));
                break;

            case TextBox tbox:
                _properties.Add(new PropertyItem("Text", tbox.Text,
                    val => { tbox.Text = val; }, false));

                if (selected is FrameworkElement box_skin)
                {
                    AddSkinProperties(box_skin);
                }
                break;

            case ComboBox combo:
                // The current items are shown joined with "|". The setter replaces ItemsSource
                // with the trimmed parts, so "Red | Blue" becomes ["Red", "Blue"].
                _properties.Add(new PropertyItem("Options", string.Join("|", combo.Items.Cast<object>().Select(o => o.ToString())),
                    val =>
                    {
                        combo.ItemsSource = val.Split('|').Select(item => item.Trim()).ToArray();
                    }, false));
                if (selected is FrameworkElement combo_skin)
                {
                    AddSkinProperties(combo_skin);
                }
                break;

            case ProgressBar bar:
                // "0.##" shows at most two decimals, so 12.345 appears as "12.35". Text that does
                // not parse leaves the limit unchanged.
                _properties.Add(new PropertyItem("Minimum", bar.Minimum.ToString("0.##"), val =>
                {
                    if (double.TryParse(val, out var v)) bar.Minimum = v;
                }, false));
                _properties.Add(new PropertyItem("Maximum", bar.Maximum.ToString("0.##"), val =>
                {
                    if (double.TryParse(val, out var v)) bar.Maximum = v;
                }, false));
                if (selected is FrameworkElement bar_skin)
                {
                    AddSkinProperties(bar_skin);
                }
                break;

            case Border border:
                // The Uid decides the role. Window and SubWindow borders show a Title stored in
                // ToolTip, which falls back to Name when ToolTip is null. Other borders edit the
                // text of a TextBlock child, and the edit does nothing when the child is anything
                // else.
                if (border.Uid is "Window" or "SubWindow")
                {
                    _properties.Add(new PropertyItem("Title", border.ToolTip?.ToString() ?? border.Name,
                        val =>
                        {
                            border.ToolTip = val;
                        }, false));
                }
                else
                {
                    _properties.Add(new PropertyItem("Text", (border.Child as TextBlock)?.Text ?? "",
                        val =>
                        {
                            if (border.Child is TextBlock tb) tb.Text = val;
                        }, false));
                }
                _properties.Add(new PropertyItem("Background", border.Background?.ToString() ?? "",
                    val => { border.Background = (Brush)new BrushConverter().ConvertFromString(val); }, false));
                AddSkinProperties(border);
                break;
        }

        UpdateStatus();
    }

    /// <summary>
    /// Reads the Tag dictionary and applies text colour, font family and font size to the control.
    /// It then adds rows for the shared keys, then the keys for the resolved skin type, and last a
    /// row for the raw Tag text. Each AddSkinProperty call shows the stored value, or the given
    /// default when the key is missing.
    /// </summary>
    private void AddSkinProperties(FrameworkElement element)
    {
        Dictionary<string, string> properties = ParseSkinProperties(element.Tag?.ToString());
        if (properties.TryGetValue("text-color", out var color))
        {
            // A failure while applying the colour is swallowed, so a bad value in the Tag still
            // lets the rest of the grid build.
            try { ApplyTextColor(element, color); } catch { }
        }

        // When "font-family" is missing, "Arial" is applied, so the preview matches the default
        // shown in the font-family row below.
        try { ApplyFontFamily(element, properties.GetValueOrDefault("font-family", "Arial")); } catch { }

        // The size is applied only when the text parses. A missing key falls back to "12".
        if (TryParseFontSize(properties.GetValueOrDefault("font-size", "12"), out var fontSize))
        {
            ApplyFontSize(element, fontSize);
        }

        AddSkinBooleanProperty(element, properties, "is-default", false);
        AddSkinBooleanProperty(element, properties, "is-visible", true);
        AddSkinProperty(element, properties, "command", "");
        AddSkinProperty(element, properties, "on-click", "");
        AddSkinProperty(element, properties, "on-enter", "");
        AddSkinProperty(element, properties, "on-change", "");
        AddSkinProperty(element, properties, "on-select", "");
        AddSkinProperty(element, properties, "on-tab", "");
        AddSkinProperty(element, properties, "on-focus", "");
        AddSkinProperty(element, properties, "on-blur", "");
        AddSkinProperty(element, properties, "on-show", "");
        AddSkinProperty(element, properties, "on-hide", "");
        AddSkinProperty(element, properties, "anchor1", "none");
        AddSkinProperty(element, properties, "anchor2", "none");
        AddSkinProperty(element, properties, "text-color", "#000000");
        AddSkinProperty(element, properties, "font-family", "Arial");
        AddSkinProperty(element, properties, "font-size", "12");
        AddSkinProperty(element, properties, "font-style", "0");
        AddSkinProperty(element, properties, "min-width", "16");
        AddSkinProperty(element, properties, "max-width", "none");
        AddSkinProperty(element, properties, "min-height", "16");
        AddSkinProperty(element, properties, "max-height", "none");
        AddSkinProperty(element, properties, "aspect-ratio", "none");
        AddSkinBooleanProperty(element, properties, "is-disabled", false);
        // CheckBox and RadioButton resolve to "Button", so a stored is-checked value is pushed
        // onto them here. A plain Button matches neither pattern and is left alone.
        var type = ResolveSkinControlType(element);
        if (type == "Button" &&
            bool.TryParse(properties.GetValueOrDefault("is-checked", "false"), out var isChecked))
        {
            if (element is CheckBox checkBox)
            {
                checkBox.IsChecked = isChecked;
            }
            if (element is RadioButton radioButton)
            {
                radioButton.IsChecked = isChecked;
            }
        }
        switch (type)
        {
            case "Map":
                // Read-only summary from the current size: 320 by 240 shows "320x240 px ·
                // derived". Its setter does nothing.
                _properties.Add(new PropertyItem("view-size", $"{GetElementSize(element, FrameworkElement.WidthProperty):0}x{GetElementSize(element, FrameworkElement.HeightProperty):0} px · derived", _ => { }, true));
                AddSkinProperty(element, properties, "zoom", "0");
                AddSkinProperty(element, properties, "icon-size", "0");
                AddSkinProperty(element, properties, "zoom-mode", "normal");
                AddSkinBooleanProperty(element, properties, "text-mode", false);
                AddSkinBooleanProperty(element, properties, "show-names", false);
                AddSkinBooleanProperty(element, properties, "letterbox", true);
                AddSkinProperty(element, properties, "on-size", "");
                AddSkinProperty(element, properties, "show-grid", "false");
                break;
            case "Info":
                // Both setters write into the dictionary captured above and save it with
                // SetSkinProperties. Later edits therefore build on earlier ones in the same grid.
                // The row label uses an underscore while the stored key uses a hyphen.
                _properties.Add(new PropertyItem("stat_panel", properties.GetValueOrDefault("stat-panel", "true"),
                val =>
                {
                    properties["stat-panel"] = val;
                    SetSkinProperties(element, properties);
                }, false));
                _properties.Add(new PropertyItem("verb_panel", properties.GetValueOrDefault("verb-panel", "true"),
                val =>
                {
                    properties["verb-panel"] = val;
                    SetSkinProperties(element, properties);
                }, false));
                break;
            // Only a Border can reach this case, because ResolveSkinControlType returns "Window"
            // or "SubWindow" just from a Border's Uid.
            case "Window" or "SubWindow":
                AddSkinBooleanProperty(element, properties, "can-resize", true);
                AddSkinBooleanProperty(element, properties, "can-minimize", true);
                AddSkinBooleanProperty(element, properties, "is-maximized", false);
                AddSkinBooleanProperty(element, properties, "is-minimized", false);
                AddSkinBooleanProperty(element, properties, "statusbar", true);
                AddSkinBooleanProperty(element, properties, "titlebar", true);
                AddSkinProperty(element, properties, "min-size", "400x300");
                AddSkinProperty(element, properties, "max-size", "none");
                break;
            case "Input":
                AddSkinBooleanProperty(element, properties, "multi-line", false);
                AddSkinBooleanProperty(element, properties, "no-command", false);
                AddSkinBooleanProperty(element, properties, "is-password", false);
                AddSkinProperty(element, properties, "max-length", "0");
                break;
            case "Output":
                AddSkinProperty(element, properties, "max-lines", "1000");
                AddSkinBooleanProperty(element, properties, "allow-html", false);
                AddSkinBooleanProperty(element, properties, "can-scroll", true);
                break;
            case "Browser":
                AddSkinBooleanProperty(element, properties, "allow-html", true);
                AddSkinProperty(element, properties, "url", "");
                AddSkinProperty(element, properties, "html-content", "");
                AddSkinProperty(element, properties, "home-url", "");
                AddSkinBooleanProperty(element, properties, "allow-navigation", true);
                AddSkinProperty(element, properties, "browser-zoom", "100");
                AddSkinProperty(element, properties, "show-url-bar", "true");
                AddSkinProperty(element, properties, "show-nav-buttons", "true");
                break;
            case "Button":
                AddSkinProperty(element, properties, "button-type", "pushbutton");
                AddSkinProperty(element, properties, "group", "");
                AddSkinBooleanProperty(element, properties, "is-checked", false);
                break;
            case "Child":
                AddSkinProperty(element, properties, "left", "none");
                AddSkinProperty(element, properties, "right", "none");
                AddSkinProperty(element, properties, "splitter", "50");
                AddSkinProperty(element, properties, "orientation", "horizontal");
                AddSkinProperty(element, properties, "lock", "none");
                break;
            case "Tabs":
                AddSkinProperty(element, properties, "current-tab", "");
                AddSkinProperty(element, properties, "tabs", "");
                break;
            case "Menu":
                AddSkinProperty(element, properties, "items", "File>New|File>Open|Help>About");
                break;
            case "Macro":
                AddSkinProperty(element, properties, "bindings", "W=North|A=West|S=South|D=East");
                break;
            case "Grid":
                AddSkinProperty(element, properties, "cells", "4x4");
                AddSkinProperty(element, properties, "cell-span", "1x1");
                AddSkinBooleanProperty(element, properties, "is-list", false);
                AddSkinProperty(element, properties, "current-cell", "");
                break;
            case "Bar":
                AddSkinProperty(element, properties, "value", "0");
                AddSkinBooleanProperty(element, properties, "is-slider", false);
                break;
        }
        // Editing this row replaces the whole Tag string. Visibility is Collapsed only when
        // is-visible is "false" in any case, and a missing key leaves the element Visible.
        _properties.Add(new PropertyItem("Skin properties", element.Tag?.ToString() ?? "",
            val =>
            {
                var parsed = ParseSkinProperties(val);
                element.Tag = val;
                element.Visibility = string.Equals(parsed.GetValueOrDefault("is-visible", "true"), "false", StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }, false));

    }

    /// <summary>
    /// Maps a control to the skin type name that picks its rows. A Border passes through its own
    /// Uid, so "Map", "Info", "Browser", "Child" and "Macro" can only come from a Border. A
    /// TextBlock is "Output" only when its Uid says so, and anything unlisted gives "", which adds
    /// no type rows.
    /// </summary>
    private static string ResolveSkinControlType(FrameworkElement element) => element switch
    {
        Border border => border.Uid,
        TabControl => "Tabs",
        Menu => "Menu",
        TextBox => "Input",
        TextBlock block when block.Uid == "Output" => "Output",
        TextBlock => "Label",
        Button or CheckBox or RadioButton => "Button",
        ComboBox => "Select",
        ProgressBar => "Bar",
        Grid => "Grid",
        Image => "Image",
        _ => ""
    };

    /// <summary>
    /// Works on every selected element that is neither the main window nor editor-locked. When none
    /// are left it returns before SaveHistory, so no empty undo step is recorded.
    /// </summary>
    private void ApplyAutoAnchors()
    {
        var elements = _selectedElements.OfType<FrameworkElement>()
            .Where(element => !IsMainWindow(element) && !IsEditorLocked(element))
            .ToArray();
        if (elements.Length == 0)
        {
            return;
        }

        // History is saved once, before any Tag changes, so a single undo restores the anchors of
        // every element in the batch.
        SaveHistory(null);
        foreach (var element in elements)
        {
            // Negative canvas positions are clamped to 0 before the anchor pair for each axis is
            // computed against the design parent's size.
            var left = Math.Max(0, Canvas.GetLeft(element));
            var top = Math.Max(0, Canvas.GetTop(element));
            var width = GetElementSize(element, FrameworkElement.WidthProperty);
            var height = GetElementSize(element, FrameworkElement.HeightProperty);
            var parentSize = GetDesignParentSize(element);
            var horizontal = CpfAnchorLayout.AutoAnchorAxis(left, width, parentSize.Width);
            var vertical = CpfAnchorLayout.AutoAnchorAxis(top, height, parentSize.Height);
            var properties = ParseSkinProperties(element.Tag?.ToString());
            // Item1 of each axis forms anchor1 and Item2 forms anchor2, rounded by the "0" format.
            // Horizontal (12.4, 87.6) and vertical (5, 95) give "12,5" and "88,95".
            properties["anchor1"] = $"{horizontal.Item1:0},{vertical.Item1:0}";
            properties["anchor2"] = $"{horizontal.Item2:0},{vertical.Item2:0}";
            // All other keys from the parsed Tag are kept and the string is rebuilt from the whole
            // dictionary, so only the two anchor keys change.
            element.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
        }
        // The refresh runs once, after every element is rewritten. The grid, overlay and layer
        // list then show the new Tags, and MarkDirty flags the unsaved change.
        UpdatePropertyGrid();
        UpdateSelectionOverlay();
        RefreshLayerList();
        MarkDirty();
    }

    /// <summary>
    /// Same filter, history step and Tag rewrite as ApplyAutoAnchors. The difference is that every
    /// element gets the two given strings exactly as passed, with nothing computed from its
    /// position or size.
    /// </summary>
    private void ApplyAnchorPreset(string anchor1, string anchor2)
    {
        var elements = _selectedElements.OfType<FrameworkElement>()
            .Where(element => !IsMainWindow(element) && !IsEditorLocked(element))
            .ToArray();
        if (elements.Length == 0)
        {
            return;
        }

        // Saving before the loop lets one undo revert the preset for the whole selection.
        SaveHistory(null);
        foreach (var element in elements)
        {
            var properties = ParseSkinProperties(element.Tag?.ToString());
            properties["anchor1"] = anchor1;
            properties["anchor2"] = anchor2;
            // The Tag is rebuilt from the full dictionary, so keys other than the anchors survive
            // the preset.
            element.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
        }
        UpdatePropertyGrid();
        UpdateSelectionOverlay();
        RefreshLayerList();
        MarkDirty();
    }
}
