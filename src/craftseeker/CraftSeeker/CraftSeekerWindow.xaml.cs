/*
 * Manages the seeker window's runtime side: resetting its default look, unpacking resource
 * archives into temp folders, running a built-in world script, and drawing the map around the
 * player. Resource archives come from a local .rsc file or from bytes downloaded in a network
 * session. After any of these swaps `_resourcePath`, the icon-file cache (`_dmiCache`) and
 * decoded-frame cache (`_frameCache`) are cleared so icons reload from the new folder.
 * `RenderWorld` picks the tile box around the player from `WorldRegistry`, then draws background,
 * grid, atoms by layer, shadows and particles. For each atom, `DrawAtomToContext` uses
 * `ResolveIcon` and `GetOrCreateFrameSource` to get an image, or draws a coloured tile instead.
 * Version and position fields remembered from the last call let `RenderWorld` and
 * `UpdateWorldInfo` return early when nothing has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using codelanguage;

namespace codelanguage
{
    public partial class CraftSeekerWindow : Window
    {
        /// <summary>
        /// Restores a fixed 900x600 normal, resizable, single-border window with no size limits. It
        /// also re-enables the status bar and applies one shared dark brush to both the window and
        /// the root element.
        /// </summary>
        private void ResetMainWindowSkin()
        {
            Title = "Craft++ Seeker";
            Width = 900;
            Height = 600;
            MinWidth = 0;
            MinHeight = 0;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
            ResizeMode = ResizeMode.CanResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = WindowState.Normal;
            // The flag and the status bar's visibility are set together so they stay in step.
            _cpfStatusbarEnabled = true;
            SeekerStatusBar.Visibility = Visibility.Visible;

            var background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            Background = background;
            // The root element is recoloured only when it exists; the window itself is always
            // recoloured.
            if (SeekerRoot != null)
            {
                SeekerRoot.Background = background;
            }
        }

        /// <summary>
        /// Delegates to `DmfInterfaceDocument.ParseProperties`, so cpf property text is parsed by
        /// the same rules as that parser.
        /// </summary>
        private static Dictionary<string, string> ParseCpfProperties(string serialized) =>
            DmfInterfaceDocument.ParseProperties(serialized);

        /// <summary>
        /// Accepts "WIDTHxHEIGHT" with either 'x' or 'X', using invariant culture: "640x480" gives
        /// 640 and 480 and returns true. "640x", "0x10" and "1x2x3" all return false. The out
        /// values can hold partly parsed numbers when false is returned (e.g. "640x-5" leaves width
        /// 640), so callers should read them only on true.
        /// </summary>
        private static bool TryParseSize(string text, out double width, out double height)
        {
            width = height = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var parts = text.Split('x', 'X');
            return parts.Length == 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out width)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out height)
                && double.IsFinite(width)
                && double.IsFinite(height)
                && width > 0
                && height > 0;
        }

        /// <summary>
        /// Looks for a .rsc file beside the given file (same name, .rsc extension) and extracts it
        /// into a temp folder. Any older copy of that folder is deleted first, so no stale files
        /// remain. Returns the folder, or null when there is no archive or extraction fails;
        /// failures are also reported in chat.
        /// </summary>
        private string ExtractRscResources(string dmbPath)
        {
            try
            {
                string rscPath = System.IO.Path.ChangeExtension(dmbPath, ".rsc");
                if (!System.IO.File.Exists(rscPath)) return null;
                // The folder name uses only the file name without extension, so same-named files
                // from different directories share one folder, and the later extraction replaces
                // the earlier one.
                string extractDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Craft++_rsc_" + System.IO.Path.GetFileNameWithoutExtension(dmbPath));
                if (System.IO.Directory.Exists(extractDir))
                    System.IO.Directory.Delete(extractDir, true);
                System.IO.Directory.CreateDirectory(extractDir);
                string error;
                if (!ArtifactPackageInspector.ExtractArchiveToDirectory(rscPath, extractDir, out error))
                {
                    AppendChat("[WARN] Failed to extract resources: " + error + "\n");
                    ChatScroll.ScrollToBottom();
                    return null;
                }
                return extractDir;
            }
            catch (Exception ex) { AppendChat("[WARN] Failed to extract resources: " + ex.Message + "\n"); ChatScroll.ScrollToBottom(); return null; }
        }

        /// <summary>
        /// Same extraction as `ExtractRscResources`, but takes the archive path directly and adds a
        /// "_live" suffix so its folder is kept apart. Every failure returns null without writing
        /// to chat.
        /// </summary>
        private string ExtractRscToDir(string rscPath)
        {
            try
            {
                if (!System.IO.File.Exists(rscPath)) return null;
                string extractDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Craft++_rsc_" + System.IO.Path.GetFileNameWithoutExtension(rscPath) + "_live");
                if (System.IO.Directory.Exists(extractDir))
                    System.IO.Directory.Delete(extractDir, true);
                System.IO.Directory.CreateDirectory(extractDir);
                string error;
                if (!ArtifactPackageInspector.ExtractArchiveToDirectory(rscPath, extractDir, out error)) return null;
                return extractDir;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes downloaded archive bytes to a temp .rsc file, extracts them, then posts the
        /// resource swap to the UI thread. Every posted action first compares `_networkSession`
        /// with the captured session. Results from a session that has since been replaced are
        /// dropped, not applied or reported.
        /// </summary>
        private void ApplyNetworkResourceBundle(ClientNetworkSession session, byte[] bytes)
        {
            // The name comes from this window's hash code in eight hex digits, so each download in
            // the same window reuses the same file and folder and overwrites the previous one.
            var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Craft++_rsc_net_{GetHashCode():x8}");
            try
            {
                var rscTempPath = tempDir + ".rsc";
                // The archive file sits beside the folder (tempDir + ".rsc"), not inside it, so it
                // survives the folder being deleted and recreated on the next lines.
                System.IO.File.WriteAllBytes(rscTempPath, bytes);
                if (System.IO.Directory.Exists(tempDir))
                    System.IO.Directory.Delete(tempDir, true);
                System.IO.Directory.CreateDirectory(tempDir);
                string extractError;
                if (!ArtifactPackageInspector.ExtractArchiveToDirectory(rscTempPath, tempDir, out extractError))
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_networkSession != session)
                        {
                            return;
                        }
                        AppendChat("[WARN] Downloaded resources could not be extracted: " + extractError + "\n");
                        ChatScroll.ScrollToBottom();
                    });
                    return;
                }
                // The temp archive is removed only after a successful extraction, and a failed
                // delete is ignored. After an extraction failure the archive stays on disk.
                try { System.IO.File.Delete(rscTempPath); } catch { }
            }
            catch (Exception ex)
            {
                // Posting the warning has its own catch, so a failure while reporting the error
                // cannot escape this method.
                try { Dispatcher.BeginInvoke(() =>
                {
                    if (_networkSession != session)
                    {
                        return;
                    }
                    AppendChat("[WARN] Resource download failed: " + ex.Message + "\n");
                    ChatScroll.ScrollToBottom();
                });
                } catch { }
                return;
            }

            Dispatcher.BeginInvoke(() =>
            {
                if (_networkSession != session)
                {
                    return;
                }
                // The path is swapped first and the caches are cleared after it, so the next
                // `ResolveIcon` loads icon files from the new folder instead of returning images
                // from the old one. The missing-icon list is reset because icons that were missing
                // may now exist.
                _resourcePath = tempDir;
                lock (_dmiCacheLock) { _dmiCache.Clear(); }
                lock (_frameCacheLock) { _frameCache.Clear(); }
                _missingIcons.Clear();
                if (ArtifactMissingIconsList != null)
                {
                    ArtifactMissingIconsList.Items.Clear();
                }
                ValidateAndReportResourceCache(_resourcePath);
                ApplyRuntimeSkin();
                UpdateArtifactDiagnosticsPanel();
                // Size is shown in whole KB: 153600 bytes prints as 150 KB.
                AppendChat($"[SYSTEM] Downloaded world resources ({bytes.Length / 1024.0:F0} KB).\n");
                ChatScroll.ScrollToBottom();
                RenderWorld();
                UpdateVerbs();
                UpdateWorldInfo();
            });
        }

        /// <summary>
        /// If the argument names an existing file, it is treated as an archive and extracted;
        /// `_resourcePath` becomes that folder, or null if extraction failed. Any other value, such
        /// as a directory or null, is stored unchanged. Validation runs only for a non-empty
        /// result, but diagnostics are refreshed in every case.
        /// </summary>
        public void SetResourcePath(string rscPath)
        {
            _resourcePath = (rscPath != null && System.IO.File.Exists(rscPath)) ? ExtractRscToDir(rscPath) : rscPath;
            if (!string.IsNullOrEmpty(_resourcePath))
            {
                ValidateAndReportResourceCache(_resourcePath);
            }
            UpdateArtifactDiagnosticsPanel();
        }

        /// <summary>
        /// Joins each stat panel's lines into one string and compares the list with
        /// `_statPanelTextCache`. The panel children are rebuilt only when something differs; each
        /// rebuild clears them and adds one bordered monospace text block per panel.
        /// </summary>
        private void UpdateStatPanels()
        {
            if (StatPanelsPanel == null) return;
            var nextPanels = BuiltinProcs.GetStatPanels()
                .Select(panel => string.Join("\n", panel))
                .ToList();
            // Skips the rebuild only when the count and every string match position by position.
            // For example, the same two panels, "HP: 10" then "Gold: 3", give no rebuild; swapping
            // their order gives one.
            if (_statPanelTextCache.Count == nextPanels.Count
                && !nextPanels.Where((text, i) => text != _statPanelTextCache[i]).Any())
            {
                return;
            }
            _statPanelTextCache = nextPanels;
            StatPanelsPanel.Children.Clear();
            foreach (var panel in BuiltinProcs.GetStatPanels())
            {
                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(4, 2, 4, 2),
                    Padding = new Thickness(8, 4, 8, 4)
                };
                var text = new TextBlock
                {
                    Text = string.Join("\n", panel),
                    Foreground = Brushes.White,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                border.Child = text;
                StatPanelsPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Compiles the embedded default world and runs it on a thread-pool thread so the UI stays
        /// responsive. When it finishes, it finds the player and refreshes the map, verbs and world
        /// info on the UI thread. A compile failure shows the compiler's output in chat.
        /// </summary>
        private void LoadDefaultWorld()
        {
            // In the script, `Main` fills a 10x10 floor on z 1, then places wall atoms on the
            // border cells on top of the floors. It then creates a Player at (5,5,1) and calls
            // Login. Doubled quotes are escapes of the C# verbatim string.
            string defaultWorld = @"
// Craft++ Seeker Default World
mob {
    var/name = ""Mob""
    var/icon = """"
    var/icon_state = """"
}

mob/Player {
    name = ""Player""
    density = 1
    
    proc/Login() {
        world << ""Welcome, [src.name]!""
        return 1
    }
    
    proc/Move(dx, dy) {
        var/x = src.x + dx
        var/y = src.y + dy
        src.x = x
        src.y = y
        world << ""Moved to ([x],[y])""
        return 1
    }
    
    verb/Say(msg as text) {
        set category = ""Communication""
        world << ""[src.name]: [msg]""
    }
    
    verb/Emote(msg as text) {
        set category = ""Communication""
        world << ""[src.name] [msg]""
    }
    
    Click() {
        world << ""Clicked at ([src.x],[src.y])""
    }
}

turf {
    var/name = ""Space""
    var/icon_state = """"
    density = 0
}

turf/Floor {
    name = ""Floor""
    icon_state = ""floor""
    density = 0
}

turf/Wall {
    name = ""Wall""
    icon_state = ""wall""
    density = 1
}

obj {
    var/name = ""Object""
    var/icon_state = """"
    density = 0
}

obj/Item {
    name = ""Item""
    icon_state = ""item""
    density = 0
}

proc/Main() {
    for(var/x = 1; x <= 10; x++) {
        for(var/y = 1; y <= 10; y++) {
            new/turf/Floor(x, y, 1)
        }
    }
    
    for(var/x = 1; x <= 10; x++) {
        new/turf/Wall(x, 1, 1)
        new/turf/Wall(x, 10, 1)
    }
    for(var/y = 1; y <= 10; y++) {
        new/turf/Wall(1, y, 1)
        new/turf/Wall(10, y, 1)
    }
    
    var/mob/Player/p = new/mob/Player()
    p.x = 5
    p.y = 5
    p.z = 1
    p.Login()
    
    return p
}
";
            try
            {
                var result = _interpreter.Compile(defaultWorld);
                if (result.Success)
                {
                    // The callback is set before `Execute`, so output produced while the script
                    // runs, such as Login's welcome line, reaches chat. `Dispatcher.Invoke` is
                    // synchronous, so the interpreter thread waits until each line has been
                    // appended.
                    _interpreter.OutputCallback = text =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            AppendChat(text + "\n");
                            ChatScroll.ScrollToBottom();
                        });
                    };
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // The task is awaited synchronously, but this runs on a pool thread,
                            // so only that thread blocks.
                            _interpreter.Execute().GetAwaiter().GetResult();
                            Dispatcher.Invoke(() =>
                            {
                                ChatScroll.ScrollToBottom();
                                // The player is looked up only after `Main` has run, so atoms
                                // created by the script are already in the registry.
                                _player = FindPlayer();
                                RenderWorld();
                                UpdateVerbs();
                                UpdateWorldInfo();
                            });
                        }
                        catch (Exception ex)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                AppendChat("[ERROR] " + ex.Message + "\n");
                                ChatScroll.ScrollToBottom();
                            });
                        }
                    });
                }
                else
                {
                    AppendChat("[ERROR] " + result.Output + "\n");
                    ChatScroll.ScrollToBottom();
                }
            }
            catch (Exception ex)
            {
                AppendChat("[ERROR] " + ex.Message + "\n");
                ChatScroll.ScrollToBottom();
            }
        }

        /// <summary>
        /// Prefers the client's mob var when it is a /mob. Otherwise it scans the registry and
        /// returns the first mob whose type ends in "/Player" (case-insensitive), else the first
        /// mob, else null. For example, [/mob/Guard, /mob/Player] returns the Player, and
        /// [/mob/Guard] alone returns the Guard.
        /// </summary>
        private CraftValue FindPlayer()
        {
            var mob = _interpreter.GetClient()?.GetVar("mob"); // the client's mob, set by the world's login
            if (mob != null && IsType(mob, "/mob")) return mob;
            CraftValue found = null;
            foreach (var obj in WorldRegistry.Contents)
            {
                if (IsType(obj, "/mob"))
                {
                    if (found == null)
                        found = obj;
                    if (obj.Type.EndsWith("/Player", StringComparison.OrdinalIgnoreCase))
                        return obj;
                }
            }
            return found;
        }

        /// <summary>
        /// Walks from the atom's type up the `ParentPath` chain until the path equals baseType; for
        /// example, /mob/Player whose parent is /mob matches "/mob". Reaching a null parent returns
        /// false. The prefix check requires a '/', so "/mobile" does not count as "/mob".
        /// </summary>
        private static bool IsType(CraftValue obj, string baseType)
        {
            var t = obj.Type;
            while (t != null)
            {
                if (t == baseType) return true;
                var def = TypeRegistry.Get(t);
                if (def == null) return t.StartsWith(baseType + "/", StringComparison.Ordinal); // a type this process has not loaded (a remote world's): by its path
                t = def.ParentPath;
            }
            return false;
        }

        /// <summary>Whether the atom is on the map: not carried by an obj or mob (their x and y are its holder's).</summary>
        private static bool IsOnMap(CraftValue atom) => atom.GetVar("loc") is not { } loc || !(IsType(loc, "/obj") || IsType(loc, "/mob"));

        /// <summary>
        /// Reads from the same world scope the renderer uses, and does nothing when the registry
        /// version is unchanged since the last call. Each dimension starts at 1, so atoms without
        /// coordinates (read as 0) never lower the reported size. Every /mob counts toward the
        /// player figures.
        /// </summary>
        private void UpdateWorldInfo()
        {
            using var world = WorldRegistry.Enter(_remoteWorld);
            if (WorldRegistry.Version == _lastWorldInfoVersion)
            {
                return;
            }
            _lastWorldInfoVersion = WorldRegistry.Version;
            WorldNameText.Text = _worldName;
            int maxX = 1, maxY = 1, maxZ = 1;
            int mobCount = 0;
            foreach (var obj in WorldRegistry.Contents)
            {
                // The int cast truncates, so x 3.7 counts as 3.
                int x = (int)(obj.GetVar("x")?.ToNumber() ?? 0);
                int y = (int)(obj.GetVar("y")?.ToNumber() ?? 0);
                int z = (int)(obj.GetVar("z")?.ToNumber() ?? 0);
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
                if (z > maxZ) maxZ = z;
                if (IsType(obj, "/mob")) mobCount++;
            }
            WorldSizeText.Text = $"Size: {maxX}x{maxY}x{maxZ}";
            PlayerCountText.Text = $"Players: {mobCount}";
            // Cleared to an empty string when there are no mobs.
            ConnectedPlayersText.Text = mobCount > 0 ? $"Connected: {mobCount}" : "";
        }

        /// <summary>
        /// Sets drawing order by type prefix: turfs 0, areas 1, objs 2, mobs 3. Any other type is
        /// drawn with objs at 2.
        /// </summary>
        private static int LayerPriority(CraftValue c)
        {
            var t = c.Type;
            if (t.StartsWith("/turf")) return 0;
            if (t.StartsWith("/area")) return 1;
            if (t.StartsWith("/obj")) return 2;
            if (t.StartsWith("/mob")) return 3;
            return 2;
        }

        /// <summary>
        /// Keeps one frozen brush per colour, so repeated fallback tiles of the same colour reuse a
        /// single immutable brush instead of allocating a new one per draw.
        /// </summary>
        private SolidColorBrush GetFillBrush(Color c)
        {
            if (!_fillBrushCache.TryGetValue(c, out var brush))
            {
                brush = new SolidColorBrush(c);
                brush.Freeze();
                _fillBrushCache[c] = brush;
            }
            return brush;
        }

        /// <summary>
        /// The cache key joins the size to two decimals, the brush's string form and the text, so
        /// labels only differ in one of these get separate entries. Text is centred and wraps at 30
        /// px, at 96 DPI.
        /// </summary>
        private FormattedText GetFormattedText(string text, Brush foreground, double size)
        {
            var key = $"{size:F2}|{foreground}|{text}";
            if (!_textLayoutCache.TryGetValue(key, out var layout))
            {
                layout = new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Consolas"),
                    size,
                    foreground,
                    96)
                {
                    TextAlignment = TextAlignment.Center,
                    MaxTextWidth = 30
                };
                _textLayoutCache[key] = layout;
            }
            return layout;
        }

        /// <summary>
        /// Does nothing without a canvas or when not connected. It works out the tile box around
        /// the player and returns early if nothing changed. Otherwise it resizes the canvases when
        /// needed, redraws the whole map into `_mapDrawing` and scrolls so the player is centred.
        /// Exceptions are caught here and do not propagate.
        /// </summary>
        private void RenderWorld()
        {
            if (GameCanvas == null || !_isConnected) return;
            using var world = WorldRegistry.Enter(_remoteWorld); // a network session's mirror, else the process's world
            try
            {
                int viewSize = 2 * (int)(_interpreter.GetClient()?.GetVar("view")?.ToNumber() ?? 5) + 1; // client.view is a radius: 5 shows 11x11 tiles

                int playerX = 1, playerY = 1, playerZ = 1;
                if (_player != null)
                {
                    playerX = (int)(_player.GetVar("x")?.ToNumber() ?? 1);
                    playerY = (int)(_player.GetVar("y")?.ToNumber() ?? 1);
                    playerZ = (int)(_player.GetVar("z")?.ToNumber() ?? 1);
                }

                int renderVer = WorldRegistry.Version;
                // The early return needs the version, view size and player position all unchanged
                // and a player set. With no player, every call redraws.
                if (renderVer == _lastRenderVersion && viewSize == _lastViewSize && _player != null
                    && _lastPlayerX == playerX && _lastPlayerY == playerY && _lastPlayerZ == playerZ)
                    return;
                _lastRenderVersion = renderVer;
                _lastViewSize = viewSize;
                _lastPlayerX = playerX;
                _lastPlayerY = playerY;
                _lastPlayerZ = playerZ;

                // With view 11 and the player at (3,20): originX = max(1, 3-5) = 1, originY = 15,
                // xMax = 11, yMax = 25. The box is clamped at 1 on the low side, so near that edge
                // the player is off-centre; the cap at 255 on the high side shortens the box.
                int originX = Math.Max(1, playerX - viewSize / 2);
                int originY = Math.Max(1, playerY - viewSize / 2);
                int xMax = Math.Min(originX + viewSize - 1, 255);
                int yMax = Math.Min(originY + viewSize - 1, 255);
                int tilesWide = xMax - originX + 1;
                int tilesHigh = yMax - originY + 1;

                // The draw loop below still re-checks each atom's coordinates and z against the
                // box.
                var objs = WorldRegistry.InBox(originX, xMax, originY, yMax, playerZ);

                _renderWidth = tilesWide * TileSize;
                _renderHeight = tilesHigh * TileSize;

                // Canvas sizes are touched only when the pixel size changes. With design bounds,
                // the canvas is left to the layout and only the map image is resized. The
                // interface canvas only ever grows here.
                if (_renderWidth != _lastRenderWidth || _renderHeight != _lastRenderHeight)
                {
                    if (!_runtimeMapDesignBounds.HasValue)
                    {
                        GameCanvas.Width = _renderWidth;
                        GameCanvas.Height = _renderHeight;
                        InterfaceCanvas.Width = Math.Max(InterfaceCanvas.Width, _renderWidth);
                        InterfaceCanvas.Height = Math.Max(InterfaceCanvas.Height, _renderHeight);
                        if (_mapImage != null)
                        {
                            _mapImage.Width = _renderWidth;
                            _mapImage.Height = _renderHeight;
                        }
                    }
                    else if (_mapImage != null)
                    {
                        UpdateRuntimeMapImageSizing();
                    }

                    _lastRenderWidth = _renderWidth;
                    _lastRenderHeight = _renderHeight;
                    ReflowRuntimeInterfaceControls();
                }

                // Children are cleared before `Open`, so each frame replaces the previous drawing
                // instead of stacking on it.
                _mapDrawing.Children.Clear();
                using (var dc = _mapDrawing.Open())
                {
                    dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, _renderWidth, _renderHeight));

                    // The grid is drawn unless "show-grid" is present and parses as false. "false"
                    // hides it, while an unparseable value such as "no" leaves it shown.
                    if (!_runtimeMapProperties.TryGetValue("show-grid", out var showGridText)
                        || !bool.TryParse(showGridText, out bool showGrid)
                        || showGrid)
                    {
                        // The loops use <= to draw the closing edge: 11 tiles need 12 lines.
                        for (int col = 0; col <= tilesWide; col++)
                        {
                            dc.DrawLine(SharedGridPen, new Point(col * TileSize, 0), new Point(col * TileSize, _renderHeight));
                        }
                        for (int row = 0; row <= tilesHigh; row++)
                        {
                            dc.DrawLine(SharedGridPen, new Point(0, row * TileSize), new Point(_renderWidth, row * TileSize));
                        }
                    }

                    // Four passes over the same list each draw only one priority, so turfs end up
                    // beneath areas, areas beneath objs, and objs beneath mobs. Atoms held inside
                    // an obj or mob are skipped by `IsOnMap`.
                    for (int layerPass = 0; layerPass <= 3; layerPass++)
                    {
                        foreach (var obj in objs)
                        {
                            int ox = (int)(obj.GetVar("x")?.ToNumber() ?? 0);
                            int oy = (int)(obj.GetVar("y")?.ToNumber() ?? 0);
                            int oz = (int)(obj.GetVar("z")?.ToNumber() ?? 0);
                            if (ox < originX || ox > xMax || oy < originY || oy > yMax || oz != playerZ) continue;
                            if (LayerPriority(obj) != layerPass || !IsOnMap(obj)) continue;
                            DrawAtomToContext(dc, obj, originX, originY);
                        }
                    }

                    if (LightingService.HasLights)
                    {
                        for (int ldx = originX; ldx <= xMax; ldx++)
                            for (int ldy = originY; ldy <= yMax; ldy++)
                            {
                                double? lum = LightingService.GetIlluminationAt(ldx, ldy, playerZ);
                                // shadow = 1 - illumination, clamped to 0..0.82, and unlit (null)
                                // cells get the full 0.82. Illumination 0.5 gives alpha 0.5*180 =
                                // 90, and the darkest cells get alpha 147. Cells above 0.92
                                // illumination get no overlay.
                                double shadow = Math.Clamp(1.0 - (lum ?? 0), 0, 0.82);
                                if (shadow < 0.08)
                                {
                                    continue;
                                }

                                var shadowBrush = new SolidColorBrush(Color.FromArgb((byte)(shadow * 180), 8, 10, 18));
                                shadowBrush.Freeze();
                                dc.DrawRectangle(shadowBrush, null,
                                    new Rect((ldx - originX) * TileSize, (yMax - ldy) * TileSize, TileSize, TileSize));
                            }
                    }

                    foreach (var p in ParticleRuntime.Visible(playerZ, originX, xMax, originY, yMax))
                    {
                        double px = (p.X - originX) * TileSize + TileSize / 2;
                        double py = (yMax - p.Y) * TileSize + TileSize / 2;
                        dc.DrawEllipse(Brushes.WhiteSmoke, null, new Point(px, py), 2, 2);
                    }
                }

                // Centres the view on the player's tile, clamped to non-negative offsets. It
                // scrolls only when the change is over half a pixel, and only when the map is not
                // laid out by design bounds.
                if (ViewportScroll != null && !_runtimeMapDesignBounds.HasValue)
                {
                    double targetOffsetX = Math.Max(0, (playerX - originX) * TileSize - ViewportScroll.ViewportWidth / 2 + TileSize / 2);
                    double targetOffsetY = Math.Max(0, (yMax - playerY) * TileSize - ViewportScroll.ViewportHeight / 2 + TileSize / 2);
                    if (Math.Abs(ViewportScroll.HorizontalOffset - targetOffsetX) > 0.5)
                    {
                        ViewportScroll.ScrollToHorizontalOffset(targetOffsetX);
                    }
                    if (Math.Abs(ViewportScroll.VerticalOffset - targetOffsetY) > 0.5)
                    {
                        ViewportScroll.ScrollToVerticalOffset(targetOffsetY);
                    }
                }
            }
            catch (Exception)
            {
                if (!_renderErrorLogged)
                {
                    _renderErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Converts tile coordinates plus pixel_x and pixel_y into a canvas position. It draws
        /// underlays, then the icon frame or a fallback tile, then overlays, an optional name, and
        /// a highlight when the atom is the player. Atoms with x or y below 1 are not drawn.
        /// </summary>
        private void DrawAtomToContext(DrawingContext dc, CraftValue c, int originX, int originY)
        {
            int ax = (int)(c.GetVar("x")?.ToNumber() ?? 0);
            int ay = (int)(c.GetVar("y")?.ToNumber() ?? 0);
            if (ax < 1 || ay < 1) return;

            double pixelX = c.GetVar("pixel_x")?.ToNumber() ?? 0;
            double pixelY = c.GetVar("pixel_y")?.ToNumber() ?? 0;

            double baseX = (ax - originX) * TileSize + pixelX;
            double worldRows = _renderHeight / TileSize;
            // worldRows equals tilesHigh, so this reduces to (yMax - ay) * TileSize - pixelY. With
            // originY 15 and 11 rows, ay 25 lands in row 0; a positive pixel_y moves the atom up.
            double baseY = (originY + worldRows - 1 - ay) * TileSize - pixelY;

            int layer = LayerPriority(c);
            // Clamping keeps the index inside `LayerBrushCache` whatever its length.
            int layerClamped = Math.Clamp(layer, 0, LayerBrushCache.Length - 1);
            var brush = LayerBrushCache[layerClamped].Color;

            DrawOverlaysToContext(dc, c, "underlay", originX, originY);

            string iconState = c.GetVar("icon_state")?.ToString();
            // Shades the fallback colour by icon_state, so different states of one type look
            // different without images.
            if (!string.IsNullOrEmpty(iconState))
                brush = VaryColor(brush, iconState);

            string icon = c.GetVar("icon")?.ToString();
            // When dir is unset, direction 2 is used for frame selection.
            int dir = (int)(c.GetVar("dir")?.ToNumber() ?? 2);

            bool drewImage = false;
            if (!string.IsNullOrEmpty(icon))
            {
                var frameSrc = ResolveIcon(icon, iconState ?? "", dir);
                drewImage = frameSrc != null;
                // In text mode the image is found but not drawn, and the fallback-tile branch
                // below runs anyway.
                if (drewImage && frameSrc != null && !_runtimeMapTextMode)
                    dc.DrawImage(frameSrc, new Rect(baseX, baseY, TileSize, TileSize));
            }

            if (!drewImage || _runtimeMapTextMode)
            {
                int cellX = ax;
                int cellY = ay;
                int cellZ = (int)(c.GetVar("z")?.ToNumber() ?? 0);
                double? lum = LightingService.GetIlluminationAt(cellX, cellY, cellZ);

                // Lit cells are brightened by up to 60 per channel: red 100 at illumination 0.5
                // becomes 130. Unlit cells, or cells with no lighting data, are darkened to 35%,
                // so red 100 becomes 35.
                if (lum.HasValue && lum.Value > 0)
                {
                    double l = Math.Clamp(lum.Value, 0, 1);
                    byte r = (byte)Math.Clamp(brush.R + l * 60, 0, 255);
                    byte g = (byte)Math.Clamp(brush.G + l * 60, 0, 255);
                    byte b = (byte)Math.Clamp(brush.B + l * 60, 0, 255);
                    brush = Color.FromRgb(r, g, b);
                }
                else
                {
                    brush = Color.FromRgb((byte)(brush.R * 0.35), (byte)(brush.G * 0.35), (byte)(brush.B * 0.35));
                }

                // The player's tile is outlined with `BorderPen2`, every other tile with
                // `BorderPen05`.
                var rect = new Rect(baseX, baseY, TileSize - 0.5, TileSize - 0.5);
                var borderPen = ReferenceEquals(c, _player) ? BorderPen2 : BorderPen05;
                dc.DrawRectangle(GetFillBrush(brush), borderPen, rect);
            }

            DrawOverlaysToContext(dc, c, "overlay", originX, originY);

            // Text mode labels every atom. Otherwise, when names are enabled, only layer 2 and 3
            // atoms are labelled. Mobs use light blue, others light green, and the type path
            // without its leading slash stands in for a missing name.
            if (_runtimeMapTextMode || (_runtimeMapShowNames && layerClamped >= 2))
            {
                string nameStr = c.GetVar("name")?.ToString() ?? c.Type.TrimStart('/');
                var nt = GetFormattedText(nameStr, layerClamped == 3 ? Brushes.LightBlue : Brushes.LightGreen, 9);
                dc.DrawText(nt, new Point(baseX + 1, baseY + TileSize - 14.4));
            }

            if (ReferenceEquals(c, _player))
            {
                // A translucent yellow outline one pixel outside the cell marks the player over
                // whatever was drawn.
                var pPen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromArgb(100, 255, 230, 80)), 2.5);
                dc.DrawRectangle(null, pPen, new Rect(baseX - 1, baseY - 1, TileSize + 1, TileSize + 1));
            }
        }

        /// <summary>
        /// Callers in this class only ever pass frame 0.
        /// </summary>
        private static string FrameCacheKey(string iconPath, string iconState, int dir, int frame) =>
            $"{iconPath}|{iconState}|{dir}|{frame}";

        /// <summary>
        /// Returns a cached frame if present. Otherwise it takes the icon file that `ResolveIcon`
        /// put in `_dmiCache` and returns null if none is there. It picks the named state or falls
        /// back to the first state, maps dir to a direction index and decodes frame 0's PNG bytes.
        /// </summary>
        private ImageSource GetOrCreateFrameSource(string iconPath, string iconState, int dir)
        {
            var cacheKey = FrameCacheKey(iconPath, iconState, dir, 0);
            lock (_frameCacheLock)
            {
                if (_frameCache.TryGetValue(cacheKey, out var cached))
                    return cached;
            }
            var dmiKey = iconPath;
            // Gets the same ".cpi" default as `ResolveIcon`, so "player" and "player.cpi" share
            // one entry.
            if (!System.IO.Path.HasExtension(dmiKey)) dmiKey = dmiKey + ".cpi";
            CraftIconFile file;
            lock (_dmiCacheLock) { _dmiCache.TryGetValue(dmiKey, out file); }
            if (file == null) return null;
            var state = file.GetState(iconState) ?? file.States.FirstOrDefault();
            if (state == null) return null;
            int idx = RuntimeIconResourceLoader.GetSelectedDirectionIndex(dir, state.DirCount);
            // Keeps the index within the state's directions; with zero directions it becomes 0.
            idx = Math.Clamp(idx, 0, Math.Max(0, state.DirCount - 1));
            var data = state.GetFrame(idx, 0);
            if (data == null || data.Length == 0) return null;
            ImageSource frame = null;
            try
            {
                using var ms = new MemoryStream(data);
                // `OnLoad` reads the whole image at once, so the stream can be disposed when the
                // using block ends.
                var decoder = new PngBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame = decoder.Frames[0];
            }
            catch { }
            // A frame that failed to decode is not cached, so later calls try decoding again.
            if (frame != null)
            {
                lock (_frameCacheLock) { _frameCache[cacheKey] = frame; }
            }
            return frame;
        }

        /// <summary>
        /// Loads each icon file once under the cache lock. It first tries the path resolved against
        /// the resource and project folders, then the key as given. It then delegates frame
        /// selection to `GetOrCreateFrameSource`.
        /// </summary>
        private ImageSource ResolveIcon(string iconPath, string iconState, int dir)
        {
            if (string.IsNullOrEmpty(iconPath)) return null;

            var key = iconPath;
            if (!System.IO.Path.HasExtension(key)) key = key + ".cpi";
            lock (_dmiCacheLock)
            {
                if (!_dmiCache.ContainsKey(key))
                {
                    CraftIconFile file = null;
                    try
                    {
                        string resolved = ArtifactPackageInspector.ResolveIconPath(key, _resourcePath, _projectPath);
                        if (resolved != null)
                        {
                            file = new CraftIconFile(resolved);
                            if (!file.Load()) file = null;
                        }
                        if (file == null)
                        {
                            file = new CraftIconFile(key);
                            if (!file.Load()) file = null;
                        }
                    }
                    catch { }
                    if (file == null)
                    {
                        // Nothing is stored for a miss, so each later call tries loading again and
                        // records the icon again.
                        RecordMissingIcon(key);
                        return null;
                    }
                    _dmiCache[key] = file;
                }
            }

            return GetOrCreateFrameSource(iconPath, iconState, dir);
        }
    }
}
