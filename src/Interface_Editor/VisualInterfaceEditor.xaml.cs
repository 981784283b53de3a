/*
 * Loads and saves interface documents, keeps undo and redo history as serialized layouts, and
 * copies or cuts selected controls to the clipboard as JSON. A load parses either a legacy JSON
 * array or a DmfInterfaceDocument and validates every record. It builds all elements before the
 * canvas is touched, and if anything later fails it restores a layout captured just before the
 * replacement. CaptureLayout and RestoreLayout turn the canvas into a JSON snapshot and back; they
 * serve both the two bounded history stacks and that load rollback. _filePath, _legacyJsonDocument
 * and _hasUnsavedChanges decide the save format and the window title.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Collections.Generic;

namespace codelanguage
{
    public partial class InterfaceEditor : UserControl
    {
        /// <summary>
        /// Parses, validates and builds the new elements first, then swaps them onto the canvas.
        /// Any failure after the swap rolls the canvas, guides, history and document flags back to
        /// their previous values and reports the error in a message box.
        /// </summary>
        public void LoadInterfaceFile(string path)
        {
            // These locals hold the pre-load state for the catch block; stateReplaced stays false
            // until that state has been captured, so failures during parsing or validation leave
            // the canvas untouched and skip the rollback.
            bool stateReplaced = false;
            string rollbackLayout = null;
            string[] undoSnapshots = Array.Empty<string>();
            string[] redoSnapshots = Array.Empty<string>();
            double[] savedVerticalGuides = Array.Empty<double>();
            double[] savedHorizontalGuides = Array.Empty<double>();
            string savedFilePath = _filePath;
            bool savedLegacyJsonDocument = _legacyJsonDocument;
            bool savedHasUnsavedChanges = _hasUnsavedChanges;
            try
            {
                DiagnosticLog.Write("Interface load started: " + path, null);
                var info = new FileInfo(path);
                // The file's byte length is checked against MaximumDocumentCharacters before
                // anything is read; the message divides that limit by 1024 twice to report it in
                // MiB.
                if (info.Length > DmfInterfaceDocument.MaximumDocumentCharacters)
                    throw new FormatException(
                        $"Interface files are limited to {DmfInterfaceDocument.MaximumDocumentCharacters / 1024 / 1024} MiB.");

                var json = File.ReadAllText(path);
                // A document whose first non-whitespace character is '[' is read as a legacy array
                // of SerializedElement; anything else goes through DmfInterfaceDocument.Parse and
                // is mapped field by field to SerializedElement.
                bool legacyJson = json.TrimStart().StartsWith("[", StringComparison.Ordinal);
                var list = legacyJson
                    ? JsonSerializer.Deserialize<List<SerializedElement>>(json)
                    : DmfInterfaceDocument.Parse(json).Elements
                        .Select(item => new SerializedElement
                        {
                            Type = item.Type, Id = item.Id, Left = item.Left, Top = item.Top,
                            Width = item.Width, Height = item.Height, Text = item.Text,
                            Source = item.Source, Background = item.Background,
                            Properties = item.Properties
                        })
                        .ToList();
                // Deserialize returns null for a JSON null literal; the method then returns with
                // no message and no state change. The Parse branch always yields a list.
                if (list is null) return;
                // The count includes null entries, which are skipped afterwards.
                if (list.Count > DmfInterfaceDocument.MaximumControlCount)
                    throw new FormatException($"Interface files are limited to {DmfInterfaceDocument.MaximumControlCount:N0} controls.");

                foreach (var item in list.Where(item => item != null))
                {
                    // Left and Top may be negative but must lie within ±100000; Width and Height
                    // must be between 0 and 100000. For example Left = -150000, Width = -1 or Top
                    // = NaN each rejects the whole file.
                    if (!double.IsFinite(item.Left) || !double.IsFinite(item.Top) ||
                        !double.IsFinite(item.Width) || !double.IsFinite(item.Height) ||
                        Math.Abs(item.Left) > 100000d || Math.Abs(item.Top) > 100000d ||
                        item.Width < 0 || item.Height < 0 ||
                        item.Width > 100000d || item.Height > 100000d)
                        throw new FormatException(
                            $"Control '{item.Id}' has invalid geometry. Coordinates and dimensions must be finite and within ±{100000d:0} pixels.");
                }

                // Create the complete DOM before replacing the existing canvas. A malformed
                // file therefore cannot leave the designer partially cleared.
                var loadedElements = list
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Type))
                    .Select(item => (Serialized: item, Element: CreateElementFromSerialized(item)))
                    .Where(entry => entry.Element != null)
                    .OrderByDescending(entry => IsMainWindow(entry.Element))
                    .ToList();
                // loadedElements is ordered main-window-first, because OrderByDescending on a bool
                // puts true before false and the stable sort keeps file order for the rest. Image
                // sources are resolved relative to the folder of the file being opened.
                foreach (var entry in loadedElements)
                    if (entry.Element is Image image && !string.IsNullOrWhiteSpace(entry.Serialized.Source))
                        SetImageSource(image, entry.Serialized.Source, Path.GetDirectoryName(path));

                // The canvas size comes from the first record whose Type is "Window" in any letter
                // case, with DmfInterfaceDocument defaults when there is none or its size is not
                // positive.
                var mainWindowModel = list.FirstOrDefault(item =>
                    item != null && item.Type?.Equals("Window", StringComparison.OrdinalIgnoreCase) == true);
                double canvasWidth = mainWindowModel?.Width > 0 ? mainWindowModel.Width : DmfInterfaceDocument.CanvasWidth;
                double canvasHeight = mainWindowModel?.Height > 0 ? mainWindowModel.Height : DmfInterfaceDocument.CanvasHeight;
                if (!double.IsFinite(canvasWidth) || !double.IsFinite(canvasHeight) ||
                    canvasWidth > 100000d || canvasHeight > 100000d)
                    throw new FormatException(
                        $"Interface dimensions must be finite and no larger than {100000d:0} pixels.");
                // The size check above runs before clamping. Clamping then raises small sizes to a
                // minimum: a Window of 250 × 200 gives a 400 × 300 canvas.
                canvasWidth = Math.Clamp(canvasWidth, 400d, 100000d);
                canvasHeight = Math.Clamp(canvasHeight, 300d, 100000d);

                // Preserve the main window even for imported interfaces that predate it.
                if (!loadedElements.Any(entry => IsMainWindow(entry.Element)))
                {
                    // When no built element counts as the main window, one is generated at the
                    // canvas size, named "main", and inserted at index 0 so it is added before
                    // every other control.
                    var generatedMainWindow = CreatePanel("Window", canvasWidth, canvasHeight,
                        "Game", null);
                    generatedMainWindow.Name = "main";
                    loadedElements.Insert(0, (new SerializedElement
                    {
                        Type = "Window", Id = "main", Width = canvasWidth, Height = canvasHeight,
                        Text = "Game",
                        Properties = "can-resize=true;can-minimize=true;is-visible=true"
                    }, generatedMainWindow));
                }

                // The rollback snapshot is taken only after every element has been built,
                // immediately before the canvas is cleared. Stack.ToArray lists entries from top
                // to bottom, which the rollback loops rely on.
                rollbackLayout = CaptureLayout();
                undoSnapshots = _undoStack.ToArray();
                redoSnapshots = _redoStack.ToArray();
                savedVerticalGuides = _verticalGuides.ToArray();
                savedHorizontalGuides = _horizontalGuides.ToArray();
                stateReplaced = true;
                // ResetHistory empties both stacks and the drag snapshot, so the loaded file
                // starts with no undo history.
                ResetHistory();
                _designElementsCache = null;
                DesignCanvas.Children.Clear();
                _verticalGuides.Clear();
                _horizontalGuides.Clear();
                SetDesignCanvasSize(canvasWidth, canvasHeight);
                _selectedElement = null;
                _selectedElements.Clear();
                _properties.Clear();

                // Build all children before revealing the representation. This keeps direct
                // sub-window containers, text, images, and z-order in one logical operation.
                _suspendLayerRefresh = true;
                // Layer refresh stays suspended while elements are added in bulk; the finally
                // clause turns it back on and refreshes the layer list once, even if an insertion
                // throws.
                try
                {
                    // One insertion context is shared by every AddEditorElement call in this loop.
                    var insertionContext = CreateBulkInsertionContext();
                    foreach (var entry in loadedElements)
                    {
                        var serialized = entry.Serialized;
                        var element = entry.Element;
                        Canvas.SetLeft(element, serialized.Left);
                        Canvas.SetTop(element, serialized.Top);
                        AddEditorElement(element, insertionContext);
                    }

                    // RestoreParentRelationships runs once, after every loaded element has been
                    // added.
                    RestoreParentRelationships();
                }
                finally
                {
                    _suspendLayerRefresh = false;
                    RefreshLayerList();
                }
                // The document path, format flag and clean state are committed only after the
                // build succeeds; a later save uses _legacyJsonDocument to keep a legacy file in
                // JSON.
                _filePath = path;
                _legacyJsonDocument = legacyJson;
                CanvasSizeText.Text = $"{DesignCanvas.Width:0} × {DesignCanvas.Height:0}";
                _hasUnsavedChanges = false;
                UpdateDocumentTitle();
                UpdateStatus();
                DiagnosticLog.Write(
                    $"Interface load completed: {path}; controls={loadedElements.Count}; canvas={DesignCanvas.Width:0}x{DesignCanvas.Height:0}", null);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("Interface load failed: " + path, ex);
                // Rollback runs only if the canvas may have been altered. The stacks are refilled
                // from their arrays in reverse: array [A, B] with A on top pushes B and then A, so
                // A is on top again.
                if (stateReplaced && rollbackLayout is not null)
                {
                    try
                    {
                        RestoreLayout(rollbackLayout);
                        _verticalGuides.Clear();
                        _verticalGuides.AddRange(savedVerticalGuides);
                        _horizontalGuides.Clear();
                        _horizontalGuides.AddRange(savedHorizontalGuides);
                        _undoStack.Clear();
                        for (int index = undoSnapshots.Length - 1; index >= 0; index--)
                            _undoStack.Push(undoSnapshots[index]);
                        _redoStack.Clear();
                        for (int index = redoSnapshots.Length - 1; index >= 0; index--)
                            _redoStack.Push(redoSnapshots[index]);
                        _filePath = savedFilePath;
                        _legacyJsonDocument = savedLegacyJsonDocument;
                        _hasUnsavedChanges = savedHasUnsavedChanges;
                        UpdateSelectionOverlay();
                        UpdateSelectionCommands();
                        UpdateDocumentTitle();
                    }
                    catch (Exception rollbackException)
                    {
                        // A rollback failure is only logged; the message box below still reports
                        // the original load error.
                        DiagnosticLog.Write("Interface load rollback failed: " + path, rollbackException);
                    }
                }
                MessageBox.Show("Failed to open file: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves to the current path, or asks for one when the document has none. Cancelling the
        /// dialog returns without writing anything or changing the dirty flag.
        /// </summary>
        private void Toolbar_Save_Click(object sender, RoutedEventArgs e)
        {
            string savePath = _filePath;
            if (string.IsNullOrWhiteSpace(savePath))
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Interface",
                    Filter = "Craft++ Interface (*.cpf)|*.cpf|Legacy JSON interface (*.json)|*.json|All Files (*.*)|*.*",
                    FileName = "interface.cpf"
                };
                if (dialog.ShowDialog() != true) return;
                savePath = dialog.FileName;
            }

            try
            {
                var serializedElements = new List<SerializedElement>();
                foreach (var child in GetAllDesignElements())
                {
                    var serialized = SerializeElement(child);
                    if (serialized != null) serializedElements.Add(serialized);
                }
                // JSON is written when the document was opened as legacy JSON or the target name
                // ends in ".json" in any case; otherwise DmfInterfaceDocument.Write is used, with
                // the file name minus its extension as the document name ("menu.cpf" gives
                // "menu").
                string text = _legacyJsonDocument || savePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? JsonSerializer.Serialize(serializedElements, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    })
                    : DmfInterfaceDocument.Write(serializedElements.Select(item => new CpfControl
                    {
                        Type = item.Type, Id = item.Id, Left = item.Left, Top = item.Top,
                        Width = item.Width, Height = item.Height, Text = item.Text,
                        Source = item.Source, Background = item.Background,
                        Properties = item.Properties
                    }), Path.GetFileNameWithoutExtension(savePath));
                // The text goes to a uniquely named temporary file next to the target and is then
                // moved over it with overwrite. The finally clause deletes the temporary file only
                // if the move did not happen.
                string fullPath = Path.GetFullPath(savePath);
                string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporaryPath, text);
                    File.Move(temporaryPath, fullPath, overwrite: true);
                }
                finally
                {
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                // The path and clean flag are updated only after a successful write. On failure
                // the dirty flag stays set, which ConfirmDiscardChanges relies on.
                _filePath = savePath;
                _hasUnsavedChanges = false;
                UpdateDocumentTitle();
            }
            catch (Exception ex) { MessageBox.Show("Failed to save file: " + ex.Message); }
        }

        /// <summary>
        /// Returns true when the caller may discard the current document. Yes is the default
        /// button; after a Yes the result is false if the save dialog was cancelled or the save
        /// failed, because _hasUnsavedChanges is then still true.
        /// </summary>
        bool ConfirmDiscardChanges()
        {
            if (!_hasUnsavedChanges) return true;
            var result = MessageBox.Show(
                "Save changes to this interface before continuing?",
                "Unsaved Interface", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                MessageBoxResult.Yes);
            if (result == MessageBoxResult.Cancel) return false;
            if (result == MessageBoxResult.No) return true;
            Toolbar_Save_Click(this, new RoutedEventArgs());
            return !_hasUnsavedChanges;
        }

        /// <summary>
        /// Each edit path calls this so the " *" title marker shows up at once.
        /// </summary>
        void MarkDirty()
        {
            _hasUnsavedChanges = true;
            UpdateDocumentTitle();
        }

        /// <summary>
        /// Does nothing while the control is not hosted in a window. An unsaved edit to "menu.cpf"
        /// shows as "menu.cpf *".
        /// </summary>
        void UpdateDocumentTitle()
        {
            var window = Window.GetWindow(this);
            if (window is null) return;
            string name = string.IsNullOrWhiteSpace(_filePath) ? "Untitled Interface" : Path.GetFileName(_filePath);
            window.Title = name + (_hasUnsavedChanges ? " *" : string.Empty);
        }

        /// <summary>
        /// The current layout goes onto redo before the popped undo snapshot is applied. The result
        /// is marked dirty, because the restored layout can differ from the saved file.
        /// </summary>
        private void Toolbar_Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_undoStack.Count == 0)
                return;
            PushBoundedHistory(_redoStack, CaptureLayout());
            RestoreLayout(_undoStack.Pop());
            MarkDirty();
            UpdateSelectionCommands();
        }

        /// <summary>
        /// Mirror of undo: the current layout goes to the undo stack, bounded as well, before the
        /// redo snapshot is applied.
        /// </summary>
        private void Toolbar_Redo_Click(object sender, RoutedEventArgs e)
        {
            if (_redoStack.Count == 0)
                return;
            PushBoundedHistory(_undoStack, CaptureLayout());
            RestoreLayout(_redoStack.Pop());
            MarkDirty();
            UpdateSelectionCommands();
        }

        /// <summary>
        /// Serializes every design element that SerializeElement accepts, together with the canvas
        /// size, into the JSON form that RestoreLayout reads back.
        /// </summary>
        string CaptureLayout()
        {
            var elements = new List<SerializedElement>();
            foreach (var child in GetAllDesignElements())
            {
                var serialized = SerializeElement(child);
                if (serialized != null) elements.Add(serialized);
            }

            var snapshot = new LayoutSnapshot
            {
                Width = DesignCanvas.Width,
                Height = DesignCanvas.Height,
                Elements = elements
            };

            return JsonSerializer.Serialize(snapshot);
        }

        /// <summary>
        /// Skipped while a snapshot is being restored, so rebuilding the canvas is never recorded
        /// as an edit. A caller may pass a layout it captured earlier instead of the current one.
        /// Every new entry clears redo.
        /// </summary>
        void SaveHistory(string capturedLayout = null)
        {
            if (_restoringHistory) return;
            PushBoundedHistory(_undoStack, capturedLayout ?? CaptureLayout());
            _redoStack.Clear();
            UpdateSelectionCommands();
        }

        /// <summary>
        /// Enumerating a Stack yields the newest entry first. Entries are kept until either
        /// MaximumHistorySnapshots or MaximumHistoryBytes (two bytes per char) would be exceeded,
        /// and everything older is dropped even if it would fit. Example with a 500-byte limit and
        /// three 100-char (200-byte) snapshots: the first two are kept at 400 bytes, and the third
        /// does not fit in the remaining 100. If the new snapshot alone exceeds the byte limit,
        /// nothing is kept and the stack ends up empty.
        /// </summary>
        static void PushBoundedHistory(Stack<string> history, string snapshot)
        {
            history.Push(snapshot);

            // Keep newest snapshots and enforce both entry and byte limits.
            long bytes = 0;
            var retained = new List<string>(Math.Min(history.Count, MaximumHistorySnapshots));
            foreach (string current in history)
            {
                long cost = (long)current.Length * sizeof(char);
                if (retained.Count >= MaximumHistorySnapshots) break;
                if (cost > MaximumHistoryBytes - bytes) break;
                retained.Add(current);
                bytes += cost;
            }

            // When nothing was dropped, the stack is left as is.
            if (retained.Count == history.Count) return;
            history.Clear();
            // Pushing from oldest to newest leaves the newest snapshot on top again.
            for (int index = retained.Count - 1; index >= 0; index--)
                history.Push(retained[index]);
        }

        void ResetHistory()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            _dragHistorySnapshot = null;
            UpdateSelectionCommands();
        }

        /// <summary>
        /// Validates the whole snapshot before clearing the canvas, so a bad snapshot throws and
        /// leaves the current layout in place. Unlike a file load, a null control record is an
        /// error here, and no main window is generated.
        /// </summary>
        void RestoreLayout(string json)
        {
            try
            {
                _restoringHistory = true;

                var snapshot = JsonSerializer.Deserialize<LayoutSnapshot>(json);
                var list = snapshot?.Elements ?? new List<SerializedElement>();
                if (list.Count > DmfInterfaceDocument.MaximumControlCount)
                    throw new FormatException($"Undo history is limited to {DmfInterfaceDocument.MaximumControlCount:N0} controls per snapshot.");
                // Width and Height fall back to the current canvas only when the snapshot itself
                // is null, which happens for a JSON null literal. The canvas is then cleared but
                // keeps its size.
                double canvasWidth = snapshot?.Width ?? DesignCanvas.Width;
                double canvasHeight = snapshot?.Height ?? DesignCanvas.Height;
                ValidateCanvasDimensions(canvasWidth, canvasHeight);
                foreach (var item in list)
                {
                    if (item is null)
                        throw new FormatException("Undo history contains an empty control record.");
                    ValidateSerializedGeometry(item);
                }

                _designElementsCache = null;
                DesignCanvas.Children.Clear();

                if (snapshot != null)
                {
                    SetDesignCanvasSize(canvasWidth, canvasHeight);
                    CanvasSizeText.Text = $"{canvasWidth:0} × {canvasHeight:0}";
                }

                _selectedElement = null;
                _selectedElements.Clear();
                _properties.Clear();

                _suspendLayerRefresh = true;
                try
                {
                    var insertionContext = CreateBulkInsertionContext();
                    // Elements are rebuilt in snapshot order. Images are resolved against
                    // GetInterfaceDirectory, where a file load uses the opened file's folder.
                    foreach (var item in list)
                    {
                        var element = CreateElementFromSerialized(item);
                        if (element == null) continue;
                        Canvas.SetLeft(element, item.Left);
                        Canvas.SetTop(element, item.Top);
                        if (element is Image image && !string.IsNullOrWhiteSpace(item.Source))
                            SetImageSource(image, item.Source, GetInterfaceDirectory());
                        AddEditorElement(element, insertionContext);
                    }

                    RestoreParentRelationships();
                }
                finally
                {
                    _suspendLayerRefresh = false;
                    RefreshLayerList();
                }

                UpdateSelectionOverlay();
                UpdateSelectionCommands();
                UpdateStatus();
            }
            finally
            {
                // The flag is cleared even when validation throws, so SaveHistory works again
                // after a failed restore.
                _restoringHistory = false;
            }
        }

        /// <summary>
        /// Refuses to cut when any selected control is locked or is the main window, and reports
        /// the reason in the status bar. The clipboard is written before any control is removed.
        /// </summary>
        private void Toolbar_Cut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedElements.Count == 0) return;
            if (_selectedElements.Any(IsEditorLocked))
            {
                StatusText.Text = "Unlock all selected controls in Layers before cutting them.";
                return;
            }
            if (_selectedElements.Any(IsMainWindow))
            {
                StatusText.Text = "Main Window is the game window and cannot be cut.";
                return;
            }

            var serialized = GetSelectedSerializedControls();
            if (serialized.Count == 0) return;

            // Never erase controls after a clipboard failure.
            if (!TryWriteClipboardControls(serialized, array: true)) return;

            // History is saved before removal so that undo brings the cut controls back.
            SaveHistory();
            // Each element is removed from whatever canvas GetElementCanvas returns for it, which
            // may differ from DesignCanvas.
            foreach (var element in _selectedElements.ToArray())
                GetElementCanvas(element)?.Children.Remove(element);
            _selectedElements.Clear();
            _selectedElement = null;
            _properties.Clear();
            UpdateSelectionOverlay();
            SyncLayerSelection();
            RefreshLayerList();
            UpdateSelectionCommands();
            UpdateStatus();
            MarkDirty();
        }

        /// <summary>
        /// One control is copied as a single JSON object and several as an array; a cut always
        /// writes an array.
        /// </summary>
        private void Toolbar_Copy_Click(object sender, RoutedEventArgs e)
        {
            var serialized = GetSelectedSerializedControls();
            if (serialized.Count == 0) return;
            TryWriteClipboardControls(serialized, array: serialized.Count > 1);
        }

        bool TryWriteClipboardControls(IReadOnlyList<SerializedElement> controls, bool array)
        {
            // Bound the escaped size before allocating a clipboard string; the final length
            // check remains as a defence against metadata drift.
            long payloadEstimate = controls.Count * 512L;
            foreach (var control in controls)
            {
                payloadEstimate += 6L * ((control.Id?.Length ?? 0) + (control.Type?.Length ?? 0) +
                                         (control.Text?.Length ?? 0) + (control.Source?.Length ?? 0) +
                                         (control.Background?.Length ?? 0) + (control.Properties?.Length ?? 0));
                if (payloadEstimate > DmfInterfaceDocument.MaximumDocumentCharacters) break;
            }
            if (payloadEstimate > DmfInterfaceDocument.MaximumDocumentCharacters)
            {
                StatusText.Text = $"Clipboard interface data is limited to {DmfInterfaceDocument.MaximumDocumentCharacters / 1024 / 1024} MiB.";
                return false;
            }

            try
            {
                string json = array
                    ? JsonSerializer.Serialize(controls)
                    : JsonSerializer.Serialize(controls[0]);
                // The real serialized length is checked again before anything is placed on the
                // clipboard.
                if (json.Length > DmfInterfaceDocument.MaximumDocumentCharacters)
                {
                    StatusText.Text = $"Clipboard interface data is limited to {DmfInterfaceDocument.MaximumDocumentCharacters / 1024 / 1024} MiB.";
                    return false;
                }
                // A clipboard exception is caught, logged and returned as false, which makes a cut
                // stop without removing anything.
                Clipboard.SetText(json);
                return true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not copy controls to the clipboard: " + ex.Message;
                DiagnosticLog.Write("Interface clipboard write failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the set of selected controls without the main window and adds every descendant of
        /// selected Child and SubWindow borders. The result follows GetAllDesignElements order, not
        /// selection order, and duplicates collapse in the HashSet.
        /// </summary>
        List<SerializedElement> GetSelectedSerializedControls()
        {
            // The main window itself is never copied or cut; selected containers bring their descendants.
            var selected = new HashSet<UIElement>(_selectedElements.Where(element => !IsMainWindow(element)));
            foreach (var parent in _selectedElements.OfType<Border>()
                         .Where(border => border.Uid is "Child" or "SubWindow")
                         .ToArray())
                AddDescendants(parent, selected);

            return GetAllDesignElements()
                .Where(selected.Contains)
                .Select(SerializeElement)
                .Where(element => element != null)
                .Cast<SerializedElement>()
                .ToList();

            // An iterative walk with an explicit stack. output.Add returning false skips controls
            // already collected; only Child and SubWindow borders are expanded further. Children
            // are visited from the last index to the first in each pane canvas.
            void AddDescendants(UIElement parent, HashSet<UIElement> output)
            {
                var stack = new Stack<UIElement>();
                stack.Push(parent);
                while (stack.Count > 0)
                {
                    if (stack.Pop() is not Border border) continue;
                    foreach (var panel in GetChildPaneCanvases(border))
                    for (int index = panel.Children.Count - 1; index >= 0; index--)
                    {
                        var child = panel.Children[index];
                        if (!output.Add(child)) continue;
                        if (child is Border childBorder && childBorder.Uid is "Child" or "SubWindow")
                            stack.Push(childBorder);
                    }
                }
            }
        }

        /// <summary>One undo/redo snapshot: canvas size and the serialized controls.</summary>
        public sealed class LayoutSnapshot
        {
            /// <summary>
            /// Width and Height default to 0 when missing from the JSON. A JSON null for Elements
            /// overrides the empty default, which RestoreLayout handles with its ?? fallback.
            /// </summary>
            public double Width { get; set; }
            public double Height { get; set; }
            public List<SerializedElement> Elements { get; set; } = new();
        }
    }
}
