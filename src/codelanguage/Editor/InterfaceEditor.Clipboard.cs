/*
 * Pastes interface controls from clipboard JSON and duplicates the current selection, then places
 * the resulting elements in the design tree. Both paths follow the same order: rename ids against
 * the names already in use, rewrite parent references, build elements, then add them inside
 * ExecuteBulkInsertion. ExecuteBulkInsertion takes one history snapshot and restores layout,
 * undo/redo stacks, the dirty flag and the selection if the insertion throws. AddEditorElement
 * puts a main window at index 0 of the root canvas and puts other controls into the main window's
 * pane canvas when it has one. It also clears _designElementsCache, so the next
 * GetAllDesignElements call walks the tree again and sees the new controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace codelanguage
{
    public partial class InterfaceEditor
    {
        /// <summary>
        /// There are two separate failure paths. Errors reading the clipboard go to the status bar,
        /// while errors in parsing, validation or insertion show a message box. A clipboard with no
        /// text returns without any message.
        /// </summary>
        private void Toolbar_Paste_Click(object sender, RoutedEventArgs e)
        {
            string text;
            try
            {
                if (!Clipboard.ContainsText())
                {
                    return;
                }

                text = Clipboard.GetText();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not read interface controls from the clipboard: " + ex.Message;
                DiagnosticLog.Write("Interface clipboard read failed", ex);
                return;
            }

            try
            {
                // The length check runs before JsonDocument.Parse, so oversized text is rejected
                // without being parsed.
                if (text.Length > DmfInterfaceDocument.MaximumDocumentCharacters)
                {
                    throw new FormatException($"Clipboard interface data is limited to {DmfInterfaceDocument.MaximumDocumentCharacters / 1024 / 1024} MiB.");
                }

                List<SerializedElement> loaded;
                // The text is parsed here only to check the root kind, and JsonSerializer then
                // reads it again. An array root gives a list, and a null result becomes an empty
                // list. Any other root is read as one record, and a JSON null is filtered out,
                // which leaves an empty list and ends at the Count == 0 return. Null entries
                // inside an array are kept and rejected by the loop further down.
                using (JsonDocument clipboardDocument = JsonDocument.Parse(text))
                {
                    loaded = clipboardDocument.RootElement.ValueKind == JsonValueKind.Array
                        ? JsonSerializer.Deserialize<List<SerializedElement>>(text) ?? new List<SerializedElement>()
                        : new[] { JsonSerializer.Deserialize<SerializedElement>(text) }
                            .Where(item => item != null)
                            .Cast<SerializedElement>()
                            .ToList();
                }

                if (loaded.Count == 0)
                {
                    return;
                }
                // The first check is against the absolute cap. The next one is against the room
                // left: with a cap of 1,000 and 990 existing controls, pasting 11 fails because 11
                // > 1,000 - 990.
                if (loaded.Count > DmfInterfaceDocument.MaximumControlCount)
                {
                    throw new FormatException($"Clipboard data is limited to {DmfInterfaceDocument.MaximumControlCount:N0} controls.");
                }

                int existingControlCount = GetAllDesignElements().Count();
                if (loaded.Count > DmfInterfaceDocument.MaximumControlCount - existingControlCount)
                {
                    throw new FormatException($"Pasting these controls would exceed the {DmfInterfaceDocument.MaximumControlCount:N0}-control interface limit.");
                }
                foreach (SerializedElement serialized in loaded)
                {
                    if (serialized == null)
                    {
                        throw new FormatException("Clipboard interface data contains an empty control record.");
                    }

                    // Every record is validated before the selection or the design tree changes,
                    // so a bad record leaves the editor untouched.
                    ValidateSerializedGeometry(serialized);
                }

                // Preflight window constraints before changing selection or the design tree.
                if (loaded.Any(item => item.Type.Equals("Window", StringComparison.OrdinalIgnoreCase)) &&
                    DesignCanvas.Children.Cast<UIElement>().Any(IsMainWindow))
                {
                    // The whole paste is refused here, including any non-window controls in it,
                    // rather than only the window being skipped.
                    StatusText.Text = "Only one Main Window is allowed. The existing game window is already in this layout.";
                    return;
                }

                // This mutates Id and Properties on the loaded records, so the elements built
                // below come from the renamed ids and the rewritten parent references.
                RemapSerializedGroupIds(loaded);

                // Elements are created and images loaded before ExecuteBulkInsertion is called. An
                // exception at this stage reaches the catch block before any history snapshot
                // exists.
                List<(SerializedElement Serialized, UIElement Element)> prepared = new();
                foreach (SerializedElement serialized in loaded)
                {
                    UIElement element = CreateElementFromSerialized(serialized);
                    if (element == null)
                    {
                        // Records that produce no element are dropped without an error, and the
                        // rest of the paste continues.
                        continue;
                    }

                    if (element is Image image && !string.IsNullOrWhiteSpace(serialized.Source))
                    {
                        SetImageSource(image, serialized.Source, GetInterfaceDirectory());
                    }

                    prepared.Add((serialized, element));
                }

                if (prepared.Count == 0)
                {
                    return;
                }

                List<UIElement> pasted = new();
                // These ids are the remapped ones, so they match the rewritten parent references
                // checked below.
                HashSet<string> pastedGroupIds = GetSerializedGroupIds(loaded);
                ExecuteBulkInsertion(insertion =>
                {
                    foreach ((SerializedElement serialized, UIElement element) in prepared)
                    {
                        // Only top-level pasted controls are offset by 15 on both axes. A control
                        // whose parent is also in the paste keeps its stored coordinates. For
                        // example, a parent at Left 100 moves to 115, while its pasted child stays
                        // at its own stored Left.
                        bool hasPastedParent = HasInternalParent(serialized, pastedGroupIds);
                        Canvas.SetLeft(element, serialized.Left + (hasPastedParent ? 0 : 15));
                        Canvas.SetTop(element, serialized.Top + (hasPastedParent ? 0 : 15));
                        AddEditorElement(element, insertion);
                        pasted.Add(element);
                    }
                    // This runs once, after every prepared element has been added.
                    RestoreParentRelationships();
                });
                if (pasted.Count == 0)
                {
                    return;
                }

                // The last pasted element becomes the primary selection, and the layout is marked
                // unsaved only after the insertion succeeds.
                SetSelection(pasted, pasted.Last());
                MarkDirty();
            }
            catch (Exception ex)
            {
                // If the failure happened inside ExecuteBulkInsertion, that method has already
                // rolled back before rethrowing to here.
                DiagnosticLog.Write("Interface clipboard paste failed", ex);
                MessageBox.Show("Clipboard content is not a valid interface control: " + ex.Message,
                    "Paste failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Toolbar_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            // Duplication is refused if nothing is selected, if any selected control is locked, or
            // if the selection includes the main window; the last two cases explain why in the
            // status bar.
            if (_selectedElement == null)
            {
                return;
            }
            if (_selectedElements.Any(IsEditorLocked))
            {
                StatusText.Text = "Unlock all selected controls in Layers before duplicating them.";
                return;
            }
            if (_selectedElements.Any(IsMainWindow))
            {
                StatusText.Text = "Main Window is the root game window and cannot be duplicated.";
                return;
            }

            List<SerializedElement> serializedSources = GetSelectedSerializedControls();
            if (serializedSources.Count == 0)
            {
                return;
            }
            int existingControlCount = GetAllDesignElements().Count();
            // Only the remaining room under the control cap is checked here; unlike paste, there
            // is no separate absolute-count check.
            if (serializedSources.Count > DmfInterfaceDocument.MaximumControlCount - existingControlCount)
            {
                StatusText.Text = $"Duplicating these controls would exceed the {DmfInterfaceDocument.MaximumControlCount:N0}-control interface limit.";
                return;
            }

            List<UIElement> duplicates = new();
            // Ids are renamed against the names already on the canvas, so a copy of "button"
            // becomes "button2" or the next free suffix.
            RemapSerializedGroupIds(serializedSources);
            HashSet<string> duplicatedGroupIds = GetSerializedGroupIds(serializedSources);
            try
            {
                // Unlike paste, element creation happens inside the bulk insertion, so a failure
                // while building a copy also rolls back the history snapshot.
                ExecuteBulkInsertion(insertion =>
                {
                    foreach (SerializedElement serialized in serializedSources)
                    {
                        bool hasDuplicatedParent = HasInternalParent(serialized, duplicatedGroupIds);
                        if (!hasDuplicatedParent)
                        {
                            // The serialized record itself is shifted here, so the
                            // Canvas.SetLeft/SetTop calls below just read the final values; copied
                            // children of copied parents are not shifted.
                            serialized.Left += 15;
                            serialized.Top += 15;
                        }

                        UIElement element = CreateElementFromSerialized(serialized);
                        if (element == null)
                        {
                            continue;
                        }

                        if (element is Image image && !string.IsNullOrWhiteSpace(serialized.Source))
                        {
                            SetImageSource(image, serialized.Source, GetInterfaceDirectory());
                        }

                        Canvas.SetLeft(element, serialized.Left);
                        Canvas.SetTop(element, serialized.Top);
                        AddEditorElement(element, insertion);
                        duplicates.Add(element);
                    }
                    RestoreParentRelationships();
                });
                if (duplicates.Count == 0)
                {
                    return;
                }

                SetSelection(duplicates, duplicates.Last());
                MarkDirty();
            }
            catch (Exception ex)
            {
                ReportInteractionError("duplicating controls", ex);
            }
        }

        /// <summary>
        /// Duplicates and nested controls must keep their internal parent->child graph intact while
        /// still receiving unique runtime ids, so references are remapped from stable family ids.
        /// </summary>
        private void RemapSerializedGroupIds(IReadOnlyList<SerializedElement> items)
        {
            // Existing names are compared case-insensitively, so "Button" and "button" count as
            // the same name.
            HashSet<string> occupied = GetAllDesignElements()
                .Select(element => (element as FrameworkElement)?.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Cast<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> remapped = new(StringComparer.OrdinalIgnoreCase);
            foreach (SerializedElement item in items)
            {
                string originalName = item.Id;
                // A record without an id takes its type in lower case as the base name.
                string preferred = string.IsNullOrWhiteSpace(originalName)
                    ? item.Type.ToLowerInvariant()
                    : originalName;
                string candidate = preferred;
                int suffix = 2;
                // HashSet.Add returns false when the name is already present, so the loop tries
                // preferred, preferred2, preferred3 and so on. If "button" and "button2" are
                // taken, the result is "button3". Each chosen name is added to the set, so two
                // records in one batch cannot end up with the same name.
                while (!occupied.Add(candidate))
                {
                    candidate = preferred + suffix++;
                }

                item.Id = candidate;
                // Only records that had an id get a mapping. If two records share the same
                // original id, the later mapping overwrites the earlier one.
                if (!string.IsNullOrWhiteSpace(originalName))
                {
                    remapped[originalName] = candidate;
                }
            }

            // This second pass is needed because a child can appear in the list before its parent,
            // and the parent's new id must already be known when the child is rewritten.
            foreach (SerializedElement item in items)
            {
                Dictionary<string, string> values = ParseSkinProperties(item.Properties);
                if (values.TryGetValue("parent", out string? parent))
                {
                    // Only the part before the first colon is treated as the id, and any suffix is
                    // kept. For example, "panel:2" with panel renamed to panel2 becomes
                    // "panel2:2". Parent ids that are not in this batch are left unchanged.
                    string[] parts = parent.Split(':', 2);
                    if (remapped.TryGetValue(parts[0], out string parentId))
                    {
                        values["parent"] = parentId + (parts.Length > 1 ? ":" + parts[1] : string.Empty);
                        // Properties are rebuilt only when a parent reference actually changed.
                        item.Properties = string.Join(";", values.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
                    }
                }
            }
        }

        /// <summary>
        /// This collects the batch's non-blank ids, case-insensitively. Callers pass the records
        /// after the remap, so these are the new ids.
        /// </summary>
        private static HashSet<string> GetSerializedGroupIds(IEnumerable<SerializedElement> items)
        {
            return items
                .Select(item => item.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result is true only when the id part of the "parent" property, before the first
        /// colon, belongs to the batch. A missing property gives false.
        /// </summary>
        private static bool HasInternalParent(SerializedElement item, ISet<string> groupIds)
        {
            if (!ParseSkinProperties(item.Properties).TryGetValue("parent", out string? parent))
            {
                return false;
            }

            return groupIds.Contains(parent.Split(':', 2)[0]);
        }

        /// <summary>
        /// The context is shared across every AddEditorElement call in one batch. Names and the
        /// main window added earlier in the batch are seen by later calls without scanning
        /// DesignCanvas again.
        /// </summary>
        private sealed class BulkInsertionContext(HashSet<string> occupiedNames, Border? mainWindow)
        {
            public HashSet<string> OccupiedNames { get; } = occupiedNames;
            public Border? MainWindow { get; set; } = mainWindow;
        }

        private BulkInsertionContext CreateBulkInsertionContext()
        {
            IEnumerable<UIElement> elements = GetAllDesignElements();
            HashSet<string> occupiedNames = elements
                .Select(element => (element as FrameworkElement)?.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Cast<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The main window is looked up once here; AddEditorElement updates it when a window is
            // inserted during the batch.
            Border mainWindow = elements.OfType<Border>().FirstOrDefault(IsMainWindow);
            return new BulkInsertionContext(occupiedNames, mainWindow);
        }

        /// <summary>
        /// Captures one undo snapshot before a bulk insertion and rolls back both visuals and history stacks if the insertion fails.
        /// </summary>
        private void ExecuteBulkInsertion(Action<BulkInsertionContext> insert)
        {
            // This state is captured before SaveHistory runs. Restoring the captured stacks on
            // failure therefore also removes whatever SaveHistory recorded for this call.
            string? previousLayout = CaptureLayout();
            // Stack.ToArray returns the top item first, which RestoreHistoryStack relies on.
            string[] previousUndo = _undoStack.ToArray();
            string[] previousRedo = _redoStack.ToArray();
            bool previousDirty = _hasUnsavedChanges;
            // The selection is saved by name and looked up again after rollback, rather than kept
            // as element references.
            string[] selectedNames = _selectedElements
                .Select(element => (element as FrameworkElement)?.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Cast<string>()
                .ToArray();
            string? primaryName = (_selectedElement as FrameworkElement)?.Name;
            BulkInsertionContext insertion = CreateBulkInsertionContext();

            SaveHistory(previousLayout);
            // The earlier suspension state is kept so that a nested call does not lift an outer
            // suspension. Only the outermost call refreshes Layers.
            bool wasSuspended = _suspendLayerRefresh;
            try
            {
                // While this flag is set, AddEditorElement skips its per-element RefreshLayerList
                // call.
                _suspendLayerRefresh = true;
                try
                {
                    insert(insertion);
                }
                finally
                {
                    // This runs on both success and failure, so the flag is never left set after
                    // the insertion delegate throws.
                    _suspendLayerRefresh = wasSuspended;
                    if (!wasSuspended)
                    {
                        // Force the single deferred Layers refresh before the outer call reads the inserted selection.
                        RefreshLayerList();
                    }
                }
            }
            catch
            {
                // A failure during rollback is only logged. The original insertion exception is
                // still rethrown below.
                try
                {
                    RestoreLayout(previousLayout);
                }
                catch (Exception rollbackException)
                {
                    DiagnosticLog.Write("Bulk interface insertion rollback failed", rollbackException);
                }
                RestoreHistoryStack(_undoStack, previousUndo);
                RestoreHistoryStack(_redoStack, previousRedo);
                _hasUnsavedChanges = previousDirty;
                IEnumerable<UIElement> restoredElements = GetAllDesignElements();
                // Names are matched case-insensitively, the same comparison used when names were
                // assigned.
                UIElement[] restoredSelection = restoredElements
                    .Where(element => selectedNames.Contains((element as FrameworkElement)?.Name ?? "", StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                UIElement? restoredPrimary = restoredElements.FirstOrDefault(element =>
                    string.Equals((element as FrameworkElement)?.Name, primaryName, StringComparison.OrdinalIgnoreCase));
                SetSelection(restoredSelection, restoredPrimary);
                UpdateSelectionCommands();
                UpdateDocumentTitle();
                // A bare throw keeps the original exception and its stack for the caller's catch
                // block.
                throw;
            }
        }

        /// <summary>
        /// The snapshot is in top-first order, so pushing from the last entry to the first leaves
        /// snapshot[0] on top again. For example, stack [A on top, B] gives the array [A, B];
        /// pushing B and then A restores A on top.
        /// </summary>
        private static void RestoreHistoryStack(Stack<string> stack, IReadOnlyList<string> snapshot)
        {
            stack.Clear();
            for (int i = snapshot.Count - 1; i >= 0; i--)
            {
                stack.Push(snapshot[i]);
            }
        }

        private void AddEditorElement(UIElement element, BulkInsertionContext? insertion = null)
        {
            // Handlers are attached before the main-window check, so they are set even when the
            // window is then not inserted.
            AttachEditorHandlers(element);

            // A window is inserted only once, as the canonical main window at the root.
            if (IsMainWindow(element))
            {
                // With a batch context, the window it tracks is used; without one, the root
                // children are scanned. If a main window already exists, the new one is not
                // inserted and no error is raised.
                if ((insertion?.MainWindow ?? (insertion == null ? DesignCanvas.Children.Cast<UIElement>().FirstOrDefault(IsMainWindow) as Border : null)) != null)
                {
                    return;
                }
                if (element is FrameworkElement insertedWindow)
                {
                    // An inserted main window is always named "main", and the design canvas is
                    // resized to the window's width and height.
                    insertedWindow.Name = "main";
                    insertion?.OccupiedNames.Add(insertedWindow.Name);
                    SetDesignCanvasSize(
                        GetElementSize(element, FrameworkElement.WidthProperty),
                        GetElementSize(element, FrameworkElement.HeightProperty));
                }
                Canvas.SetLeft(element, 0);
                Canvas.SetTop(element, 0);
                // Index 0 keeps the main window first among the root canvas children.
                DesignCanvas.Children.Insert(0, element);
                if (element is Border insertedMainWindow && insertion != null)
                {
                    insertion.MainWindow = insertedMainWindow;
                }
                // Any other root-level control already named "main" is renamed so the window keeps
                // that name alone; controls nested in panes are not checked here.
                foreach (FrameworkElement child in DesignCanvas.Children.Cast<UIElement>()
                    .Where(child => !ReferenceEquals(child, element))
                    .OfType<FrameworkElement>()
                    .Where(child => string.Equals(child.Name, "main", StringComparison.OrdinalIgnoreCase)))
                {
                    child.Name = CreateUniqueControlName("main", child, insertion?.OccupiedNames);
                }
                // The cache is cleared on every insertion path so GetAllDesignElements will
                // include the new element.
                _designElementsCache = null;
                if (!_suspendLayerRefresh)
                {
                    RefreshLayerList();
                }
                return;
            }

            if (element is FrameworkElement namedElement)
            {
                // In a batch, the shared OccupiedNames set is passed so that names given earlier
                // in the same batch are counted as taken.
                namedElement.Name = CreateUniqueControlName(namedElement.Name, element, insertion?.OccupiedNames);
            }

            Border? mainWindow = insertion?.MainWindow ?? (insertion == null
                ? DesignCanvas.Children.Cast<UIElement>().OfType<Border>().FirstOrDefault(IsMainWindow)
                : null);
            // Controls go into the main window's pane canvas when the window's child is a Canvas,
            // and into the root DesignCanvas otherwise.
            Canvas? paneCanvas = mainWindow?.Child as Canvas;
            Canvas targetCanvas = paneCanvas ?? DesignCanvas;
            if (paneCanvas != null && element is FrameworkElement insertedMap && ResolveSkinControlType(insertedMap).Equals("Map", StringComparison.OrdinalIgnoreCase))
            {
                var mapProperties = ParseSkinProperties(insertedMap.Tag?.ToString());
                bool hasNewAnchors = mapProperties.ContainsKey("anchor1") || mapProperties.ContainsKey("anchor2");
                var storedAnchor1 = CpfAnchorLayout.ParseAnchor(mapProperties.GetValueOrDefault("anchor1", "none"));
                var storedAnchor2 = CpfAnchorLayout.ParseAnchor(mapProperties.GetValueOrDefault("anchor2", "none"));
                // A map counts as full-bleed only if it has no parent, anchor1 is (0,0) and
                // anchor2 is (100,100).
                bool isFullBleed = !mapProperties.ContainsKey("parent") && storedAnchor1 is { Item1: 0, Item2: 0 } && storedAnchor2 is { Item1: 100, Item2: 100 };
                // This branch covers maps with no anchors and no parent, as well as maps that are
                // already full-bleed. Their size is at least 1 by 1 even if the window's Width is
                // smaller.
                if ((!hasNewAnchors && !mapProperties.ContainsKey("parent")) || isFullBleed)
                {
                    // Legacy CPF used absolute x/y/width/height. Convert those maps into
                    // full-bleed anchors sized to the main window.
                    Canvas.SetLeft(insertedMap, 0);
                    Canvas.SetTop(insertedMap, 0);
                    insertedMap.Width = Math.Max(1, mainWindow!.Width);
                    insertedMap.Height = Math.Max(1, mainWindow.Height);
                    mapProperties["anchor1"] = "0,0";
                    mapProperties["anchor2"] = "100,100";
                    insertedMap.Tag = string.Join(";", mapProperties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
                }
                else if (!hasNewAnchors && !isFullBleed)
                {
                    // Negative positions are clamped to 0 before the anchors are computed from the
                    // map's position and size relative to the window.
                    double left = Math.Max(0, Canvas.GetLeft(insertedMap));
                    double top = Math.Max(0, Canvas.GetTop(insertedMap));
                    var horizontal = CpfAnchorLayout.AutoAnchorAxis(
                        left,
                        GetElementSize(insertedMap, FrameworkElement.WidthProperty),
                        mainWindow!.Width);
                    var vertical = CpfAnchorLayout.AutoAnchorAxis(
                        top,
                        GetElementSize(insertedMap, FrameworkElement.HeightProperty),
                        mainWindow.Height);
                    // The "0" format writes each anchor value as a whole number, with the first
                    // result of each axis going into anchor1 and the second into anchor2.
                    mapProperties["anchor1"] = $"{horizontal.Item1:0},{vertical.Item1:0}";
                    mapProperties["anchor2"] = $"{horizontal.Item2:0},{vertical.Item2:0}";
                    insertedMap.Tag = string.Join(";", mapProperties.Select(pair => DmfInterfaceDocument.FormatProperty(pair.Key, pair.Value)));
                }
            }
            // The element is added after the existing children of the target canvas.
            targetCanvas.Children.Add(element);
            _designElementsCache = null;
            if (!_suspendLayerRefresh)
            {
                RefreshLayerList();
            }
        }

        private static Canvas? GetElementCanvas(UIElement element)
        {
            // This returns the direct visual parent only, and gives null when that parent is not a
            // Canvas.
            return VisualTreeHelper.GetParent(element) as Canvas;
        }

        /// <summary>
        /// The method walks up the visual parents to the nearest Border whose Uid marks it as a
        /// container. It returns null when it reaches DesignCanvas or the top of the tree first.
        /// </summary>
        private Border? GetParentContainer(UIElement element)
        {
            DependencyObject? dependencyObject = element;
            while ((dependencyObject = VisualTreeHelper.GetParent(dependencyObject)) != null)
            {
                if (dependencyObject is Border border && border.Uid is "Window" or "Child" or "SubWindow")
                {
                    return border;
                }

                if (ReferenceEquals(dependencyObject, DesignCanvas))
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// The cached list is returned until an insertion clears _designElementsCache.
        /// </summary>
        private IEnumerable<UIElement> GetAllDesignElements()
        {
            if (_designElementsCache != null)
            {
                return _designElementsCache;
            }

            List<UIElement> elements = new();
            // An explicit stack is used instead of recursion. Children are pushed in reverse so
            // they pop in their Children order, which gives a pre-order listing.
            Stack<object> pending = new();
            pending.Push(DesignCanvas);

            while (pending.Count > 0)
            {
                object current = pending.Pop();
                // Canvases are walked through but not added to the list.
                if (current is Canvas canvas)
                {
                    for (int i = canvas.Children.Count - 1; i >= 0; i--)
                    {
                        pending.Push(canvas.Children[i]);
                    }
                    continue;
                }

                if (current is not UIElement element)
                {
                    continue;
                }

                elements.Add(element);
                // The walk descends only through container Borders and their pane canvases.
                // Controls nested inside other kinds of elements are not listed.
                if (element is Border border && border.Uid is "Window" or "Child" or "SubWindow")
                {
                    Canvas[] childPaneCanvases = GetChildPaneCanvases(border).ToArray();
                    for (int i = childPaneCanvases.Length - 1; i >= 0; i--)
                    {
                        pending.Push(childPaneCanvases[i]);
                    }
                }
            }

            // The returned list is the cached instance itself.
            _designElementsCache = elements;
            return elements;
        }

        private Point GetCanvasOrigin(UIElement? element)
        {
            if (element == null)
            {
                // A null element is treated as sitting at the canvas origin.
                return new Point(0, 0);
            }

            try
            {
                // The result is the element's top-left corner in DesignCanvas coordinates, which
                // accounts for any nesting inside pane canvases.
                Point origin = element.TransformToAncestor(DesignCanvas).Transform(new Point(0, 0));
                if (double.IsFinite(origin.X) && double.IsFinite(origin.Y))
                {
                    return origin;
                }
            }
            catch
            {
                // Controls that are not attached to the current visual tree have no canvas transform.
            }

            // This fallback is used when the transform fails or gives non-finite values. It uses
            // the element's own Canvas.Left and Canvas.Top, which are relative to its direct
            // parent canvas.
            return new Point(GetCanvasPosition(element, Canvas.LeftProperty), GetCanvasPosition(element, Canvas.TopProperty));
        }
    }
}
