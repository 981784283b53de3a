/*
 * Code-behind for a WPF window that edits one icon file through the IconEditor control and the
 * CraftIconFile it holds. The constructor loads the file, picks a first state (or adds one to an
 * empty file), fills the state, direction, palette and frame controls, and wires the editor
 * events. A failed load only sets _loadFailed and a message in Tag; OnContentRendered later shows
 * the message and closes the window, and the populate and status methods do nothing while that
 * flag is set. Handlers that change the file call MarkModified and then UpdateIconDirtyStatus,
 * which refreshes the status text and the title's asterisk. The frame panel is rebuilt in full
 * after any change to the selected frame or direction, or to the frame list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace codelanguage
{
    public partial class IconEditorWindow : Window
    {
        /// <summary>
        /// Used only for the file name in the title and the save status; a null path gives a null
        /// name, which is shown as an empty string.
        /// </summary>
        private string? _filePath;
        /// <summary>
        /// Set when loading fails; it turns the populate methods, the dirty status and the
        /// file-change handler into no-ops and makes OnContentRendered warn and close.
        /// </summary>
        private bool _loadFailed;
        /// <summary>
        /// True only while UpdateStateMetadataControls writes the delay box and movement checkbox,
        /// so their change handlers skip those programmatic writes instead of marking the file
        /// modified.
        /// </summary>
        private bool _updatingStateMetadata;

        public IconEditorWindow(string? filePath)
        {
            // Must run first: every named control used below is created here.
            InitializeComponent();
            _filePath = filePath;
            Title = "Icon Editor - " + (System.IO.Path.GetFileName(filePath) ?? "");
            // Wired before the load, so it is active even when loading fails; in that case
            // IconFile is null, IsModified is not true, and the close goes ahead without a prompt.
            Closing += IconEditorWindow_Closing;

            // Zoom presets
            double[] zooms = new double[] { 0.1, 0.25, 0.5, 1, 2, 4, 8, 12, 16, 24, 32 };
            // The labels are made with the current culture and parsed back with it below, so they
            // round-trip; FitZoomToViewport relies on this same list and label format to find its
            // combo item.
            foreach (var z in zooms)
                IconZoomCombo.Items.Add(z.ToString() + "x");
            IconZoomCombo.SelectionChanged += (_, _) =>
            {
                // Strips the trailing x from the label, so "0.25x" becomes 0.25 and is applied as
                // the editor zoom.
                var s = IconZoomCombo.SelectedItem as string;
                if (s != null && double.TryParse(s.TrimEnd('x'), out double z))
                    IconEditor.Zoom = z;
            };

            // FPS presets
            double[] fpsPresets = new double[] { 1, 2, 4, 6, 10, 15, 24, 30, 60 };
            foreach (var f in fpsPresets)
                IconFpsCombo.Items.Add(f);
            // Index 2 of the presets above is 4.
            IconFpsCombo.SelectedIndex = 2; // 4 FPS default

            // Load file
            IconEditor.IconFile = new CraftIconFile(filePath);
            // Load reports failure by returning false; its reason, if any, is read from LastError.
            bool ok = IconEditor.IconFile.Load();
            if (!ok)
            {
                // Nothing can be shown yet, so the message is kept in Tag and the constructor
                // returns early, leaving the editor and window events below unwired.
                _loadFailed = true;
                string detail = IconEditor.IconFile.LastError ?? "Failed to load icon file.";
                // Clearing IconFile makes the null checks in the save, undo and close handlers
                // treat the window as having no file.
                IconEditor.IconFile = null;
                Tag = detail;
                return;
            }
            else if (IconEditor.IconFile.States.Count == 0)
            {
                // Empty file: add a default state
                var state = IconEditor.IconFile.AddState("icon",
                    IconEditor.IconFile.IconWidth, IconEditor.IconFile.IconHeight);
                // The state is set before the combos and panels are filled because they read it;
                // SelectedDir is reset first because PopulateIconDirCombo uses it to choose its
                // selection.
                IconEditor.State = state;
                IconEditor.SelectedDir = 0;
                IconEditor.IsPlaying = false;
                PopulateIconStateCombo();
                PopulateIconDirCombo(state.DirCount);
                PopulateIconPalette();
                PopulateIconFramePanel();
                UpdateStateMetadataControls();
            }
            else
            {
                // Same sequence as the empty-file branch, but starting on the file's first state.
                IconEditor.State = IconEditor.IconFile.States[0];
                IconEditor.SelectedDir = 0;
                IconEditor.IsPlaying = false;
                PopulateIconStateCombo();
                PopulateIconDirCombo(IconEditor.State.DirCount);
                PopulateIconPalette();
                PopulateIconFramePanel();
                UpdateStateMetadataControls();
            }

            // Events
            IconEditor.FrameThumbnailsChanged += (s, e) => PopulateIconFramePanel();
            IconEditor.PrimaryColorChanged += (s, e) =>
            {
                // A null colour is shown as white, the same default that SwapColors_Click uses for
                // the primary colour.
                if (IconPalettePrimary != null) IconPalettePrimary.Fill = new SolidColorBrush(IconEditor.PrimaryColor ?? Colors.White);
            };
            IconEditor.SecondaryColorChanged += (s, e) =>
            {
                // A null colour is shown as black, the same default that SwapColors_Click uses for
                // the secondary colour.
                if (IconPaletteSecondary != null) IconPaletteSecondary.Fill = new SolidColorBrush(IconEditor.SecondaryColor ?? Colors.Black);
            };

            // Mouse coordinates display
            IconEditor.MouseMove += (_, e) =>
            {
                // Converts the control position to a pixel by dividing by the zoom and truncating;
                // for example, at 8x a position of 37.5 gives pixel 4.
                double zoom = IconEditor.Zoom;
                var p = e.GetPosition(IconEditor);
                int ix = (int)(p.X / zoom), iy = (int)(p.Y / zoom);
                if (IconEditor.State != null)
                {
                    // Clamping keeps the readout inside the image, so a pointer past the right or
                    // bottom edge shows the last column or row.
                    ix = Math.Clamp(ix, 0, IconEditor.State.Width - 1);
                    iy = Math.Clamp(iy, 0, IconEditor.State.Height - 1);
                }
                IconCoordText.Text = $"X: {ix}  Y: {iy}";
            };

            // Ctrl+Wheel zoom
            IconEditor.PreviewMouseWheel += (_, e) =>
            {
                // Without Ctrl the event is left alone, so the wheel scrolls as usual.
                if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
                // Moves one preset per wheel notch and clamps to the list; at 32x a further notch
                // up stays on the last index.
                int newZoomIdx = Math.Clamp(IconZoomCombo.SelectedIndex + (e.Delta > 0 ? 1 : -1), 0, IconZoomCombo.Items.Count - 1);
                if (newZoomIdx != IconZoomCombo.SelectedIndex)
                    IconZoomCombo.SelectedIndex = newZoomIdx;
                // Marked handled even at the ends of the range, so a Ctrl+wheel never also scrolls
                // the view.
                e.Handled = true;
            };

            // Dirty tracking
            IconEditor.EditMade += (_, _) => UpdateIconDirtyStatus();
            // FileChanged is static, so the handler is removed on Closed; otherwise the event
            // would keep a reference to the closed window.
            CraftIconFile.FileChanged += OnCraftIconFileChanged;
            Closed += (_, _) => CraftIconFile.FileChanged -= OnCraftIconFileChanged;

            // Initialize palette selection markers
            UpdatePaletteSelectionMarkers();

            // Keyboard shortcuts
            KeyDown += IconEditorWindow_KeyDown;
            // Lets the window itself take keyboard focus, so the KeyDown shortcuts can reach it.
            Focusable = true;
        }

        // --- File operations ---

        protected override void OnContentRendered(EventArgs e)
        {
            // Runs after the window's content has been shown, so the load-failure message appears
            // over a visible window and Close is called from a normal event.
            base.OnContentRendered(e);
            if (_loadFailed)
            {
                // Tag holds LastError or the constructor's fallback text; the fallback here
                // applies only when Tag holds no string.
                MessageBox.Show(Tag as string ?? "Failed to load icon file or file is empty.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }
            // Deferred to this point because the scroll viewer's ActualWidth and ActualHeight stay
            // 0 until layout has run, and the method returns early on a zero size.
            FitZoomToViewport();
        }

        /// <summary>
        /// Picks the largest zoom preset at which the whole image fits the scroll viewer. For a
        /// 384×284 area after padding and a 32×32 state, the fit is min(12, 8.875) = 8.875, so 8x
        /// is chosen. When even 0.1x is too large, 0.1 is still used. The matching combo item is
        /// then selected, so the combo and the zoom agree.
        /// </summary>
        private void FitZoomToViewport()
        {
            if (IconEditor?.State == null || IconScrollViewer == null)
                return;

            // Subtracted from both sides so the fitted image leaves a small margin inside the
            // viewer.
            const double zoomSidePadding = 16;
            double availW = IconScrollViewer.ActualWidth - zoomSidePadding;
            double availH = IconScrollViewer.ActualHeight - zoomSidePadding;
            if (availW <= 0 || availH <= 0)
                return;

            int iw = IconEditor.State.Width;
            int ih = IconEditor.State.Height;
            if (iw <= 0 || ih <= 0)
                return;

            double fit = Math.Min(availW / iw, availH / ih);
            // Must match the constructor's zoom list; a value missing here can never be chosen,
            // and a value missing there would leave the combo on its old item.
            double[] presets = new double[] { 0.1, 0.25, 0.5, 1, 2, 4, 8, 12, 16, 24, 32 };
            double best = presets[0];
            foreach (var p in presets)
            {
                if (p <= fit)
                    best = p;
            }

            IconEditor.Zoom = best;
            string label = best.ToString() + "x";
            for (int i = 0; i < IconZoomCombo.Items.Count; i++)
            {
                // The label is built with the same ToString plus "x" format as the combo items, so
                // an exact string match finds the item.
                if (IconZoomCombo.Items[i]?.ToString() == label)
                {
                    IconZoomCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        private void IconSave_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor?.IconFile != null)
            {
                if (IconEditor.IconFile.Save())
                {
                    // Runs before the status text is set, because it writes "Ready" or "Unsaved
                    // changes" itself; the saved message then replaces that text.
                    UpdateIconDirtyStatus();
                    IconStatusText.Text = "Saved: " + (System.IO.Path.GetFileName(_filePath) ?? "");
                }
                else
                {
                    MessageBox.Show("Failed to save icon file.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Warning);
                    IconStatusText.Text = "Save failed.";
                }
            }
        }

        private void IconFit_Click(object sender, RoutedEventArgs e)
        {
            FitZoomToViewport();
        }

        private void IconUndo_Click(object sender, RoutedEventArgs e) => IconEditor?.Undo();
        private void IconRedo_Click(object sender, RoutedEventArgs e) => IconEditor?.Redo();

        /// <summary>
        /// Prompts only when the file reports unsaved changes. Yes saves, and the close is
        /// cancelled when the save fails, with LastError shown. No closes without saving. Cancel
        /// keeps the window open.
        /// </summary>
        private void IconEditorWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (IconEditor?.IconFile?.IsModified != true)
                return;

            var result = MessageBox.Show(
                "This icon has unsaved changes. Save before closing?",
                "Unsaved Icon",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
            }
            else if (result == MessageBoxResult.Yes && !IconEditor.IconFile.Save())
            {
                MessageBox.Show(
                    IconEditor.IconFile.LastError ?? "Could not save the icon.",
                    "Save Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                e.Cancel = true;
            }
        }

        // --- Tool selection ---

        private void IconTool_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor == null) return;
            // Each toggle is checked only when it is the sender, so exactly one stays checked;
            // keyboard shortcuts pass the toggle as sender to get the same result.
            IconPencilTool.IsChecked = sender == IconPencilTool;
            IconSelectTool.IsChecked = sender == IconSelectTool;
            IconFillTool.IsChecked = sender == IconFillTool;
            IconRectTool.IsChecked = sender == IconRectTool;
            IconEllipseTool.IsChecked = sender == IconEllipseTool;
            IconLineTool.IsChecked = sender == IconLineTool;
            IconEraserTool.IsChecked = sender == IconEraserTool;
            IconPickTool.IsChecked = sender == IconPickTool;

            // A sender that matches no toggle leaves the current tool unchanged, even though every
            // toggle was unchecked above.
            if (sender == IconPencilTool) IconEditor.Tool = IconTool.Pencil;
            else if (sender == IconSelectTool) IconEditor.Tool = IconTool.Select;
            else if (sender == IconFillTool) IconEditor.Tool = IconTool.Fill;
            else if (sender == IconRectTool) IconEditor.Tool = IconTool.Rectangle;
            else if (sender == IconEllipseTool) IconEditor.Tool = IconTool.Ellipse;
            else if (sender == IconLineTool) IconEditor.Tool = IconTool.Line;
            else if (sender == IconEraserTool) IconEditor.Tool = IconTool.Eraser;
            else if (sender == IconPickTool) IconEditor.Tool = IconTool.PickColor;

            // Crosshair only for the eyedropper; any exception from setting the cursor is
            // swallowed.
            try { IconEditor.Cursor = IconEditor.Tool == IconTool.PickColor ? Cursors.Cross : Cursors.Arrow; }
            catch { }

            // The ellipse tool is labelled "Circle" in the status bar.
            IconStatusText.Text = IconEditor.Tool switch
            {
                IconTool.Pencil => "Pencil",
                IconTool.Select => "Selection",
                IconTool.Fill => "Flood Fill",
                IconTool.Rectangle => "Rectangle",
                IconTool.Ellipse => "Circle",
                IconTool.Line => "Line",
                IconTool.Eraser => "Eraser",
                IconTool.PickColor => "Eyedropper",
                _ => "Ready",
            };
        }

        // --- Animation ---

        private void IconPlay_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor == null || IconEditor.State == null) return;
            // Toggles playback and makes the button show the action that comes next.
            bool playing = !IconEditor.IsPlaying;
            IconEditor.IsPlaying = playing;
            IconPlayBtn.Content = playing ? "Stop" : "Play";
        }

        private void IconOnionSkin_Changed(object sender, RoutedEventArgs e)
        {
            if (IconEditor == null) return;
            IconEditor.ShowOnionSkin = IconOnionSkinChk?.IsChecked ?? false;
        }

        // --- Direction/State selection ---

        private void IconDir_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IconEditor == null || IconDirCombo?.SelectedItem == null) return;
            // The direction combo holds boxed ints, so the selected item converts directly to the
            // direction index.
            IconEditor.SelectedDir = Convert.ToInt32(IconDirCombo.SelectedItem);
            // Rebuilt so the yellow highlight moves to the newly selected direction.
            PopulateIconFramePanel();
        }

        private void IconState_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IconEditor == null || IconStateCombo?.SelectedItem is not string name)
                return;
            // The state is looked up by the name shown in the combo, so a state's Name must match
            // its combo entry.
            var state = IconEditor.IconFile?.GetState(name);
            if (state != null)
            {
                IconEditor.State = state;
                // Refilling the direction combo keeps the current direction when the new state has
                // it, and otherwise moves to that state's last direction.
                PopulateIconDirCombo(state.DirCount);
                PopulateIconFramePanel();
                UpdateStateMetadataControls();
            }
        }

        // --- Dreamseeker state metadata ---

        private void UpdateStateMetadataControls()
        {
            if (IconEditor?.State == null || IconDelayBox == null || IconMovementCheck == null)
                return;

            _updatingStateMetadata = true;
            // Shows at least 1, so a stored delay of 0 appears as "1"; the stored value does not
            // change until the user commits an edit.
            IconDelayBox.Text = Math.Max(1, IconEditor.State.Delay).ToString();
            IconMovementCheck.IsChecked = IconEditor.State.Movement;
            _updatingStateMetadata = false;
        }

        /// <summary>
        /// Commits the delay box to the current state. Text that is not an integer, or is below 1,
        /// is replaced by the stored value and explained in the status bar. An unchanged value
        /// returns early so the file is not marked modified. With a stored delay of 0 shown as "1",
        /// committing "1" differs from 0 and does mark it.
        /// </summary>
        private void IconDelay_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingStateMetadata || IconEditor?.State == null || IconEditor.IconFile == null)
                return;

            if (!int.TryParse(IconDelayBox.Text, out int delay) || delay < 1)
            {
                IconDelayBox.Text = Math.Max(1, IconEditor.State.Delay).ToString();
                IconStatusText.Text = "Delay must be a whole number of at least 1 decisecond.";
                return;
            }
            if (IconEditor.State.Delay == delay)
                return;

            IconEditor.State.Delay = delay;
            IconEditor.IconFile.MarkModified();
            UpdateIconDirtyStatus();
        }

        private void IconDelay_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits here; all other keys reach the text box normally.
            if (e.Key != Key.Enter)
                return;

            IconDelay_Changed(sender, new RoutedEventArgs());
            // Removing focus from the text box lets the window's single-key shortcuts work again,
            // since IconEditorWindow_KeyDown ignores keys while a TextBox is focused.
            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// Same pattern as the delay handler: programmatic updates are ignored, and the file is
        /// marked modified only when the value really changes.
        /// </summary>
        private void IconMovement_Changed(object sender, RoutedEventArgs e)
        {
            if (_updatingStateMetadata || IconEditor?.State == null || IconEditor.IconFile == null || IconMovementCheck == null)
                return;

            bool movement = IconMovementCheck.IsChecked == true;
            if (IconEditor.State.Movement == movement)
                return;

            IconEditor.State.Movement = movement;
            IconEditor.IconFile.MarkModified();
            UpdateIconDirtyStatus();
        }

        // --- FPS settings ---

        private void IconFps_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (IconEditor == null || IconFpsCombo?.SelectedItem == null) return;
            // The FPS combo holds boxed doubles, so the item converts straight to the playback
            // rate.
            IconEditor.PlaybackFps = Convert.ToDouble(IconFpsCombo.SelectedItem);
        }

        // --- Color selection ---

        private void ColorBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Rectangle rect)
            {
                // Clicking a swatch resets it: the one tagged "Primary" becomes white, and any
                // other becomes the secondary swatch and turns black.
                if (rect.Tag?.ToString() == "Primary")
                {
                    IconEditor.PrimaryColor = Colors.White; rect.Fill = Brushes.White;
                }
                else
                {
                    IconEditor.SecondaryColor = Colors.Black; rect.Fill = Brushes.Black;
                }
            }
        }

        private void SwapColors_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor == null) return;
            // Null colours are replaced with the white and black defaults before swapping, so both
            // values are concrete afterwards.
            var tempPrimary = IconEditor.PrimaryColor ?? Colors.White;
            var tempSecondary = IconEditor.SecondaryColor ?? Colors.Black;
            IconEditor.PrimaryColor = tempSecondary;
            IconEditor.SecondaryColor = tempPrimary;
            // The swatches are set here from the swapped values rather than read back from the
            // editor.
            if (IconPalettePrimary != null) IconPalettePrimary.Fill = new SolidColorBrush(tempSecondary);
            if (IconPaletteSecondary != null) IconPaletteSecondary.Fill = new SolidColorBrush(tempPrimary);
        }

        // --- Populate combos ---

        private void PopulateIconStateCombo()
        {
            // Rebuilds the list from the file's states and selects the first one; callers that
            // want another state select it by name afterwards.
            if (IconStateCombo == null || _loadFailed) return;
            IconStateCombo.Items.Clear();
            if (IconEditor?.IconFile != null)
                foreach (var s in IconEditor.IconFile.States)
                    IconStateCombo.Items.Add(s.Name);
            if (IconStateCombo.Items.Count > 0)
                IconStateCombo.SelectedIndex = 0;
        }

        private void PopulateIconDirCombo(int dirCount)
        {
            if (IconDirCombo == null || _loadFailed) return;
            IconDirCombo.Items.Clear();
            // Directions are listed as plain indices from 0 to dirCount − 1; a count of 0 leaves
            // the combo empty with nothing selected.
            for (int i = 0; i < dirCount; i++) IconDirCombo.Items.Add(i);
            if (IconDirCombo.Items.Count > 0)
                IconDirCombo.SelectedIndex = Math.Min(IconEditor?.SelectedDir ?? 0, dirCount - 1);
        }

        // --- Color Palette ---

        private void PopulateIconPalette()
        {
            if (IconPaletteGrid == null || _loadFailed) return;
            IconPaletteGrid.Items.Clear();
            // Fixed 16-colour palette; it does not depend on the file's contents.
            var colors = new List<Color>
            {
                Color.FromRgb(0, 0, 0), Color.FromRgb(255, 255, 255), Color.FromRgb(128, 128, 128), Color.FromRgb(192, 192, 192),
                Color.FromRgb(128, 0, 0), Color.FromRgb(255, 0, 0), Color.FromRgb(128, 128, 0), Color.FromRgb(255, 255, 0),
                Color.FromRgb(0, 128, 0), Color.FromRgb(0, 255, 0), Color.FromRgb(0, 128, 128), Color.FromRgb(0, 255, 255),
                Color.FromRgb(0, 0, 128), Color.FromRgb(0, 0, 255), Color.FromRgb(128, 0, 128), Color.FromRgb(255, 0, 255)
            };
            for (int i = 0; i < colors.Count; i++)
            {
                // A fresh local each pass, so each swatch's handlers capture that swatch's own
                // colour.
                var col = colors[i];
                var rect = new Rectangle { Width = 14, Height = 14, Fill = new SolidColorBrush(col), Stroke = Brushes.Gray, StrokeThickness = 0.5, Margin = new Thickness(1), Tag = col };
                // Left click sets the primary colour and right click sets the secondary one; both
                // mark the event handled so the click goes no further.
                rect.MouseLeftButtonDown += (_, e) => { if (IconEditor != null) { IconEditor.PrimaryColor = col; if (IconPalettePrimary != null) IconPalettePrimary.Fill = new SolidColorBrush(col); } e.Handled = true; };
                rect.MouseRightButtonDown += (_, e) => { if (IconEditor != null) { IconEditor.SecondaryColor = col; if (IconPaletteSecondary != null) IconPaletteSecondary.Fill = new SolidColorBrush(col); } e.Handled = true; };
                IconPaletteGrid.Items.Add(rect);
            }
        }

        private void UpdatePaletteSelectionMarkers()
        {
            if (IconPalettePrimary != null) { IconPalettePrimary.Stroke = Brushes.Yellow; IconPalettePrimary.StrokeThickness = 2; }
            if (IconPaletteSecondary != null) { IconPaletteSecondary.Stroke = Brushes.Gray; IconPaletteSecondary.StrokeThickness = 1; }
        }

        // --- Keyboard shortcuts ---

        private void IconEditorWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (IconEditor == null) return;
            // Lets the delay text box receive typed letters, digits and Delete instead of
            // triggering tool or zoom shortcuts.
            if (Keyboard.FocusedElement is TextBox) return;

            // With Ctrl held, only the save, undo, redo and clipboard keys apply, and the method
            // returns so a Ctrl combination never falls through to the single-key tools (Ctrl+S
            // saves rather than picking the select tool).
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.S: IconSave_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                    case Key.Z: IconEditor.Undo(); e.Handled = true; break;
                    case Key.Y: IconEditor.Redo(); e.Handled = true; break;
                    case Key.C: IconEditor.CopySelection(); e.Handled = true; break;
                    case Key.X: IconEditor.CutSelection(); e.Handled = true; break;
                    case Key.V: IconEditor.PasteClipboard(); e.Handled = true; break;
                }
                return;
            }

            switch (e.Key)
            {
                case Key.P: IconTool_Click(IconPencilTool, new RoutedEventArgs()); break;
                case Key.S: IconTool_Click(IconSelectTool, new RoutedEventArgs()); e.Handled = true; break;
                case Key.F: IconTool_Click(IconFillTool, new RoutedEventArgs()); break;
                case Key.R: IconTool_Click(IconRectTool, new RoutedEventArgs()); break;
                case Key.E: IconTool_Click(IconEllipseTool, new RoutedEventArgs()); break;
                case Key.L: IconTool_Click(IconLineTool, new RoutedEventArgs()); break;
                // Backspace and Delete switch to the eraser tool; they do not erase anything
                // themselves.
                case Key.Back:
                case Key.Delete:
                    IconTool_Click(IconEraserTool, new RoutedEventArgs());
                    break;
                case Key.I: IconTool_Click(IconPickTool, new RoutedEventArgs()); break;
                // Without Ctrl, X swaps the two colours; with Ctrl it cuts the selection.
                case Key.X: SwapColors_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.Space: IconPlay_Click(this, new RoutedEventArgs()); e.Handled = true; break;
                case Key.D0:
                case Key.NumPad0:
                    FitZoomToViewport();
                    e.Handled = true;
                    break;
                case Key.Add:
                case Key.OemPlus:
                    // Steps one zoom preset and clamps at both ends; changing SelectedIndex goes
                    // through the combo's handler, which applies the zoom.
                    IconZoomCombo.SelectedIndex = Math.Min(IconZoomCombo.Items.Count - 1, IconZoomCombo.SelectedIndex + 1);
                    e.Handled = true;
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    IconZoomCombo.SelectedIndex = Math.Max(0, IconZoomCombo.SelectedIndex - 1);
                    e.Handled = true;
                    break;
                case Key.OemComma:
                    // Comma and period step to the previous or next frame, clamped to the state's
                    // frames.
                    SelectFrame(Math.Max(0, IconEditor.SelectedFrame - 1));
                    e.Handled = true;
                    break;
                case Key.OemPeriod:
                    // With no state the upper bound becomes 0, and SelectFrame then returns
                    // without changes.
                    SelectFrame(Math.Min((IconEditor.State?.FrameCount ?? 1) - 1, IconEditor.SelectedFrame + 1));
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Clamps the frame into range, so with 0 frames the upper bound becomes 0, then rebuilds
        /// the panel to move the highlight.
        /// </summary>
        private void SelectFrame(int frame)
        {
            if (IconEditor?.State == null)
                return;
            IconEditor.SelectedFrame = Math.Clamp(frame, 0, Math.Max(0, IconEditor.State.FrameCount - 1));
            PopulateIconFramePanel();
        }

        // --- Frame Panel (shows frames for all directions) ---

        private void PopulateIconFramePanel()
        {
            // Rebuilds the whole panel: a label and a wrapping row for each direction, with a cell
            // for each frame, so it creates DirCount × FrameCount cells on every call.
            if (IconFramePanel == null || IconEditor?.State == null || _loadFailed) return;
            IconFramePanel.Children.Clear();
            var state = IconEditor.State;
            int thumbSize = 42;

            for (int d = 0; d < state.DirCount; d++)
            {
                // For-loop variables are shared across passes, so copies are taken for the click
                // handler to capture.
                int currentDir = d;
                var dirLabel = new TextBlock { Text = $"Dir {d}", Foreground = Brushes.Gray, FontSize = 10, Margin = new Thickness(4,4,0,1) };
                IconFramePanel.Children.Add(dirLabel);
                var framesRow = new WrapPanel { Margin = new Thickness(4, 0, 0, 4) };
                for (int f = 0; f < state.FrameCount; f++)
                {
                    int currentFrame = f;
                    var cell = new Border
                    {
                        Width = thumbSize - 4,
                        Height = thumbSize - 4,
                        BorderBrush = (currentDir == IconEditor.SelectedDir && currentFrame == IconEditor.SelectedFrame)
                            ? Brushes.Yellow : Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        Background = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                        Margin = new Thickness(2),
                        Tag = (currentDir, currentFrame)
                    };
                    // A null thumbnail leaves an empty dark cell; any non-null image is scaled
                    // uniformly into the 36-pixel area inside the 38-pixel cell.
                    var bmp = IconEditor.GetFrameThumbnail(currentDir, currentFrame);
                    if (bmp != null)
                    {
                        cell.Child = new System.Windows.Controls.Image
                        {
                            Source = bmp,
                            Width = thumbSize - 6,
                            Height = thumbSize - 6,
                            Stretch = Stretch.Uniform
                        };
                    }
                    cell.MouseLeftButtonDown += (_, e) =>
                    {
                        IconEditor.SelectedDir = currentDir;
                        IconEditor.SelectedFrame = currentFrame;
                        // Rebuilding replaces the clicked cell too, which is how the highlight
                        // moves.
                        PopulateIconFramePanel();
                        e.Handled = true;
                    };
                    framesRow.Children.Add(cell);
                }
                IconFramePanel.Children.Add(framesRow);
            }
        }

        // --- Transform operations ---

        private void FlipH_Click(object sender, RoutedEventArgs e)
        {
            IconEditor?.FlipHorizontal(); IconStatusText.Text = "Flipped H";
        }
        private void FlipV_Click(object sender, RoutedEventArgs e)
        {
            IconEditor?.FlipVertical(); IconStatusText.Text = "Flipped V";
        }
        private void RotateCW_Click(object sender, RoutedEventArgs e)
        {
            IconEditor?.Rotate90CW(); IconStatusText.Text = "Rotated CW";
        }
        private void RotateCCW_Click(object sender, RoutedEventArgs e)
        {
            IconEditor?.Rotate90CCW(); IconStatusText.Text = "Rotated CCW";
        }
        /// <summary>
        /// Shifts the image one pixel; negative x moves it left and negative y moves it up.
        /// </summary>
        private void ShiftLeft_Click(object sender, RoutedEventArgs e) => IconEditor?.Shift(-1, 0);
        private void ShiftRight_Click(object sender, RoutedEventArgs e) => IconEditor?.Shift(1, 0);
        private void ShiftUp_Click(object sender, RoutedEventArgs e) => IconEditor?.Shift(0, -1);
        private void ShiftDown_Click(object sender, RoutedEventArgs e) => IconEditor?.Shift(0, 1);
        private void Invert_Click(object sender, RoutedEventArgs e)
        {
            IconEditor?.InvertColors(); IconStatusText.Text = "Inverted";
        }
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            IconEditor?.ClearCanvas(); IconStatusText.Text = "Cleared";
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        // --- State management ---

        private void NewState_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor?.IconFile == null) return;
            // The default name counts existing states, so a file with 2 states suggests "state_3";
            // an empty or whitespace-only answer, as on cancel, aborts.
            string name = Microsoft.VisualBasic.Interaction.InputBox("Enter state name:", "New Icon State", "state_" + (IconEditor.IconFile.States.Count + 1));
            if (string.IsNullOrWhiteSpace(name)) return;
            // The new state takes the current state's size, or the file's default icon size when
            // no state is selected.
            int w = IconEditor.State?.Width ?? IconEditor.IconFile.IconWidth;
            int h = IconEditor.State?.Height ?? IconEditor.IconFile.IconHeight;
            IconEditor.IconFile.AddState(name, w, h);
            PopulateIconStateCombo();
            // Setting SelectedItem raises the combo's SelectionChanged, which switches to the new
            // state by name.
            IconStateCombo.SelectedItem = name;
            UpdateIconDirtyStatus();
        }

        private void DuplicateState_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor?.State == null || IconEditor.IconFile == null) return;
            // The copy is named after the current state with "_copy" appended and made through the
            // AddState overload that takes a source state.
            string name = IconEditor.State.Name + "_copy";
            IconEditor.IconFile.AddState(IconEditor.State, name);
            PopulateIconStateCombo();
            IconStateCombo.SelectedItem = name;
            UpdateIconDirtyStatus();
        }

        private void DeleteState_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor?.State == null || IconEditor.IconFile == null) return;
            // At least one state must remain.
            if (IconEditor.IconFile.States.Count <= 1)
            {
                MessageBox.Show("Cannot delete the only icon state.", "Craft++", MessageBoxButton.OK, MessageBoxImage.Information); return;
            }
            IconEditor.IconFile.States.Remove(IconEditor.State);
            IconEditor.IconFile.MarkModified();
            // After removal the combo selects the first remaining state, and the editor is
            // switched to it explicitly below.
            PopulateIconStateCombo();
            if (IconStateCombo.SelectedItem is string name)
            {
                var s = IconEditor.IconFile.GetState(name);
                if (s != null) { IconEditor.State = s; PopulateIconDirCombo(s.DirCount); PopulateIconFramePanel(); UpdateStateMetadataControls(); }
            }
            UpdateIconDirtyStatus();
        }

        private void AddFrame_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor?.State == null || IconEditor.IconFile == null) return;
            // Frames are added at the end, so the current selection stays valid; the check below
            // covers a selection already past the end.
            IconEditor.State.FrameCount++;
            IconEditor.IconFile.MarkModified();
            PopulateIconFramePanel();
            if (IconEditor.SelectedFrame >= IconEditor.State.FrameCount)
            {
                IconEditor.SelectedFrame = Math.Max(0, IconEditor.State.FrameCount - 1);
                PopulateIconFramePanel();
            }
            IconStatusText.Text = "Frame added";
        }

        private void UpdateIconDirtyStatus()
        {
            if (_loadFailed || IconEditor?.IconFile == null || IconStatusText == null) return;
            // The title shows "Icon Editor - name *" while modified and drops the asterisk once
            // saved.
            bool dirty = IconEditor.IconFile.IsModified;
            IconStatusText.Text = dirty ? "Unsaved changes" : "Ready";
            Title = "Icon Editor - " + (System.IO.Path.GetFileName(_filePath) ?? "") + (dirty ? " *" : "");
        }

        private void OnCraftIconFileChanged(string changedPath)
        {
            if (_loadFailed || IconEditor?.IconFile == null) return;
            // FileChanged is shared by all icon files, so only a case-insensitive match of this
            // window's path is acted on; a file with no path never matches.
            if (IconEditor.IconFile.Path == null || !string.Equals(changedPath, IconEditor.IconFile.Path, StringComparison.OrdinalIgnoreCase))
                return;
            UpdateIconDirtyStatus();
        }

        private void DeleteFrame_Click(object sender, RoutedEventArgs e)
        {
            if (IconEditor?.State == null || IconEditor.IconFile == null) return;
            // Deleting is refused silently when only one frame is left.
            if (IconEditor.State.FrameCount > 1)
            {
                // Removes the selected frame from every direction by moving each later frame down
                // one slot and emptying the last. With 4 frames and frame 1 deleted, frames 2 and
                // 3 move to 1 and 2, slot 3 is emptied, and the count drops to 3.
                int fc = IconEditor.State.FrameCount;
                int frame = Math.Clamp(IconEditor.SelectedFrame, 0, fc - 1);
                for (int d = 0; d < IconEditor.State.DirCount; d++)
                {
                    for (int i = frame; i + 1 < fc; i++)
                    {
                        byte[] next = IconEditor.State.GetFrame(d, i + 1);
                        // A frame with data is copied into a new array so that two slots never
                        // share one; null or empty data becomes an empty array.
                        IconEditor.State.SetFrame(d, i, next is { Length: > 0 }
                            ? next.AsSpan().ToArray()
                            : Array.Empty<byte>());
                    }
                    IconEditor.State.SetFrame(d, fc - 1, Array.Empty<byte>());
                }
                IconEditor.State.FrameCount--;
                IconEditor.FrameDeleted(frame);
                // Deleting the last frame moves the selection back one; deleting frame 3 of 4
                // selects frame 2.
                IconEditor.SelectedFrame = Math.Min(frame, IconEditor.State.FrameCount - 1);
                IconEditor.ReloadFrame(); // the same number now holds the next frame
                IconEditor.IconFile.MarkModified();
                PopulateIconFramePanel();
                IconStatusText.Text = "Frame deleted";
                UpdateIconDirtyStatus();
            }
        }
    }
}
