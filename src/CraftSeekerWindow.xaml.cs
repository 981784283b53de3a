/*
 * Builds WPF controls from string-keyed property dictionaries and connects their events to skin
 * commands. Each factory reads its own keys and falls back to a fixed default whenever a value is
 * missing or does not parse. Numbers are parsed with the invariant culture and clamped to fixed
 * ranges. WireRuntimeControlEvents takes an already-built control and a property dictionary, and
 * hooks each event to RunSkinCommand. RunSkinCommand sends slash commands to HandleCommand and
 * procedure names to the network session or the local interpreter. Image loading and command
 * errors are reported through the shared _resourceWarnings list and the chat log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace codelanguage;

public partial class CraftSeekerWindow : Window
{
    /// <summary>
    /// Returns a three-slot grid: the first pane canvas (tag "left"), a 5-pixel splitter, and the
    /// second pane canvas (tag "right"). The first canvas keeps the default row and column 0, so
    /// only the splitter and second pane need explicit placement.
    /// </summary>
    private static Grid CreateRuntimeChildPaneGrid(IReadOnlyDictionary<string, string> properties, Brush background)
    {
        string orientation = properties.GetValueOrDefault("orientation", "horizontal");
        // The split is a percentage for the first pane, and the second pane gets the remainder as
        // star sizes. For example, splitter=30 gives 30* and 70*. Values outside 10..90,
        // non-finite values, and unparsable text all fall back to 50.
        double split = double.TryParse(properties.GetValueOrDefault("splitter", "50"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed)
            && double.IsFinite(parsed) && parsed is >= 10 and <= 90 ? parsed : 50;
        // The flag is true for every orientation except "vertical" (case-insensitive), including
        // the default "horizontal". When true, the panes are laid out as side-by-side columns;
        // otherwise they are stacked rows.
        bool vertical = !orientation.Equals("vertical", StringComparison.OrdinalIgnoreCase);

        var grid = new Grid();
        var left = new Canvas { Tag = "left", Background = background, ClipToBounds = true };
        var right = new Canvas { Tag = "right", Background = background, ClipToBounds = true };
        var splitter = new GridSplitter
        {
            Background = Brushes.Gray,
            ShowsPreview = true,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };
        // The "lock" value only takes effect if it parses as a boolean. The default "none" does
        // not parse, so the splitter stays draggable.
        if (bool.TryParse(properties.GetValueOrDefault("lock", "none"), out bool locked))
        {
            splitter.IsEnabled = !locked;
        }
        // The middle track is Auto-sized, so it takes exactly the splitter's fixed thickness.
        // PreviousAndNext makes a drag resize the two star tracks on either side of it.
        if (vertical)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(split, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - split, GridUnitType.Star) });
            Grid.SetColumn(splitter, 1);
            Grid.SetColumn(right, 2);
            splitter.Width = 5;
            splitter.ResizeDirection = GridResizeDirection.Columns;
            splitter.Cursor = Cursors.SizeWE;
        }
        else
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(split, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100 - split, GridUnitType.Star) });
            Grid.SetRow(splitter, 1);
            Grid.SetRow(right, 2);
            splitter.Height = 5;
            splitter.ResizeDirection = GridResizeDirection.Rows;
            splitter.Cursor = Cursors.SizeNS;
        }
        grid.Children.Add(left);
        grid.Children.Add(splitter);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// The typeOverride argument replaces the "button-type" property, so callers can force a kind
    /// regardless of the declaration. Any type other than "checkbox" or "radio" falls through to a
    /// plain push button.
    /// </summary>
    private static Control CreateRuntimeButton(string text, IReadOnlyDictionary<string, string> properties, Brush foreground, Brush background,
        string typeOverride = null)
    {
        // An unparsable "is-checked" counts as false rather than failing.
        bool isChecked = bool.TryParse(properties.GetValueOrDefault("is-checked", "false"), out bool parsedChecked) && parsedChecked;
        // An empty group name is passed through unchanged to the radio button.
        string radioGroup = properties.GetValueOrDefault("group", "");
        string type = (typeOverride ?? properties.GetValueOrDefault("button-type", "pushbutton")).ToLowerInvariant();
        Control control = type switch
        {
            "checkbox" => new CheckBox { Content = text, Foreground = foreground, Background = background, IsChecked = isChecked, Padding = new Thickness(4) },
            "radio"    => new RadioButton { Content = text, Foreground = foreground, Background = background, IsChecked = isChecked, GroupName = radioGroup, Padding = new Thickness(4) },
            _          => new Button { Content = text, Foreground = foreground, Background = background, BorderBrush = Brushes.Gray }
        };
        // "is-default" applies only to push buttons. It is set only when the value parses, so a
        // missing or malformed value leaves the WPF default.
        if (control is Button btn && bool.TryParse(properties.GetValueOrDefault("is-default", "false"), out bool isDefault))
            btn.IsDefault = isDefault;
        return control;
    }

    /// <summary>
    /// Returns a PasswordBox when "is-password" is true, and otherwise a TextBox. Both receive the
    /// same text, brushes and length limit.
    /// </summary>
    private static FrameworkElement CreateRuntimeInput(string text, IReadOnlyDictionary<string, string> properties, Brush foreground, Brush background)
    {
        bool multiLine = bool.TryParse(properties.GetValueOrDefault("multi-line", "false"), out bool parsedMultiLine) && parsedMultiLine;
        bool isPassword = bool.TryParse(properties.GetValueOrDefault("is-password", "false"), out bool parsedPassword) && parsedPassword;
        // A MaxLength of 0 means no limit in WPF. Negative input clamps to 0, so it also means
        // unlimited, and values above one million are capped.
        int maxLength = int.TryParse(properties.GetValueOrDefault("max-length", "0"),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedMax)
            ? Math.Clamp(parsedMax, 0, 1_000_000) : 0;
        if (isPassword)
        {
            return new PasswordBox
            {
                Password = text,
                Foreground = foreground,
                Background = background,
                Padding = new Thickness(4),
                MaxLength = maxLength
            };
        }

        // Multi-line mode both accepts Return and wraps text. In single-line mode, Return is not
        // inserted into the text and stays available to the key handler that runs on-enter.
        var textBox = new TextBox
        {
            Text = text,
            Foreground = foreground,
            Background = background,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsReturn = multiLine,
            TextWrapping = multiLine ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxLength = maxLength
        };
        return textBox;
    }

    private static Control CreateRuntimeBar(IReadOnlyDictionary<string, string> properties, Brush foreground, Brush background)
    {
        // Returns the fallback when the key is missing, unparsable, infinite or NaN.
        static double ReadFinite(IReadOnlyDictionary<string, string> values, string key, double fallback) =>
            double.TryParse(values.GetValueOrDefault(key), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed)
                ? parsed : fallback;

        double minimum = ReadFinite(properties, "minimum", 0);
        double maximum = ReadFinite(properties, "maximum", 100);
        // Guarantees a positive range. For example, minimum=50 and maximum=20 becomes 50..150.
        if (maximum <= minimum) maximum = minimum + 100;
        // A missing value defaults to the maximum, so an unconfigured bar shows full. An
        // out-of-range value is pulled into the range.
        double value = Math.Clamp(ReadFinite(properties, "value", maximum), minimum, maximum);

        bool isSlider = bool.TryParse(properties.GetValueOrDefault("is-slider", "false"), out bool parsedSlider) && parsedSlider;
        if (isSlider)
        {
            return new Slider
            {
                Value = value,
                Minimum = minimum,
                Maximum = maximum,
                Foreground = foreground,
                Background = background,
                TickFrequency = Math.Max(1, (maximum - minimum) / 100)
            };
        }

        return new ProgressBar
        {
            Value = value,
            Minimum = minimum,
            Maximum = maximum,
            Foreground = foreground,
            Background = background
        };
    }

    /// <summary>
    /// Builds a combo box from the DreamSeeker-style "choices" property.
    /// </summary>
    /// <param name="properties">Control properties.</param>
    /// <param name="foreground">Foreground brush.</param>
    /// <param name="background">Background brush.</param>
    /// <param name="text">The control's text: the choices the interface designer lists, separated by |.</param>
    /// <returns>A configured combo box.</returns>
    private static ComboBox CreateRuntimeSelect(IReadOnlyDictionary<string, string> properties, Brush foreground, Brush background, string text)
    {
        // Lookup order is "choices", then "items", then the control text. Only when all three are
        // absent or the text is empty does it use a built-in placeholder list.
        string raw = properties.GetValueOrDefault("choices", properties.GetValueOrDefault("items", string.IsNullOrEmpty(text) ? "Select...|Option 1|Option 2" : text));
        // The '|' separator wins whenever it appears; otherwise the text is split on commas. For
        // example, "a, b ,c" yields a, b, c. Empty entries are dropped and at most 256 choices are
        // kept.
        string[] choices = (raw.Contains('|') ? raw.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            : raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Take(256).ToArray();
        var combo = new ComboBox
        {
            Foreground = foreground,
            Background = background
        };
        foreach (string choice in choices)
        {
            combo.Items.Add(choice);
        }

        string selected = properties.GetValueOrDefault("selected", properties.GetValueOrDefault("value", ""));
        // The initial selection matches "selected" (or, failing that, "value") by case-insensitive
        // text. When nothing matches, SelectedItem is set to null.
        combo.SelectedItem = combo.Items.Cast<object>().FirstOrDefault(item =>
            string.Equals(item.ToString(), selected, StringComparison.OrdinalIgnoreCase));
        // Falls back to the first choice, so a non-empty list always starts with something
        // selected.
        if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
        return combo;
    }

    /// <summary>
    /// Creates a requested image control from a DMI/CPI icon or an image file.
    /// </summary>
    /// <param name="source">Source path, icon path, or cache identifier.</param>
    /// <param name="properties">Declarative image properties.</param>
    /// <returns>A configured image instance.</returns>
    private FrameworkElement CreateRuntimeImage(string source, IReadOnlyDictionary<string, string> properties)
    {
        // A "source" property overrides the source argument.
        source = properties.GetValueOrDefault("source", source);
        var image = new Image
        {
            Stretch = properties.GetValueOrDefault("stretch", "uniform").ToLowerInvariant() switch
            {
                "fill" => Media.Stretch.Fill,
                "uniformtofill" or "uniform-to-fill" => Media.Stretch.UniformToFill,
                "none" => Media.Stretch.None,
                _ => Media.Stretch.Uniform
            }
        };
        if (string.IsNullOrWhiteSpace(source))
        {
            return image;
        }
        // Icon files go through ResolveIcon using the icon state and a direction that defaults to
        // 2. A null result is recorded as a warning, and the control is returned without an image.
        if (Path.GetExtension(source).Equals(".cpi", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(source).Equals(".dmi", StringComparison.OrdinalIgnoreCase))
        {
            image.Source = ResolveIcon(source,
                properties.GetValueOrDefault("icon-state", ""),
                int.TryParse(properties.GetValueOrDefault("direction", "2"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int parsedDirection) ? parsedDirection : 2);
            if (image.Source is null)
            {
                _resourceWarnings.Add($"Image control icon '{source}' could not be loaded.");
            }
            return image;
        }

        try
        {
            string assetPath = null;
            // Search order: a file URI, then a rooted path that exists, then relative candidates.
            // The candidates are the resource folder's "resource" subfolder, the resource folder
            // itself, and the project folder. The first existing file wins.
            if (Uri.TryCreate(source, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                assetPath = uri.LocalPath;
            }
            else if (Path.IsPathRooted(source) && File.Exists(source))
            {
                assetPath = source;
            }
            else
            {
                var candidates = new List<string>();
                if (!string.IsNullOrWhiteSpace(_resourcePath))
                {
                    candidates.Add(Path.Combine(_resourcePath, "resource", source));
                    candidates.Add(Path.Combine(_resourcePath, source));
                }
                if (!string.IsNullOrWhiteSpace(_projectPath))
                {
                    candidates.Add(Path.Combine(_projectPath, source));
                }
                assetPath = candidates.FirstOrDefault(File.Exists);
            }

            // A source that cannot be found adds a warning and returns an empty image instead of
            // throwing.
            if (assetPath is null)
            {
                _resourceWarnings.Add($"Image control source '{source}' could not be found.");
                return image;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards.
            // Freeze makes the bitmap read-only, which lets it be shared across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(Path.GetFullPath(assetPath), UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            _resourceWarnings.Add($"Image control source '{source}' could not be loaded: {ex.Message}");
        }
        return image;
    }

    /// <summary>
    /// Creates an empty generic UI container that the runtime can populate.
    /// </summary>
    /// <param name="background">Container background brush.</param>
    /// <returns>A container with an available layout pane.</returns>
    private static FrameworkElement CreateRuntimeContainer(Brush background)
    {
        var grid = new Grid
        {
            Background = background
        };
        // The single transparent canvas uses the same "left" tag as the first pane of the split
        // grid, so the two can be located the same way.
        grid.Children.Add(new Canvas
        {
            Tag = "left",
            Background = Brushes.Transparent,
            ClipToBounds = true
        });
        return grid;
    }

    /// <summary>
    /// Creates a grid whose rows and columns are equal and whose cells can be filled by the runtime.
    /// </summary>
    /// <param name="properties">Declarative grid properties, including cells.</param>
    /// <param name="background">Grid background brush.</param>
    /// <returns>A container with a uniform grid and an available layout pane.</returns>
    private static FrameworkElement CreateRuntimeGrid(IReadOnlyDictionary<string, string> properties, Brush background)
    {
        // The "cells" value is read as COLUMNSxROWS. For example, "3x5" gives 3 columns and 5
        // rows, and "3x" keeps 3 columns but defaults the rows to 4. Anything without exactly one
        // 'x' gives 4x4, and each count is clamped to 1..32.
        string[] dimensions = properties.GetValueOrDefault("cells", "4x4").Split(['x', 'X']);
        int columns = dimensions.Length == 2 && int.TryParse(dimensions[0], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int parsedColumns)
            ? Math.Clamp(parsedColumns, 1, 32) : 4;
        int rows = dimensions.Length == 2 && int.TryParse(dimensions[1], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int parsedRows)
            ? Math.Clamp(parsedRows, 1, 32) : 4;
        var grid = new Grid
        {
            Background = background,
            ClipToBounds = true
        };
        // The cell outlines are only visual. They are not hit-testable, and the canvas added after
        // them draws on top and receives input.
        var cells = new UniformGrid { Rows = rows, Columns = columns, IsHitTestVisible = false };
        for (int index = 0; index < rows * columns; index++)
        {
            cells.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 100, 100, 100)),
                BorderThickness = new Thickness(0.5),
                Background = Brushes.Transparent
            });
        }
        grid.Children.Add(cells);
        grid.Children.Add(new Canvas
        {
            Tag = "left",
            Background = Brushes.Transparent,
            ClipToBounds = true
        });
        return grid;
    }

    private void WireRuntimeControlEvents(FrameworkElement control, IReadOnlyDictionary<string, string> properties)
    {
        // Every event property defaults to an empty string. An empty string means the event is
        // either not hooked or is ignored by RunSkinCommand.
        string command = properties.GetValueOrDefault("command", "");
        string onClick = properties.GetValueOrDefault("on-click", "");
        string onEnter = properties.GetValueOrDefault("on-enter", "");
        string onChange = properties.GetValueOrDefault("on-change", "");
        string onFocus = properties.GetValueOrDefault("on-focus", "");
        string onBlur = properties.GetValueOrDefault("on-blur", "");
        string onShow = properties.GetValueOrDefault("on-show", "");
        string onHide = properties.GetValueOrDefault("on-hide", "");

        if (control is ButtonBase button)
        {
            // "command" takes priority over "on-click" for any ButtonBase, including check boxes
            // and radio buttons.
            button.Click += (_, _) => RunSkinCommand(command.Length > 0 ? command : onClick);
        }
        if (control is TextBox textBox)
        {
            // The "no-command" lookup runs on each keypress, against the captured dictionary. If
            // it is true, Return falls through to the control's default handling. Otherwise
            // "on-enter" (or, failing that, "command") runs and the key is marked handled.
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return
                    || properties.TryGetValue("no-command", out string noCommand) && bool.TryParse(noCommand, out bool suppress) && suppress)
                    return;
                RunSkinCommand(onEnter.Length > 0 ? onEnter : command);
                e.Handled = true;
            };
            if (onChange.Length > 0) textBox.TextChanged += (_, _) => RunSkinCommand(onChange);
        }
        if (control is PasswordBox passwordBox)
        {
            passwordBox.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Return
                    || properties.TryGetValue("no-command", out string noCommand) && bool.TryParse(noCommand, out bool suppress) && suppress)
                    return;
                RunSkinCommand(onEnter.Length > 0 ? onEnter : command);
                e.Handled = true;
            };
            if (onChange.Length > 0) passwordBox.PasswordChanged += (_, _) => RunSkinCommand(onChange);
        }
        // Both checking and unchecking run the same on-change command, so the command cannot tell
        // the two apart from the event alone.
        if (control is CheckBox checkBox && onChange.Length > 0) checkBox.Checked += (_, _) => RunSkinCommand(onChange);
        if (control is CheckBox uncheckBox && onChange.Length > 0) uncheckBox.Unchecked += (_, _) => RunSkinCommand(onChange);
        // Radio buttons fire on-change only when they become checked. When one is deselected
        // because another in its group is chosen, it does not fire.
        if (control is RadioButton radioButton && onChange.Length > 0) radioButton.Checked += (_, _) => RunSkinCommand(onChange);
        if (control is ComboBox comboBox && properties.TryGetValue("on-select", out string onSelect) && onSelect.Length > 0)
            comboBox.SelectionChanged += (_, _) => RunSkinCommand(onSelect);
        if (control is Slider slider && onChange.Length > 0)
            slider.ValueChanged += (_, _) => RunSkinCommand(onChange);
        if (control is TabControl tabControl && properties.TryGetValue("on-tab", out string onTab) && onTab.Length > 0)
            tabControl.SelectionChanged += (_, _) => RunSkinCommand(onTab);
        // Menus use "on-select". Only leaf items get the command, through the recursive walk
        // below.
        if (control is Menu menu && properties.TryGetValue("on-select", out string onMenuSelect) && onMenuSelect.Length > 0)
            WireRuntimeMenuItemEvents(menu.Items, onMenuSelect);
        // The command runs only when the control itself gains or loses focus. Focus moving to or
        // from its internal children does not trigger it.
        if (onFocus.Length > 0)
            control.GotKeyboardFocus += (_, e) => { if (ReferenceEquals(e.OriginalSource, control)) RunSkinCommand(onFocus); };
        if (onBlur.Length > 0)
            control.LostKeyboardFocus += (_, e) => { if (ReferenceEquals(e.OriginalSource, control)) RunSkinCommand(onBlur); };
        // One handler covers both directions. If only one of on-show or on-hide is set, the other
        // direction passes an empty command, which RunSkinCommand ignores.
        if (onShow.Length > 0 || onHide.Length > 0)
            control.IsVisibleChanged += (_, _) => RunSkinCommand(control.IsVisible ? onShow : onHide);
    }

    private void WireRuntimeMenuItemEvents(ItemCollection items, string command)
    {
        // Items with child MenuItems are treated as submenus and are searched recursively. Only
        // items without children get the click handler, so every leaf in the tree runs the same
        // command.
        foreach (var item in items.OfType<MenuItem>())
        {
            if (item.Items.OfType<MenuItem>().ToArray().Length == 0)
                item.Click += (_, _) => RunSkinCommand(command);
            else
                WireRuntimeMenuItemEvents(item.Items, command);
        }
    }

    /// <summary>
    /// Runs a skin-supplied command, either by invoking a named procedure or by using Craft Seeker's slash commands.
    /// </summary>
    /// <param name="command">A slash command or a procedure name, optionally followed by one string argument.</param>
    private void RunSkinCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }
        string trimmed = command.Trim();
        // Splits into at most two parts: the name, and the rest as a single argument. For example,
        // "Say hello world" gives the name "Say" and the argument "hello world".
        string[] parts = trimmed.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string first = parts.FirstOrDefault() ?? "";
        // A leading slash hands the entire trimmed text, arguments included, to the slash-command
        // handler. This happens before any connection check.
        if (first.StartsWith('/'))
        {
            HandleCommand(trimmed);
            return;
        }

        // A trailing "()" is removed, so "North()" and "North" name the same procedure.
        string procName = first.EndsWith("()", StringComparison.Ordinal) ? first[..^2] : first;
        if (_player is null || !_isConnected)
        {
            AppendChat($"[ERROR] Cannot run skin procedure '{procName}' without a connected player.\n");
            return;
        }
        // Remote sessions send the name and an optional string argument over the network. Send
        // failures are reported in chat with a scroll to the bottom.
        if (IsRemoteSession)
        {
            try
            {
                _networkSession.SendProcedureCall(procName, parts.Length > 1 ? [parts[1]] : []);
            }
            catch (Exception ex)
            {
                AppendChat($"[ERROR] Skin procedure '{procName}' failed: {ex.Message}\n"); ChatScroll.ScrollToBottom();
            }
            return;
        }
        // The player is the default target. The client is used only when the player has no such
        // procedure and the client does.
        CraftValue target = _player.GetProc(procName) == null && _interpreter.GetClient()?.GetProc(procName) != null ? _interpreter.GetClient() : _player; // a client proc (North(), a client verb) runs on the client
        CraftValue[] args = parts.Length > 1 ? [CraftValue.FromString(parts[1])] : [];
        // The procedure runs off the UI thread. Its failures are marshalled back through the
        // Dispatcher because chat output touches WPF controls.
        _ = Task.Run(async () =>
        {
            try
            {
                await _interpreter.CallProc(target, procName, args).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() => { AppendChat($"[ERROR] Skin procedure '{procName}' failed: {ex.Message}\n"); ChatScroll.ScrollToBottom(); });
            }
        });
    }

    /// <summary>
    /// Builds a nested menu from '|'-separated paths whose levels are separated by '&gt;'. For
    /// example, "File&gt;Open|File&gt;Save|Help" gives a File menu containing Open and Save, plus a
    /// top-level Help.
    /// </summary>
    private static Menu CreateRuntimeMenu(string paths, Brush foreground, Brush background)
    {
        var menu = new Menu { Foreground = foreground, Background = background };
        foreach (string raw in paths.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            ItemCollection current = menu.Items;
            MenuItem item = null;
            foreach (string label in raw.Split('>', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Existing headers are reused by case-insensitive match, so paths that share a
                // prefix merge under one item instead of creating duplicates.
                item = current.OfType<MenuItem>().FirstOrDefault(candidate =>
                    string.Equals(candidate.Header?.ToString(), label, StringComparison.OrdinalIgnoreCase));
                if (item is null)
                {
                    item = new MenuItem { Header = label };
                    current.Add(item);
                }
                current = item.Items;
            }
        }
        return menu;
    }
}
