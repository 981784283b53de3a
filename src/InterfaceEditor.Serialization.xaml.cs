/*
 * Converts editor controls to and from a flat serialized record and back again. The record holds a
 * type name, text, source, background, id, position, size and a semicolon-separated property
 * string. SerializeElement maps each supported WPF control to a type name and text, merges the
 * property list kept in the element's Tag, then adds the parent pane and the editor lock before
 * re-joining the list. CreateElementFromSerialized goes the other way: it builds a control from
 * the type name, then applies name, background, text colour, font, enabled and visible state,
 * child split, macro summary and size limits from the parsed properties. Both directions parse
 * with ParseSkinProperties and re-join with DmfInterfaceDocument.FormatProperty, so property
 * strings keep one key/value format across a round trip.
 */
global using SerializedElement = codelanguage.CpfControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace codelanguage
{
    public partial class InterfaceEditor : UserControl
    {
        /// <summary>
        /// Returns null for a null element and for any control type not handled in the switch
        /// below. Canvas.GetLeft and GetTop give NaN when no position was set, so non-finite values
        /// are stored as 0. Width and Height are read straight from the dependency properties, so
        /// an Auto size stays NaN.
        /// </summary>
        public static SerializedElement? SerializeElement(UIElement element)
        {
            if (element == null) return null;

            var ser = new SerializedElement
            {
                Left = double.IsFinite(Canvas.GetLeft(element)) ? Canvas.GetLeft(element) : 0,
                Top = double.IsFinite(Canvas.GetTop(element)) ? Canvas.GetTop(element) : 0,
                Width = (double)element.GetValue(WidthProperty),
                Height = (double)element.GetValue(HeightProperty),
                Id = (element is FrameworkElement fe) ? (fe.Name ?? "") : ""
            };

            // Background
            ser.Background = element switch
            {
                Control c => c.Background?.ToString() ?? "",
                TextBlock tb => tb.Background?.ToString() ?? "",
                Grid g => g.Background?.ToString() ?? "",
                _ => ""
            };

            // Properties: preserve existing (e.g., "text-color") if any
            if (element is FrameworkElement f && f.Tag is string propsExisting)
            {
                // A Border whose Tag is the word "Macro" carries no property list, so that Tag is
                // not copied. Other Borders have their Properties set again from the Tag in the
                // Border case below.
                if (!(element is Border borderTag && borderTag.Tag is string tagValue && tagValue == "Macro"))
                {
                    ser.Properties = propsExisting;
                }
            }

            // Specific types
            switch (element)
            {
                case TabControl tc:
                    // Tab headers are joined with "|", so tabs "Main" and "Options" give
                    // "Main|Options". The same list is stored under "tabs", and the selected
                    // header is stored under "current-tab", or an empty string when no tab is
                    // selected.
                    ser.Type = "Tabs";
                    ser.Text = string.Join("|", tc.Items.OfType<TabItem>().Select(t => t.Header?.ToString() ?? ""));
                    var tabProperties = ParseSkinProperties(ser.Properties);
                    tabProperties["tabs"] = ser.Text;
                    tabProperties["current-tab"] = ((tc.SelectedItem as TabItem)?.Header?.ToString() ?? "");
                    // The tab list is written both to Text and to the property string; the loader
                    // reads the "tabs" property first and falls back to Text.
                    ser.Properties = string.Join(";", tabProperties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
                    break;

                case Menu m:
                    ser.Type = "Menu";
                    ser.Text = "";
                    break;

                case CheckBox cb:
                    // Check boxes and radio buttons are stored under the plain "Button" type; the
                    // loader tells them apart only by a button-type entry already present in the
                    // Tag properties.
                    ser.Type = "Button";
                    ser.Text = cb.Content?.ToString();
                    break;

                case RadioButton rb:
                    ser.Type = "Button";
                    ser.Text = rb.Content?.ToString();
                    break;

                case Button b:
                    ser.Type = "Button";
                    ser.Text = b.Content?.ToString();
                    break;

                case ComboBox cbo:
                    ser.Type = "Select";
                    // Items are joined with "|" using each item's ToString; the loader splits this
                    // text again with ParseSelectOptions.
                    ser.Text = string.Join("|", cbo.Items.Cast<object>().Select(o => o.ToString() ?? ""));
                    break;

                case ProgressBar pb:
                    ser.Type = "Bar";
                    // Only the range is kept, as invariant-culture "min|max" such as "0|100"; the
                    // bar's current Value is not stored.
                    ser.Text = pb.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + pb.Maximum.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;

                case TextBlock textBlock:
                    // distinguish Output vs Label
                    ser.Type = string.Equals(textBlock.Uid, "Output", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(textBlock.Name, "Output", StringComparison.OrdinalIgnoreCase)
                        ? "Output" : "Label";
                    // An element is treated as Output when its Uid or Name equals "Output",
                    // ignoring case; the loader sets both on Output blocks, so either one is
                    // enough to keep the type.
                    ser.Text = textBlock.Text;
                    break;

                case Image im:
                    ser.Type = "Image";
                    ser.Source = im.Source?.ToString();
                    break;

                case TextBox textBox:
                    ser.Type = "Input";
                    ser.Text = textBox.Text;
                    break;

                case Grid g2:
                    ser.Type = "Grid";
                    break;

                case Border border:
                    {
                        // A Border counts as a macro placeholder when its child TextBlock text
                        // starts with "Macro set". Otherwise the type comes from the Uid, then
                        // from the Tag string, then defaults to "Panel".
                        bool macroContainer = (border.Child as TextBlock)?.Text.StartsWith("Macro set", StringComparison.Ordinal) == true;
                        ser.Type = macroContainer
                            ? "Macro"
                            : (string.IsNullOrEmpty(border.Uid) ? border.Tag as string ?? "Panel" : border.Uid);

                        // Text
                        ser.Text = (border.Uid == "Window" || border.Uid == "SubWindow")
                            ? border.ToolTip?.ToString() ?? border.Name
                            : (border.Child as TextBlock)?.Text ?? "";
                        // Window and SubWindow take their title from the ToolTip, falling back to
                        // the element name. Other Borders store the text of their child TextBlock.
                        ser.Background = border.Background?.ToString() ?? "";
                        // For a macro the Tag holds the macro source, which the loader puts back
                        // into the Tag. For every other Border the Tag is the property list.
                        if (ser.Type == "Macro")
                            ser.Source = border.Tag?.ToString() ?? "";
                        else
                            ser.Properties = border.Tag as string ?? "";
                        break;
                    }

                default:
                    return null;
            }

            // pull out stored properties
            var props = ParseSkinProperties(ser.Properties);

            // Window records get no parent entry. Other elements record the pane they sit in: a
            // Canvas with a string Tag whose container is a Border one or two levels above it. For
            // example, an element on the right pane of a Child named "split1" gets
            // parent=split1:right.
            if (!ser.Type.Equals("Window", StringComparison.OrdinalIgnoreCase))
            {
                //also only gets used if the canvas isnt null duh
                if (VisualTreeHelper.GetParent(element) is Canvas parentCanvas && parentCanvas.Tag is string t
                    && (VisualTreeHelper.GetParent(parentCanvas) as Border ?? VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(parentCanvas)) as Border) is { } container)
                    props["parent"] = container.Name + (t == "right" ? ":right" : ""); // the pane it stands in, under the container's current name
            }
            // Any stored editor-locked entry is dropped and added again only when the element is
            // currently locked, so an unlocked element never keeps a "true" carried over from its
            // Tag.
            props.Remove("editor-locked");
            if (IsEditorLocked(element))
                props["editor-locked"] = "true";

            ser.Properties = string.Join(";", props.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));

            return ser;
        }

        /// <summary>
        /// Returns null for a null record, a blank type or a type not listed in the switch. Note
        /// that Checkbox and Radio records have their Properties rewritten in place on the passed
        /// record.
        /// </summary>
        public static UIElement? CreateElementFromSerialized(SerializedElement ser)
        {
            if (ser == null || string.IsNullOrWhiteSpace(ser.Type)) return null;

            UIElement? result = null;

            switch (ser.Type)
            {
                case "Checkbox":
                case "Radio":
                    // A skin's Checkbox/Radio record is a button of that button-type.
                    ser.Properties = $"button-type={ser.Type.ToLowerInvariant()};{ser.Properties}";
                    goto case "Button";
                case "Button":
                    var buttonProperties = ParseSkinProperties(ser.Properties);
                    var buttonType = buttonProperties.GetValueOrDefault("button-type", "pushbutton");
                    // The button counts as checked only when is-checked parses as a boolean true;
                    // a missing or unparsable value means unchecked.
                    var isChecked = bool.TryParse(buttonProperties.GetValueOrDefault("is-checked"), out var parsedChecked) && parsedChecked;

                    // button-type is matched ignoring case. Any value other than checkbox or
                    // radio, including the default pushbutton, builds a plain Button, and a null
                    // Text falls back to a per-kind caption.
                    FrameworkElement buttonControl = buttonType.Equals("checkbox", StringComparison.OrdinalIgnoreCase)
                        ? new CheckBox
                        {
                            Content = ser.Text ?? "Check Box",
                            Width = ser.Width,
                            Height = ser.Height,
                            IsChecked = isChecked
                        }
                        : buttonType.Equals("radio", StringComparison.OrdinalIgnoreCase)
                            ? new RadioButton
                            {
                                Content = ser.Text ?? "Radio Button",
                                Width = ser.Width,
                                Height = ser.Height,
                                IsChecked = isChecked
                            }
                            : new Button
                            {
                                Content = ser.Text ?? "Button",
                                Width = ser.Width,
                                Height = ser.Height
                            };

                    result = buttonControl;
                    break;

                case "Label":
                    result = new TextBlock
                    {
                        Text = ser.Text ?? "Label",
                        Width = ser.Width,
                        Height = ser.Height
                    };
                    break;

                case "Output":
                    result = new TextBlock
                    {
                        Text = ser.Text ?? "Output...",
                        Width = ser.Width,
                        Height = ser.Height,
                        TextWrapping = TextWrapping.Wrap,
                        Background = Brushes.White,
                        Name = "Output",
                        Uid = "Output"
                    };
                    break;

                case "Input":
                    var tbNew = new TextBox
                    {
                        Text = ser.Text ?? ""
                    };
                    tbNew.Width = ser.Width;
                    tbNew.Height = ser.Height;
                    result = tbNew;
                    break;

                case "Image":
                    var imageNew = new Image
                    {
                        Width = ser.Width,
                        Height = ser.Height,
                        Stretch = System.Windows.Media.Stretch.Uniform
                    };
                    // An invalid or unloadable image source is swallowed, which leaves an empty
                    // Image at the requested size.
                    if (!string.IsNullOrWhiteSpace(ser.Source))
                    {
                        try
                        {
                            imageNew.Source = (ImageSource)new ImageSourceConverter().ConvertFromString(ser.Source)!;
                        }
                        catch { /* ignore invalid image source */ }
                    }
                    result = imageNew;
                    break;

                case "Grid":
                    var gridNew = new Grid();
                    gridNew.Width = ser.Width;
                    gridNew.Height = ser.Height;
                    gridNew.Background = Brushes.LightGray;
                    result = gridNew;
                    break;

                case "Select":
                    // The first option is preselected, or SelectedIndex is -1 when the text yields
                    // no options.
                    var options = ParseSelectOptions(ser.Text);
                    var comboNew = new ComboBox
                    {
                        Width = ser.Width,
                        Height = ser.Height,
                        ItemsSource = options,
                        SelectedIndex = options.Length > 0 ? 0 : -1
                    };
                    result = comboNew;
                    break;

                case "Tabs":
                    var tabProperties = ParseSkinProperties(ser.Properties);
                    result = CreateTabControl(
                        ser.Width,
                        ser.Height,
                        tabProperties.GetValueOrDefault("tabs") ?? ser.Text,
                        tabProperties.GetValueOrDefault("current-tab"));
                    break;

                case "Menu":
                    var menuProperties = ParseSkinProperties(ser.Properties);
                    // Menu items come from the "items" property, then from Text, then from a
                    // two-entry File menu default.
                    result = CreateMenuControl(ser.Width, ser.Height, menuProperties.GetValueOrDefault("items") ?? ser.Text ?? "File>New|File>Open");
                    break;

                case "Bar":
                    // Ser.Text holds our "min|max" string
                    var parts = (ser.Text ?? "0|100").Split('|');

                    double.TryParse(parts.ElementAtOrDefault(0),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var minVal);
                    double.TryParse(parts.ElementAtOrDefault(1),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var maxVal);

                    // Create the bar
                    var barNew = new ProgressBar
                    {
                        Width = ser.Width,
                        Height = ser.Height,
                        Minimum = minVal,
                        Maximum = maxVal > minVal ? maxVal : 100,
                        // Give it a sensible default so it’s visible at design time:
                        Value = (maxVal > minVal ? (minVal + (maxVal - minVal) * 0.65) : 65)
                    };
                    result = barNew;
                    break;

                case "Window":
                case "Panel":
                case "Child":
                case "Info":
                case "Map":
                case "SubWindow":
                case "Browser":
                    // All container kinds share CreatePanel; the type name is passed along so the
                    // panel can differ per kind.
                    result = CreatePanel(ser.Type, ser.Width, ser.Height, ser.Text, ser.Background);
                    break;

                case "Macro":
                    // The macro source is kept in Tag and the Uid is "Macro". The default "Macro
                    // set" text is what SerializeElement checks to recognise a macro when saving.
                    var macroPlaceholder = new Border
                    {
                        Uid = "Macro",
                        Width = ser.Width,
                        Height = ser.Height,
                        Background = System.Windows.Media.Brushes.LemonChiffon,
                        BorderBrush = System.Windows.Media.Brushes.DarkGoldenrod,
                        BorderThickness = new Thickness(1),
                        Tag = ser.Source ?? ""
                    };
                    macroPlaceholder.Child = new TextBlock
                    {
                        Text = ser.Text ?? "Macro set",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(6),
                        Foreground = System.Windows.Media.Brushes.DarkSlateGray
                    };
                    result = macroPlaceholder;
                    break;
            }

            // The Name is assigned only when IsValidControlName accepts the id, because WPF throws
            // when a Name is not a valid identifier.
            if (result is FrameworkElement frameworkElement && IsValidControlName(ser.Id))
            {
                frameworkElement.Name = ser.Id;
            }
            // Serialization reads a Border's type back from its Uid, so the record type is stamped
            // onto it here. Macro placeholders keep the Uid "Macro" set above.
            if (result is Border installedBorder && ser.Type != "Macro")
            {
                installedBorder.Uid = ser.Type;
            }
            var props = ParseSkinProperties(ser.Properties);
            if (ser.Type.Equals("Browser", StringComparison.OrdinalIgnoreCase) && props.TryGetValue("html-content", out var rawHtml))
            {
                // Unescaping and then escaping leaves the text escaped exactly once: "a b" and
                // "a%20b" both end as "a%20b". This only changes the parsed copy, which reaches
                // the Tag further down.
                props["html-content"] = Uri.EscapeDataString(Uri.UnescapeDataString(rawHtml));
            }
            // The null check comes after the properties are parsed, so unknown types still return
            // null here before any styling is applied.
            if (result == null)
            {
                return null;
            }
            // The lock is held through SetEditorLocked rather than in the Tag; only a value that
            // parses as true locks the element.
            SetEditorLocked(result, props.TryGetValue("editor-locked", out var lockedValue) && bool.TryParse(lockedValue, out var parsedLocked) && parsedLocked);
            // background
            if (!string.IsNullOrWhiteSpace(ser.Background))
            {
                try
                {
                    // An invalid colour string is ignored. Only Control, TextBlock, Border and
                    // Grid results receive the brush.
                    var conv = new System.Windows.Media.BrushConverter();
                    var br = (System.Windows.Media.Brush)conv.ConvertFromString(ser.Background)!;
                    switch (result)
                    {
                        case Control c: c.Background = br; break;
                        case TextBlock tb: tb.Background = br; break;
                        case Border b: b.Background = br; break;
                        case Grid g: g.Background = br; break;
                    }
                }
                catch { /* ignore */ }
            }

            // text-color
            if (props.TryGetValue("text-color", out var colorStr))
            {
                try
                {
                    ApplyTextColor(result as FrameworkElement, colorStr!);
                }
                catch { /* ignore invalid colors */ }
            }

            // disabled state
            if (props.TryGetValue("is-disabled", out var disabledValue) && bool.TryParse(disabledValue, out var isDisabled) && isDisabled)
            {
                result.IsEnabled = false;
            }
            // Without a font-family entry the element falls back to Arial, and font-size below
            // defaults to "12", so every loaded control gets an explicit font.
            if (props.TryGetValue("font-family", out var fontFamily))
            {
                try
                {
                    ApplyFontFamily(result as FrameworkElement, fontFamily);
                }
                catch { /* ignore */ }
            }
            else
            {
                try
                {
                    ApplyFontFamily(result as FrameworkElement, "Arial");
                }
                catch { /* ignore */ }
            }
            if (TryParseFontSize(props.GetValueOrDefault("font-size", "12"), out var fontSize))
            {
                ApplyFontSize(result as FrameworkElement, fontSize);
            }
            // The Tag is rewritten only when the record has properties and is not a macro, because
            // a macro's Tag holds its source. editor-locked is removed first, since the lock is
            // stored separately.
            if (result is FrameworkElement installedFrameworkElement && !string.IsNullOrWhiteSpace(ser.Properties)
                 && !ser.Type.Equals("Macro", StringComparison.OrdinalIgnoreCase))
            {
                props.Remove("editor-locked");
                installedFrameworkElement.Tag = string.Join(";", props.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
                // is-visible=false collapses the element, except for the main window, which stays
                // visible.
                if (!IsMainWindow(result) && props.TryGetValue("is-visible", out var visibleValue)
                    && bool.TryParse(visibleValue, out var visible) && !visible)
                {
                    installedFrameworkElement.Visibility = Visibility.Collapsed;
                }
            }
            // Child containers have their split panes set up from the parsed properties.
            if (result is Border childContainer && result.Uid == "Child")
            {
                ConfigureChildSplit(childContainer, props);
            }
            // When a macro has a bindings entry, its placeholder text is replaced with a summary
            // of the validated bindings; any failure keeps the default text.
            if (result is Border macroContainer && result.Uid == "Macro" && macroContainer.Child is TextBlock macroText
                && props.TryGetValue("bindings", out var bindingText))
            {
                try
                {
                    macroText.Text = FormatMacroSummary(ValidateMacroBindings(bindingText));
                }
                catch { /* ignore invalid macro text props at render */ }
            }
            // Size is clamped last, after every other property is applied, so a width or height
            // saved outside the control's limits is pulled back into range.
            if (result is FrameworkElement sizedElement)
            {
                var limits = GetControlLimits(result);
                sizedElement.Width = Math.Clamp(sizedElement.Width, limits.MinWidth, limits.MaxWidth);
                sizedElement.Height = Math.Clamp(sizedElement.Height, limits.MinHeight, limits.MaxHeight);
            }
            return result;
        }

        /// <summary>
        /// Returns the pane canvases of a container, left before right. Within a Grid, canvases
        /// tagged "right" sort after all others, and the stable OrderBy keeps the rest in child
        /// order.
        /// </summary>
        private static IEnumerable<Canvas> GetChildPaneCanvases(Border container)
        {
            if (container.Child is Grid panesGrid)
            {
                return panesGrid.Children.OfType<Canvas>()
                    .OrderBy(canvas => canvas.Tag?.ToString() == "right" ? 1 : 0)
                    .ToArray();
            }

            if (container.Child is Canvas loneCanvas)
            {
                // A lone canvas in a Window or SubWindow gets the Tag "left" when it has none.
                // SerializeElement only records a parent for canvases with a string Tag, so this
                // lets children of single-pane windows save their parent.
                if ((container.Uid == "SubWindow" || container.Uid == "Window") && loneCanvas.Tag == null)
                {
                    loneCanvas.Tag = "left";
                }
                return [loneCanvas];
            }

            // Any other container has no panes, so an empty array is returned.
            return Array.Empty<Canvas>();
        }

        /// <summary>
        /// Builds a SubWindow Border with a clipping Canvas as its single pane. A non-positive size
        /// falls back to 320x240, an invalid or empty background keeps WhiteSmoke, and a blank
        /// title becomes "Window". The title is stored in the ToolTip, which SerializeElement reads
        /// back as the window's text, and the Tag starts with the default window property list.
        /// </summary>
        private static Border CreateSubWindowControl(double width, double height, string title, string? background = null)
        {
            Brush brush = Brushes.WhiteSmoke;
            if (!string.IsNullOrWhiteSpace(background))
            {
                try
                {
                    brush = (Brush)new BrushConverter().ConvertFromString(background)!;
                }
                catch
                {
                    // ignore invalid serialized color values
                }
            }
            var panel = new Border
            {
                Uid = "SubWindow",
                Width = width > 0 ? width : 320,
                Height = height > 0 ? height : 240,
                Background = brush,
                BorderBrush = Brushes.SteelBlue,
                BorderThickness = new Thickness(1),
                ToolTip = string.IsNullOrWhiteSpace(title) ? "Window" : title,
                Tag = "can-resize=true;can-minimize=true;titlebar=true;statusbar=false;min-size=200x160"
            };
            panel.Child = new Canvas
            {
                Background = Brushes.Transparent,
                ClipToBounds = true
            };
            return panel;
        }
    }
}
