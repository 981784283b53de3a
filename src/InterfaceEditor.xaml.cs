/*
 * Supports the interface editor's layout, property, image and document commands. Resizing goes
 * through ReflowAnchoredCanvas, which moves each child by its anchor and, for Child and SubWindow
 * containers, uses GetChildPaneSize to get old and new pane sizes so it can walk into the nested
 * pane canvases. Skin properties are kept as a semicolon-joined string in each element's Tag; they
 * are parsed into a dictionary, edited through property items and written back to the Tag. Images
 * are decoded at a size limited by their layout box and a pixel budget. The New and Open handlers
 * replace the document only after ConfirmDiscardChanges agrees.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace codelanguage
{
    public partial class InterfaceEditor
    {
        /// <summary>
        /// Returns the size available to one named pane of a container that is width by height.
        /// Window and SubWindow skins give their whole area inside the border. Other skins split
        /// that inner area by the splitter percentage, minus a 5-unit gap between the panes.
        /// </summary>
        private CpfSize GetChildPaneSize(Border container, string paneName, double width, double height)
        {
            string skinType = container.Uid;
            if (skinType is "Window" or "SubWindow")
                return new CpfSize(
                    Math.Max(0, width - container.BorderThickness.Left - container.BorderThickness.Right),
                    Math.Max(0, height - container.BorderThickness.Top - container.BorderThickness.Bottom));
            Dictionary<string, string> skinProperties = ParseSkinProperties(container.Tag?.ToString());
            // The flag is true unless orientation is exactly "vertical", ignoring case. A missing
            // orientation counts as "horizontal", so by default the panes sit side by side and
            // split the width.
            bool vertical = !skinProperties.GetValueOrDefault("orientation", "horizontal").Equals("vertical", StringComparison.OrdinalIgnoreCase);
            // The splitter is parsed with the invariant culture. Text that cannot be parsed falls
            // back to an even 50/50 split.
            if (!double.TryParse(skinProperties.GetValueOrDefault("splitter", "50"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double split)) split = 50d;
            double outerW = Math.Max(0, width - container.BorderThickness.Left - container.BorderThickness.Right);
            double outerH = Math.Max(0, height - container.BorderThickness.Top - container.BorderThickness.Bottom);
            if (vertical)
            {
                // Example: an inner width of 205 with splitter 30 leaves 200. The "right" pane
                // gets 200 - 60 = 140, and any other pane name gets 60.
                double available = Math.Max(0, outerW - 5);
                double first = available * split / 100d;
                return new CpfSize(paneName.Equals("right", StringComparison.OrdinalIgnoreCase) ? available - first : first, outerH);
            }
            double availableHeight = Math.Max(0, outerH - 5);
            double firstHeight = availableHeight * split / 100d;
            return new CpfSize(outerW, paneName.Equals("right", StringComparison.OrdinalIgnoreCase) ? availableHeight - firstHeight : firstHeight);
        }

        /// <summary>
        /// Uses an explicit stack instead of recursion to go through nested pane canvases. Each
        /// entry pairs a canvas with its size before and after the change, so every level reflows
        /// against its own parent size. The excluded element is never moved or resized.
        /// </summary>
        private void ReflowAnchoredCanvas(Canvas parentCanvas, CpfSize oldSize, CpfSize newSize, UIElement? excluded = null)
        {
            Stack<(Canvas Parent, CpfSize Old, CpfSize New)> walk = new();
            walk.Push((parentCanvas, oldSize, newSize));
            while (walk.Count > 0)
            {
                (Canvas currentCanvas, CpfSize currentOldSize, CpfSize currentNewSize) = walk.Pop();
                for (int i = currentCanvas.Children.Count - 1; i >= 0; i--)
                {
                    UIElement child = currentCanvas.Children[i];
                    if (ReferenceEquals(child, excluded)) continue;
                    // Canvas.GetLeft and GetTop return NaN when no position is set. These are read
                    // as 0 so the anchor maths gets finite values.
                    double oldLeft = double.IsFinite(Canvas.GetLeft(child)) ? Canvas.GetLeft(child) : 0d;
                    double oldTop = double.IsFinite(Canvas.GetTop(child)) ? Canvas.GetTop(child) : 0d;
                    double oldWidth = GetElementSize(child, FrameworkElement.WidthProperty);
                    double oldHeight = GetElementSize(child, FrameworkElement.HeightProperty);
                    Dictionary<string, CpfSize>? oldPaneSizes = null;
                    // Pane sizes are recorded from the pre-move width and height before the child
                    // changes. Afterwards they are compared with the pane sizes for the moved
                    // size. Panes without a Tag are treated as "left".
                    if (child is Border oldContainer && oldContainer.Uid is "Child" or "SubWindow")
                        oldPaneSizes = GetChildPaneCanvases(oldContainer).ToDictionary(panel => panel.Tag?.ToString() ?? "left", panel => GetChildPaneSize(oldContainer, panel.Tag?.ToString() ?? "left", oldWidth, oldHeight), StringComparer.OrdinalIgnoreCase);
                    string? anchor = child is FrameworkElement childFrameworkElement ? childFrameworkElement.Tag?.ToString() : null;
                    // The child's Tag is passed as the anchor string, so a control's anchor
                    // settings live in the same Tag text as its other skin properties.
                    CpfRect moved = CpfAnchorLayout.Reflow(new CpfRect(oldLeft, oldTop, oldWidth, oldHeight), currentOldSize, currentNewSize, anchor);
                    Canvas.SetLeft(child, moved.Left); Canvas.SetTop(child, moved.Top);
                    child.SetValue(FrameworkElement.WidthProperty, moved.Width); child.SetValue(FrameworkElement.HeightProperty, moved.Height);
                    if (child is Border container && container.Uid is "Child" or "SubWindow" && oldPaneSizes is not null)
                        foreach (Canvas paneCanvas in GetChildPaneCanvases(container).ToArray())
                        {
                            string paneName = paneCanvas.Tag?.ToString() ?? "left";
                            // A pane name missing from the recorded sizes gets the default CpfSize
                            // as its old size.
                            walk.Push((paneCanvas, oldPaneSizes.GetValueOrDefault(paneName), GetChildPaneSize(container, paneName, moved.Width, moved.Height)));
                        }
                }
            }
        }

        /// <summary>
        /// Example: a normal control with min-width "10" is raised to the floor of 16. A max-width
        /// of "8" is then lifted to that minimum, so max is never below min. An aspect-ratio of
        /// "16:9" gives about 1.778. The default "none" does not split into two parts, so aspect
        /// stays null.
        /// </summary>
        private static (double MinWidth, double MaxWidth, double MinHeight, double MaxHeight, double? Aspect) GetControlLimits(UIElement element)
        {
            Dictionary<string, string> properties = ParseSkinProperties((element as FrameworkElement)?.Tag?.ToString());
            // The main window has a floor of 400 by 300. Other controls have a floor of 16 by 16.
            double minWidth = ParseLimit(properties.GetValueOrDefault("min-width"), IsMainWindow(element) ? 400 : 16, 0);
            double minHeight = ParseLimit(properties.GetValueOrDefault("min-height"), IsMainWindow(element) ? 300 : 16, 0);
            double absoluteMinW = IsMainWindow(element) ? 400 : 16, absoluteMinH = IsMainWindow(element) ? 300 : 16;
            minWidth = Math.Clamp(Math.Max(minWidth, absoluteMinW), absoluteMinW, DmfInterfaceDocument.MaximumCanvasDimension); minHeight = Math.Clamp(Math.Max(minHeight, absoluteMinH), absoluteMinH, DmfInterfaceDocument.MaximumCanvasDimension);
            double maxWidth = ParseLimit(properties.GetValueOrDefault("max-width"), DmfInterfaceDocument.MaximumCanvasDimension, minWidth), maxHeight = ParseLimit(properties.GetValueOrDefault("max-height"), DmfInterfaceDocument.MaximumCanvasDimension, minHeight);
            maxWidth = Math.Clamp(Math.Max(minWidth, maxWidth), minWidth, DmfInterfaceDocument.MaximumCanvasDimension); maxHeight = Math.Clamp(Math.Max(minHeight, maxHeight), minHeight, DmfInterfaceDocument.MaximumCanvasDimension);
            double? aspect = null;
            string[] parts = properties.GetValueOrDefault("aspect-ratio", "none").Split(':');
            if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rw) && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rh) && rh > 0 && rw > 0)
            {
                double ratio = rw / rh;
                // Ratios outside 0.00001 to 100000 are dropped, which leaves the control with no
                // aspect lock.
                if (double.IsFinite(ratio) && ratio >= 0.00001 && ratio <= 100000) aspect = ratio;
            }
            return (minWidth, maxWidth, minHeight, maxHeight, aspect);
        }

        /// <summary>
        /// Empty text, "none", unparsable text, infinite values and values of zero or less all
        /// return the fallback. Valid positive values are raised to at least the minimum.
        /// </summary>
        private static double ParseLimit(string? text, double fallback, double minimum)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Equals("none", StringComparison.OrdinalIgnoreCase)) return fallback;
            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) && value > 0 ? Math.Max(minimum, value) : fallback;
        }

        /// <summary>
        /// Accepts only finite sizes from 1 to 512, parsed with the invariant culture.
        /// </summary>
        private static bool TryParseFontSize(string? value, out double size) =>
            double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out size) && double.IsFinite(size) && size is >= 1 and <= 512;

        /// <summary>
        /// Only Controls, TextBlocks and Borders that directly hold a TextBlock are changed. Any
        /// other element is left as it is, without an error.
        /// </summary>
        private static void ApplyFontFamily(FrameworkElement element, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new FormatException("Font family cannot be empty.");
            switch (element)
            {
                case Control c: c.FontFamily = new FontFamily(value); break;
                case TextBlock t: t.FontFamily = new FontFamily(value); break;
                case Border { Child: TextBlock t }: t.FontFamily = new FontFamily(value); break;
            }
        }

        private static void ApplyFontSize(FrameworkElement element, double size)
        {
            switch (element)
            {
                case Control c: c.FontSize = size; break;
                case TextBlock t: t.FontSize = size; break;
                case Border { Child: TextBlock t }: t.FontSize = size; break;
            }
        }

        private static void ApplyTextColor(FrameworkElement element, string? color)
        {
            // An unrecognised colour string makes the conversion throw before any element changes,
            // so the caller's handler sees the error.
            Brush brush = (Brush)new BrushConverter().ConvertFromString(color!)!;
            switch (element)
            {
                case Control c: c.Foreground = brush; break;
                case TextBlock t: t.Foreground = brush; break;
                case Border { Child: TextBlock t }: t.Foreground = brush; break;
            }
        }

        /// <summary>
        /// Adds a true/false row to the property list. The shown value is normalised to "True" or
        /// "False", and a stored value that cannot be parsed shows the default. The dictionary is
        /// captured by the setter, so every edit changes that same dictionary.
        /// </summary>
        private void AddSkinBooleanProperty(
            FrameworkElement element,
            Dictionary<string, string> properties,
            string key,
            bool defaultValue)
        {
            string current = properties.GetValueOrDefault(key, defaultValue ? "true" : "false");
            _properties.Add(new PropertyItem(key, bool.TryParse(current, out bool value) ? value.ToString() : (defaultValue ? "True" : "False"), text =>
            {
                if (!bool.TryParse(text, out bool enabled)) throw new FormatException("Enter true or false.");
                // Hiding the main window is refused before anything is written, so its Tag never
                // stores is-visible=false through this editor.
                if (key.Equals("is-visible", StringComparison.OrdinalIgnoreCase) && IsMainWindow(element) && !enabled)
                    throw new InvalidOperationException("Main Window is the game window and cannot be hidden as a child control.");
                properties[key] = enabled ? "true" : "false";
                // The whole dictionary is serialised back into the Tag after each edit, so keys
                // not shown as rows are kept as well.
                element.Tag = string.Join(";", properties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
                if (key.Equals("is-checked", StringComparison.OrdinalIgnoreCase))
                {
                    if (element is CheckBox checkBox) checkBox.IsChecked = enabled;
                    if (element is RadioButton radio) radio.IsChecked = enabled;
                }
                // is-disabled is the opposite of IsEnabled: a value of true disables the element.
                if (key.Equals("is-disabled", StringComparison.OrdinalIgnoreCase)) element.IsEnabled = !enabled;
                if (key.Equals("is-visible", StringComparison.OrdinalIgnoreCase)) element.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            }, false));
        }

        private static Dictionary<string, string> ParseSkinProperties(string? source) => DmfInterfaceDocument.ParseProperties(source);

        /// <summary>
        /// Parses with the current culture, while skin properties parse with the invariant culture.
        /// With positive set, zero and negative values are rejected before the setter runs.
        /// </summary>
        private static void TrySetNumber(string? text, Action<double> setter, bool positive = false)
        {
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value) || !double.IsFinite(value))
                throw new FormatException("Enter a valid finite number.");
            if (positive && value <= 0d) throw new ArgumentOutOfRangeException(nameof(text), "Value must be greater than zero.");
            setter(value);
        }

        private string? GetInterfaceDirectory()
        {
            // Returns null while the document has never been saved or opened. Relative image paths
            // then resolve against the process working directory.
            return string.IsNullOrWhiteSpace(_filePath) ? null : Path.GetDirectoryName(_filePath);
        }

        private static void SetImageSource(Image image, string source, string? baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                image.Source = null;
                return;
            }

            try
            {
                // Absolute URIs are used as they are. Any other text is treated as a file path
                // relative to the interface's folder.
                Uri imageUri = Uri.TryCreate(source, UriKind.Absolute, out Uri? absoluteUri)
                    ? absoluteUri
                    : new Uri(Path.GetFullPath(source, string.IsNullOrWhiteSpace(baseDirectory) ? System.Environment.CurrentDirectory : baseDirectory), UriKind.Absolute);

                // DelayCreation lets the frame's pixel size and codec be read before choosing a
                // decode size.
                var decoder = BitmapDecoder.Create(imageUri, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (decoder.Frames.Count == 0) throw new InvalidDataException("The image contains no decodable frames.");
                BitmapFrame sourceFrame = decoder.Frames[0];
                int pixelWidth = sourceFrame.PixelWidth;
                int pixelHeight = sourceFrame.PixelHeight;
                if (pixelWidth <= 0 || pixelHeight <= 0) throw new InvalidDataException("The image has invalid dimensions.");
                long pixels = (long)pixelWidth * pixelHeight;
                string mimeTypes = decoder.CodecInfo.MimeTypes;
                bool progressiveCodec = mimeTypes.Contains("image/png", StringComparison.OrdinalIgnoreCase)
                    || mimeTypes.Contains("image/jpeg", StringComparison.OrdinalIgnoreCase);
                // Only PNG and JPEG are treated as scalable while decoding. Other formats above
                // the pixel budget are logged and shown as empty.
                if (pixels > MaximumImageDecodePixels && !progressiveCodec)
                {
                    DiagnosticLog.Write($"Skipped high-resolution image that cannot be scaled during decode: {pixelWidth}x{pixelHeight}.");
                    image.Source = null;
                    return;
                }
                double layoutWidth = GetElementSize(image, FrameworkElement.WidthProperty);
                double layoutHeight = GetElementSize(image, FrameworkElement.HeightProperty);
                // Without a usable layout size, the image is treated as having a 4096 by 4096 box.
                if (!double.IsFinite(layoutWidth) || layoutWidth <= 0) layoutWidth = 4096d;
                if (!double.IsFinite(layoutHeight) || layoutHeight <= 0) layoutHeight = 4096d;
                // The scale is the smallest of three limits: fit the layout box without enlarging,
                // keep the long side at 4096 or less, and keep the pixel count within budget.
                // Example: an 8000x4000 image in a 400x300 box gets min(0.05, 0.075) = 0.05 here,
                // so it decodes 400 pixels wide.
                double requestedScale = Math.Min(1d, Math.Min(layoutWidth / pixelWidth, layoutHeight / pixelHeight));
                requestedScale = Math.Min(requestedScale, 4096d / Math.Max(pixelWidth, pixelHeight));
                requestedScale = Math.Min(requestedScale, Math.Sqrt(MaximumImageDecodePixels / (double)pixels));
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit instead of keeping the stream open
                // for later reads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                if (requestedScale < 1d)
                {
                    // Only the longer side's decode size is set, so the decoder keeps the aspect
                    // ratio.
                    if (pixelWidth >= pixelHeight) bitmap.DecodePixelWidth = Math.Max(1, (int)Math.Floor(pixelWidth * requestedScale));
                    else bitmap.DecodePixelHeight = Math.Max(1, (int)Math.Floor(pixelHeight * requestedScale));
                }
                bitmap.UriSource = imageUri;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only, so it can be shared across threads.
                bitmap.Freeze();
                image.Source = bitmap;
            }
            catch
            {
                // Any failure, such as a bad path, an unreadable file or an unsupported format,
                // leaves the image empty and does not raise an error.
                image.Source = null;
            }
        }

        #region Document operations

        private void Toolbar_New_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardChanges()) return;

            ResetHistory();
            // The element cache is cleared along with the canvas children, so nothing holds on to
            // the old document's elements.
            _designElementsCache = null;
            DesignCanvas.Children.Clear();
            _verticalGuides.Clear();
            _horizontalGuides.Clear();
            SetDesignCanvasSize(DmfInterfaceDocument.CanvasWidth, DmfInterfaceDocument.CanvasHeight);
            _selectedElements.Clear();
            RefreshLayerList();
            _selectedElement = null;
            _properties.Clear();
            UpdateSelectionOverlay();
            _filePath = null;
            _legacyJsonDocument = false;
            // The starter layout is a main window of 800x600 with map, info, output and input
            // panels laid out inside it.
            AddStarterControl("main", "Window", 0, 0, 800, 600, "can-resize=true;can-minimize=true;is-visible=true");
            AddStarterControl("map", "Map", 0, 0, 540, 500, "is-default=true;view-size=15x15;zoom=0");
            AddStarterControl("info", "Info", 545, 0, 255, 300, "is-default=false;is-visible=true", "Info (runtime stat panel + verbs)");
            AddStarterControl("output", "Output", 545, 305, 255, 220, "is-default=true;max-lines=1000;is-visible=true");
            AddStarterControl("input", "Input", 545, 530, 255, 32, "is-default=true;multi-line=false;no-command=false;is-visible=true");
            // The new document is marked unsaved right away, so closing it or opening another file
            // asks for confirmation first.
            _hasUnsavedChanges = true;
            SelectElement(DesignCanvas.Children[0]);
            UpdateDocumentTitle();
            UpdateStatus();
        }

        private void AddStarterControl(string name, string type, double left, double top, double width, double height, string properties, string? text = null)
        {
            // Map panels get a dark fill and all other panels a light one. The display text
            // defaults to the type name.
            Border border = CreatePanel(type, width, height, text ?? type, type == "Map" ? "#30343B" : "#F4F4F4");
            border.Name = name;
            // The Tag holds the raw skin property string that ParseSkinProperties reads later.
            border.Tag = properties;
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);
            AddEditorElement(border, null);
        }

        private void Toolbar_Open_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                Title = "Open Interface",
                Filter = "Craft++ Interface (*.cpf)|*.cpf|Legacy JSON interface (*.json)|*.json|All Files (*.*)|*.*"
            };

            // The file is picked before the discard prompt. Cancelling either step leaves the
            // current document as it was.
            if (dialog.ShowDialog() != true) return;
            if (!ConfirmDiscardChanges()) return;
            LoadInterfaceFile(dialog.FileName);
        }

        #endregion
    }
}
