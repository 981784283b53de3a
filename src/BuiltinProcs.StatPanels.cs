/*
 * Implements script built-ins for lighting lookup, time of day, timed icon_state flicks, stat
 * panels, view and range filtering, grid stepping and pathfinding, skin windows, and
 * character-indexed text handling. Time of day is kept on the world object as both a minute count
 * and a formatted string. Stat panels live in dictionaries guarded by _statLock, either per client
 * or shared. statpanel("X") selects the panel that later stat() calls append to, and
 * ClearStatPanels resets that choice. The *_char text procs count positions in Unicode runes, and
 * some translate those positions to UTF-8 byte positions for the byte-based procs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace codelanguage;

public static partial class BuiltinProcs
{
    /// <summary>
    /// Reads x, y and z from the first argument, with any missing coordinate treated as 0. Returns
    /// the lighting service's value, or 0 when it has none or when no argument is given.
    /// </summary>
    private static CraftValue ExecuteGetLight(List<CraftValue> args)
    {
        if (args.Count < 1) return CraftValue.FromNumber(0);

        CraftValue pos = args[0];
        double x = pos.GetVar("x")?.ToNumber() ?? 0;
        double y = pos.GetVar("y")?.ToNumber() ?? 0;
        double z = pos.GetVar("z")?.ToNumber() ?? 0;

        double? light = LightingService.GetIlluminationAt(x, y, z);
        return CraftValue.FromNumber(light ?? 0);
    }

    /// <summary>
    /// Formats minutes as 24-hour "H:MM", wrapping the hour modulo 24. For example, 605 gives
    /// "10:05" and 1500 gives "1:00".
    /// </summary>
    private static string FormatTimeOfDay(int totalMinutes)
    {
        int hour = (totalMinutes / 60) % 24;
        int minute = totalMinutes % 60;
        return $"{hour}:{minute:D2}";
    }

    private static CraftValue ExecuteSetTod(List<CraftValue> args)
    {
        if (args.Count < 1) return CraftValue.Null();

        // The argument is in hours and may be fractional, and is converted to whole minutes
        // despite the variable's name. For example, 6.5 becomes 390, and 25 becomes 1500, which is
        // then clamped to 1439, the last minute of the day.
        int hour = (int)Math.Floor(args[0].ToNumber() * 60);
        hour = Math.Clamp(hour, 0, 1439);

        // Writes both "time" (minutes) and "tod" (text) so that ExecuteTod can read either one.
        // Without a world nothing is stored, but the minute count is still returned.
        var world = WorldAccessor?.Invoke();
        if (world != null)
        {
            world.SetVar("time", CraftValue.FromNumber(hour));
            world.SetVar("tod", CraftValue.FromString(FormatTimeOfDay(hour)));
        }

        return CraftValue.FromNumber(hour);
    }

    /// <summary>
    /// Prefers the stored "tod" string, then formats "time", and finally falls back to "0:00" when
    /// there is no world or neither var is set.
    /// </summary>
    private static CraftValue ExecuteTod(List<CraftValue> args)
    {
        var world = WorldAccessor?.Invoke();
        if (world != null)
        {
            var tod = world.GetVar("tod");
            if (tod != null) return tod;

            var time = world.GetVar("time");
            if (time != null)
            {
                // Clamps the same way ExecuteSetTod does, so a stored value outside one day still
                // formats as a valid time.
                int totalMinutes = Math.Clamp((int)Math.Floor(time.ToNumber()), 0, 1439);
                return CraftValue.FromString(FormatTimeOfDay(totalMinutes));
            }
        }

        return CraftValue.FromString("0:00");
    }

    /// <summary>
    /// Needs an atom and an icon state. The duration is in seconds and defaults to 2 when no third
    /// argument is given.
    /// </summary>
    private static CraftValue ExecuteFlick(List<CraftValue> args)
    {
        if (args.Count < 2) return CraftValue.Null();

        var atom = args[0];
        string iconState = args[1].ToString();
        double duration = args.Count >= 3 ? args[2].ToNumber() : 2.0; // Default 2 seconds

        // Null and world values are returned unchanged, and nothing is flicked for them.
        if (atom.Type == "null" || atom.Type == "world")
            return CraftValue.Null();

        // Get original icon_state
        string originalState = atom.GetVar("icon_state")?.ToString() ?? "";

        // Set new icon_state
        atom.SetVar("icon_state", CraftValue.FromString(iconState));

        // Generate unique ID for this atom
        string atomId = atom.GetVar("name")?.ToString() ?? atom.GetVar("ref")?.ToString() ?? atom.Type;

        // Create timer to restore icon_state
        var timer = new System.Threading.Timer(_ =>
        {
            // Runs once, duration × 1000 ms after creation, because the period is
            // Timeout.Infinite. It clears this key's bookkeeping and puts back the icon_state
            // captured before the change.
            _flickStates.Remove(atomId);
            _flickTimers.Remove(atomId);
            atom.SetVar("icon_state", CraftValue.FromString(originalState));
        }, null, (int)(duration * 1000), Timeout.Infinite);

        // The key comes from name, then ref, then the type path. A later flick that produces the
        // same key replaces both dictionary entries.
        _flickStates[atomId] = new Dictionary<string, DateTime>
        {
            ["icon_state"] = DateTime.UtcNow.AddSeconds(duration)
        };
        // Storing the timer keeps it referenced until its callback removes it again.
        _flickTimers[atomId] = timer;

        return CraftValue.FromNumber(1);
    }

    // stat(name, value) adds to the current panel (statpanel("X") sets it); stat(null) clears it; stat(panel, name, value) is statpanel's.
    private static CraftValue ExecuteStat(List<CraftValue> args)
    {
        // Three or more arguments take the statpanel(panel, name, value) form.
        if (args.Count >= 3) return ExecuteStatpanel(args);
        if (args.Count < 1) return CraftValue.Null();

        // Lines go to whichever panel the last one-argument statpanel call selected, or to the
        // panel that ClearStatPanels resets to.
        string statValue = _currentStatPanel;
        List<string> statLines = StatLines(args[0], args.Count >= 2 ? args[1] : null);
        // Only exactly one null argument clears the panel. In that case the computed lines are
        // ignored.
        bool clear = args.Count == 1 && args[0].Type == "null";

        // Get client-specific key if available
        string? clientKey = null;
        // The client key is derived from the client object's hash code. If no client is found, or
        // the lookup throws, the key stays null and the shared panels are used.
        try
        {
            var client = ClientAccessor?.Invoke();
            if (client != null && TypeRegistry.IsSubtypeOf(client.Type, "/client"))
            {
                clientKey = "client_" + client.GetHashCode().ToString();
            }
        }
        catch { }

        // Add to stat panel contents for the current client
        lock (_statLock)
        {
            // Per-client panel dictionaries are created on first use with case-insensitive names,
            // so "stats" and "Stats" share one list.
            if (!string.IsNullOrEmpty(clientKey))
            {
                if (!_statPanelContentsByClient.TryGetValue(clientKey, out var clientStats))
                {
                    clientStats = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                    _statPanelContentsByClient[clientKey] = clientStats;
                }

                if (!clientStats.TryGetValue(statValue, out var panelItems))
                {
                    panelItems = new List<string>();
                    clientStats[statValue] = panelItems;
                }

                if (clear) panelItems.Clear(); else panelItems.AddRange(statLines);
            }
            else
            {
                if (!_statPanelContents.TryGetValue(statValue, out var sharedItems))
                {
                    sharedItems = new List<string>();
                    _statPanelContents[statValue] = sharedItems;
                }

                if (clear) sharedItems.Clear(); else sharedItems.AddRange(statLines);
            }
        }

        return CraftValue.Null();
    }

    // A stat line shows an object by its name, "name\tvalue" when there is a value; a list alone shows a line per item.
    private static List<string> StatLines(CraftValue name, CraftValue? value)
    {
        // stat("Health", 10) yields "Health\t10". A value whose text is empty yields just the
        // name. A list passed without a value yields one line per item.
        if (value != null && !string.IsNullOrEmpty(value.ToText())) return [name.ToText() + "\t" + value.ToText()];
        return name.Type == "list" ? name.ListItems.Select(item => item.ToText()).ToList() : [name.ToText()];
    }

    /// <summary>
    /// Sends the first argument's text to OutputCallback, if one is set, and always returns null.
    /// </summary>
    private static CraftValue ExecuteOutput(List<CraftValue> args)
    {
        if (args.Count < 1)
            return CraftValue.Null();

        string message = args[0].ToString();
        OutputCallback?.Invoke(message);
        return CraftValue.Null();
    }
    
    /// <summary>
    /// Get accumulated stat panel contents (called by UI to update panels)
    /// </summary>
    public static List<List<string>> GetStatPanels()
    {
        // Takes _statLock so the panels cannot change while they are copied.
        lock (_statLock)
        {
            var result = new List<List<string>>();

            string? clientKey = null;
            try
            {
                var client = ClientAccessor?.Invoke();
                if (client != null && TypeRegistry.IsSubtypeOf(client.Type, "/client"))
                {
                    clientKey = "client_" + client.GetHashCode().ToString();
                }
            }
            catch { }

            // Uses the calling client's panels when that client has an entry; otherwise it uses
            // the shared panels. Panel names are dropped and only the line lists are returned.
            var sourcePanels = !string.IsNullOrEmpty(clientKey) && _statPanelContentsByClient.TryGetValue(clientKey, out var clientPanels)
                ? clientPanels
                : _statPanelContents;

            foreach (var panel in sourcePanels)
            {
                // Each list is copied, so the UI gets a snapshot that later stat calls do not
                // alter.
                result.Add(new List<string>(panel.Value));
            }
            return result;
        }
    }

    /// <summary>
    /// Empties both the shared and the per-client panel stores under the lock.
    /// </summary>
    public static void ClearStatPanels()
    {
        lock (_statLock)
        {
            _statPanelContents.Clear();
            _statPanelContentsByClient.Clear();
            _currentStatPanel = "Stats"; // each Stat() run starts on the first panel again
        }
    }
    
    // View/Range/Step operations
    private static CraftValue ExecuteOhearers(List<CraftValue> args)
    {
        // The search radius defaults to the world view radius.
        int distance = GetWorldViewRadius();
        CraftValue? center = null;

        // The argument order is flexible: a value whose type starts with "/" is the center, and
        // any other value is the distance. For example, ohearers(3, M) and ohearers(M, 3) both
        // give center M and distance 3.
        if (args.Count >= 1) { if (args[0].Type.StartsWith("/", StringComparison.Ordinal)) center = args[0]; else distance = (int)args[0].ToNumber(); }
        if (args.Count >= 2) { if (center != null) distance = (int)args[1].ToNumber(); else center = args[1]; }
        // With no center argument, usr from the current context is the center.
        center ??= CurrentContext?.UsrAccessor?.Invoke();

        // If there is no center at all, coordinates default to 1 and nothing is excluded as the
        // center.
        double cx = center?.GetVar("x")?.ToNumber() ?? 1;
        double cy = center?.GetVar("y")?.ToNumber() ?? 1;
        double cz = center?.GetVar("z")?.ToNumber() ?? 1;

        var result = CraftValue.FromList();
        foreach (var atom in WorldRegistry.GetAll())
        {
            // Only mobs are collected. The center itself and anything whose loc is the center are
            // skipped.
            if (!TypeRegistry.IsSubtypeOf(atom.Type, "/mob")) continue;
            if (center != null && (ReferenceEquals(atom, center) || ReferenceEquals(atom.GetVar("loc"), center))) continue;

            double ax = atom.GetVar("x")?.ToNumber() ?? 0;
            double ay = atom.GetVar("y")?.ToNumber() ?? 0;
            double az = atom.GetVar("z")?.ToNumber() ?? 0;

            // A mob counts only on the same z, inside a square of side 2×distance+1. With distance
            // 5 around (1,1), a mob at (4,9) is excluded because dy is 8.
            if (az != cz) continue;
            double dx = Math.Abs(ax - cx);
            double dy = Math.Abs(ay - cy);
            if (dx <= distance && dy <= distance)
                result.ListItems.Add(atom);
        }
        return result;
    }

    // orange/oview/oviewers: range/view/viewers without the center and what is inside it.
    private static CraftValue ExecuteOrange(List<CraftValue> args) => ExcludeCenter(ExecuteRange(args), args);
    private static CraftValue ExecuteOview(List<CraftValue> args) => ExcludeCenter(ExecuteView(args), args);
    private static CraftValue ExecuteOviewers(List<CraftValue> args) => ExcludeCenter(ExecuteViewers(args), args);

    /// <summary>
    /// The center is the last argument whose type starts with "/", or usr otherwise. The center and
    /// everything located in it are removed from the list in place.
    /// </summary>
    private static CraftValue ExcludeCenter(CraftValue list, List<CraftValue> args)
    {
        var center = args.LastOrDefault(arg => arg.Type.StartsWith("/", StringComparison.Ordinal)) ?? CurrentContext?.UsrAccessor?.Invoke();
        if (center != null)
            list.ListItems.RemoveAll(atom => ReferenceEquals(atom, center) || ReferenceEquals(atom.GetVar("loc"), center));
        return list;
    }

    /// <summary>
    /// The named panel is created in the shared store if missing. Exactly one argument makes it the
    /// current panel for stat().
    /// </summary>
    private static CraftValue ExecuteStatpanel(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.Null();

        string panelName = args[0].ToString();

        lock (_statLock)
        {
            if (!_statPanelContents.ContainsKey(panelName))
                _statPanelContents[panelName] = new List<string>();
            if (args.Count == 1) _currentStatPanel = panelName; // statpanel("X"): the panel stat() adds to
        }

        if (args.Count >= 2)
        {
            lock (_statLock)
            {
                // The name and value lines are appended to the shared store, whatever client is
                // calling.
                _statPanelContents[panelName].AddRange(StatLines(args[1], args.Count >= 3 ? args[2] : null));
            }
        }

        return CraftValue.Null();
    }

    /// <summary>
    /// The control id is the second argument; the first is not read. Fewer than two arguments
    /// return false.
    /// </summary>
    private static CraftValue ExecuteWinexists(List<CraftValue> args)
    {
        if (args.Count < 2) return CraftValue.FromBool(false);
        string controlId = args[1].ToString();
        return CraftValue.FromBool(DmSkinSystem.Current.Winexists(controlId));
    }

    private static CraftValue ExecuteWinshow(List<CraftValue> args)
    {
        if (args.Count < 2) return CraftValue.Null();
        string windowId = args[1].ToString();
        // The window is shown unless a third argument is given and is falsy.
        bool show = args.Count < 3 || args[2].IsTruthy(); // Show defaults to 1
        DmSkinSystem.Current.Winshow(windowId, show);
        return CraftValue.Null();
    }

    /// <summary>
    /// Nothing is sent here; the proc only reports through OutputCallback. The name defaults to the
    /// path's file name, so "icons/a.png" gives "a.png".
    /// </summary>
    private static CraftValue ExecuteBrowseRsc(List<CraftValue> args)
    {
        if (args.Count < 1) return CraftValue.Null();
        string resourcePath = args[0].ToString();
        string name = args.Count >= 2 ? args[1].ToString() : System.IO.Path.GetFileName(resourcePath);
        OutputCallback?.Invoke($"[browse_rsc] Sending resource: {name} from {resourcePath}");
        return CraftValue.Null();
    }

    /// <summary>
    /// Collects turfs 1..steps tiles from the start in a straight line, leaving out the start tile.
    /// Missing turfs are skipped, so the list can be shorter. For example, from (5,5) with
    /// direction 4 and 3 steps, it takes the turfs at (6,5), (7,5) and (8,5).
    /// </summary>
    private static CraftValue ExecuteGetSteps(List<CraftValue> args)
    {
        var list = CraftValue.FromList();
        if (args.Count < 1) return list;

        CraftValue start = args[0];
        int direction = args.Count >= 2 ? (int)args[1].ToNumber() : 1;
        int steps = args.Count >= 3 ? (int)args[2].ToNumber() : 1;

        double sx = start.GetVar("x")?.ToNumber() ?? 1;
        double sy = start.GetVar("y")?.ToNumber() ?? 1;
        double sz = start.GetVar("z")?.ToNumber() ?? 1;

        for (int i = 1; i <= steps; i++)
        {
            var (dx, dy) = DirToStep(direction);
            var turf = WorldRegistry.GetTurfAt((int)(sx + dx * i), (int)(sy + dy * i), (int)sz);
            if (turf != null) list.ListItems.Add(turf);
        }
        return list;
    }

    /// <summary>
    /// Returns a list of direction codes leading from the source atom to the destination.
    /// An empty list is returned when arguments are missing or the atoms are on different z-levels;
    /// null is returned when the destination is already within reach, too far away or unreachable.
    /// Optional maxStep is the distance at which the destination counts as reached.
    /// </summary>
    private static CraftValue ExecuteGetStepsTo(List<CraftValue> args)
    {
        var empty = CraftValue.FromList();
        if (args.Count < 2) return empty;
        // get_steps_to(Id, To, Max_Step = 0) takes the source atom first.
        CraftValue? id = args[0];
        CraftValue? to = args[1];
        int maxStep = args.Count >= 3 ? (int)args[2].ToNumber() : 0;

        double startX = id.GetVar("x")?.ToNumber() ?? 1;
        double startY = id.GetVar("y")?.ToNumber() ?? 1;
        double startZ = id.GetVar("z")?.ToNumber() ?? 1;
        double targetX = to.GetVar("x")?.ToNumber() ?? 1;
        double targetY = to.GetVar("y")?.ToNumber() ?? 1;
        // A target without z is treated as being on the start's z level.
        double targetZ = to.GetVar("z")?.ToNumber() ?? startZ;
        if ((int)startZ != (int)targetZ)
            return empty;

        int startXi = (int)startX;
        int startYi = (int)startY;
        int targetXi = (int)targetX;
        int targetYi = (int)targetY;
        // Coordinates are truncated to whole tiles before the bounds check.
        if (!WorldRegistry.IsWithinWorldBounds(startXi, startYi, (int)startZ) ||
            !WorldRegistry.IsWithinWorldBounds(targetXi, targetYi, (int)targetZ))
        {
            return CraftValue.Null();
        }

        // Already at destination? Nothing to step.
        if (Math.Max(Math.Abs(targetXi - startXi), Math.Abs(targetYi - startYi)) <= Math.Max(0, maxStep))
            return CraftValue.Null();

        // Destinations beyond twice the world view radius are not searched.
        int worldView = GetWorldViewRadius();
        // The distance is the larger axis difference. With view 5, a target more than 10 tiles
        // away returns null.
        if (Math.Max(Math.Abs(targetXi - startXi), Math.Abs(targetYi - startYi)) > worldView * 2)
        {
            return CraftValue.Null();
        }

        // Because of the cutoff above, this is 2×view unless the distance is within 2 of that. For
        // example, view 5 and distance 10 give 12.
        int searchRadius = Math.Max(worldView * 2, Math.Max(Math.Abs(targetXi - startXi), Math.Abs(targetYi - startYi)) + 2);

        int[] dirs = { 1, 2, 4, 8, 5, 6, 9, 10 };
        var queue = new Queue<(int X, int Y)>();
        var cameFrom = new Dictionary<(int X, int Y), ((int X, int Y) Parent, int Direction)>();
        queue.Enqueue((startXi, startYi));
        // The start is its own parent with direction 0. This marks it visited and is where path
        // reconstruction stops.
        cameFrom[(startXi, startYi)] = ((startXi, startYi), 0);

        (int X, int Y)? found = null;
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // This is a breadth-first search with unit moves, so the first tile within maxStep of
            // the target is reached in the fewest steps.
            if (Math.Max(Math.Abs(targetXi - current.X), Math.Abs(targetYi - current.Y)) <= Math.Max(0, maxStep))
            {
                found = current;
                break;
            }

            // Tiles at a Manhattan distance of 2×searchRadius or more from the start are not
            // expanded, which bounds the search.
            if (Math.Abs(current.X - startXi) + Math.Abs(current.Y - startYi) >= searchRadius * 2)
                continue;

            foreach (var dir in dirs)
            {
                // Neighbour offsets come from DirectionOffset. The direction code used is stored
                // with the neighbour for the path.
                var (ox, oy) = DirectionOffset(dir);
                var next = (current.X + (int)ox, current.Y + (int)oy);
                if (cameFrom.ContainsKey(next)) continue;
                if (!WorldRegistry.IsWithinWorldBounds(next.Item1, next.Item2, (int)startZ)) continue;

                var occupants = WorldRegistry.LocateAt(next.Item1, next.Item2, (int)startZ);
                // A dense occupant blocks the tile unless it is the destination atom itself, so
                // the target's own tile can still be entered.
                bool blocked = occupants.Any(atom => !ReferenceEquals(atom, to) &&
                                                    (atom.GetVar("density")?.ToNumber() ?? 0) != 0);
                if (blocked) continue;

                cameFrom[next] = (current, dir);
                queue.Enqueue(next);
            }
        }

        if (!found.HasValue)
            return CraftValue.Null();

        // Reconstruct path as direction codes, root-first.
        var path = new List<int>();
        (int X, int Y) n = found.Value;
        // Walks parent links back to the start, collecting moves last to first. The list is then
        // reversed into walking order.
        while (n.X != startXi || n.Y != startYi)
        {
            var (parent, dir) = cameFrom[n];
            path.Add(dir);
            n = parent;
        }
        path.Reverse();

        // Return list of direction codes.
        var result = CraftValue.FromList();
        foreach (int dirCode in path)
        {
            result.ListItems.Add(CraftValue.FromNumber(dirCode));
        }
        return result;
    }

    /// <summary>
    /// With no view, a null view or a blank view, the radius is 5.
    /// </summary>
    private static int GetWorldViewRadius()
    {
        var world = WorldAccessor?.Invoke();
        var viewVal = world?.GetVar("view");
        if (viewVal == null || viewVal.Type == "null" || string.IsNullOrWhiteSpace(viewVal.ToString()))
        {
            return 5;
        }

        // A numeric view is truncated with a floor of 1, so 0.5 gives 1.
        if (viewVal.Type == "num" && double.IsFinite(viewVal.ToNumber()))
        {
            return Math.Max(1, (int)viewVal.ToNumber());
        }

        string raw = viewVal.ToString().Trim();
        // Numeric text such as "7" is handled like a number.
        if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed))
        {
            return Math.Max(1, (int)parsed);
        }

        // Text such as "15x11" gives half the larger side, truncated: 15 / 2 = 7.
        int xIndex = raw.IndexOf('x', StringComparison.OrdinalIgnoreCase);
        if (xIndex > 0 && int.TryParse(raw.Substring(0, xIndex), out int width) && int.TryParse(raw[(xIndex + 1)..], out int height) && width > 0 && height > 0)
        {
            return Math.Max(1, Math.Max(width, height) / 2);
        }

        return 5;
    }

    /// <summary>
    /// When a command-based walker is registered, it gets the speed and step count, both defaulting
    /// to 0. Otherwise WalkRandAction receives only the mover.
    /// </summary>
    private static CraftValue ExecuteWalkRand(List<CraftValue> args)
    {
        if (args.Count < 1) return CraftValue.Null();
        var mover = args[0];

        // Prefer the command-based random walk when one is registered.
        if (RandomWalkCommandAction != null)
        {
            int speed = args.Count > 1 ? (int)args[1].ToNumber() : 0;
            double numSteps = args.Count > 2 ? args[2].ToNumber() : 0;
            RandomWalkCommandAction(mover, speed, numSteps);
            return CraftValue.Null();
        }

        WalkRandAction(mover);
        return CraftValue.Null();
    }

    /// <summary>
    /// Tries the eight directions in random order and returns the first neighbouring turf that is
    /// in bounds, has no dense occupant other than the anchor, and passes CheckDensityBlocked.
    /// Returns null if none qualifies.
    /// </summary>
    private static CraftValue ExecuteGetStepRand(List<CraftValue> args)
    {
        if (args.Count < 1) return CraftValue.Null();
        var anchor = args[0];
        int[] dirs = { 1, 2, 4, 8, 5, 6, 9, 10 };
        int currentX = (int)(anchor.GetVar("x")?.ToNumber() ?? 1);
        int currentY = (int)(anchor.GetVar("y")?.ToNumber() ?? 1);
        int currentZ = (int)(anchor.GetVar("z")?.ToNumber() ?? 1);

        // Sorting by fresh random keys shuffles the directions for each call.
        foreach (int dir in dirs.OrderBy(_ => _random.Next()))
        {
            var (dx, dy) = DirToStep(dir);
            int nextX = currentX + dx;
            int nextY = currentY + dy;
            if (!WorldRegistry.IsWithinWorldBounds(nextX, nextY, currentZ)) continue;

            // GetOrCreateTurfAt ensures the turf exists before the occupancy checks and the final
            // GetTurfAt lookup.
            var target = WorldRegistry.GetOrCreateTurfAt(nextX, nextY, currentZ);
            if (target == null) continue;

            var occupants = WorldRegistry.LocateAt(nextX, nextY, currentZ);
            bool blocked = occupants.Any(other => !ReferenceEquals(other, anchor) && (other.GetVar("density")?.ToNumber() ?? 0) != 0);
            if (blocked) continue;

            bool densityBlocked = WorldRegistry.CheckDensityBlocked(anchor, nextX, nextY, currentZ);
            if (densityBlocked) continue;

            return WorldRegistry.GetTurfAt(nextX, nextY, currentZ) ?? CraftValue.Null();
        }

        return CraftValue.Null();
    }

    /// <summary>
    /// 1 and 2 move along +y and -y, and 4 and 8 along +x and -x. Diagonals add two codes, so 5
    /// (1+4) is (1,1). Any other code gives (0,0).
    /// </summary>
    private static (int dx, int dy) DirToStep(int dir) => dir switch
    {
        1 => (0, 1),
        2 => (0, -1),
        4 => (1, 0),
        8 => (-1, 0),
        5 => (1, 1),
        9 => (-1, 1),
        6 => (1, -1),
        10 => (-1, -1),
        _ => (0, 0)
    };

    /// <summary>
    /// Counts runes rather than UTF-16 chars, so a character outside the Basic Multilingual Plane
    /// counts as 1.
    /// </summary>
    private static CraftValue ExecuteLengthChar(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.FromNumber(0);
        return CraftValue.FromNumber(args[0].ToString().EnumerateRunes().Count());
    }

    /// <summary>
    /// Start is 1-based and end is exclusive; end 0 means the end of the text, and negatives count
    /// from the end. For example, "hello" with 2 and 4 gives "el", and with -2 gives "lo".
    /// </summary>
    private static CraftValue ExecuteCopytextChar(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.FromString("");

        var runes = args[0].ToString().EnumerateRunes().ToArray();
        int start = args.Count > 1 ? (int)args[1].ToNumber() : 1;
        int end = args.Count > 2 ? (int)args[2].ToNumber() : 0;

        int startIndex = start < 0 ? runes.Length + start : start - 1;
        int endIndex = end == 0 ? runes.Length :
                       end < 0 ? runes.Length + end : end - 1;

        // Both indices are clamped so that an inverted or out-of-range span yields "".
        startIndex = Math.Max(0, Math.Min(startIndex, runes.Length));
        endIndex = Math.Max(startIndex, Math.Min(endIndex, runes.Length));

        return CraftValue.FromString(string.Concat(runes.Skip(startIndex).Take(endIndex - startIndex).Select(rune => rune.ToString())));
    }

    /// <summary>
    /// findtext ignores case and findtextEx compares ordinally, through the same implementation.
    /// </summary>
    private static CraftValue ExecuteFindtextChar(List<CraftValue> args) => ExecuteFindtextChar(args, StringComparison.OrdinalIgnoreCase);
    private static CraftValue ExecuteFindtextExChar(List<CraftValue> args) => ExecuteFindtextChar(args, StringComparison.Ordinal);

    private static CraftValue ExecuteFindtextChar(List<CraftValue> args, StringComparison comparison)
    {
        if (args.Count < 2) return CraftValue.FromNumber(0);

        string text = args[0].ToString();

        // A regex search converts the character range with CharRange and lets the regex helper
        // work in characters.
        if (args[1].Type == "/regex")
        {
            int textLength = text.EnumerateRunes().Count();
            int start = args.Count > 2 ? (int)args[2].ToNumber() : 1;
            int end = args.Count > 3 ? (int)args[3].ToNumber() : 0;
            var (regexStart, regexEnd) = CharRange(args, textLength, start, end);
            return ExecuteRegexFindtext(args[1], text, regexStart, regexEnd, byCharacters: true);
        }

        string search = args[1].ToString();
        int searchStart = args.Count > 2 ? (int)args[2].ToNumber() : 1;
        int searchEnd = args.Count > 3 ? (int)args[3].ToNumber() : 0;

        var runesArr = text.EnumerateRunes().ToArray();
        int len = runesArr.Length;

        int startIdx = searchStart < 0 ? len + searchStart : searchStart - 1;
        int endIdx = searchEnd == 0 ? len :
                   searchEnd < 0 ? len + searchEnd : searchEnd - 1;

        startIdx = Math.Max(0, startIdx);
        startIdx = Math.Min(len, startIdx);
        endIdx = Math.Min(len, Math.Max(startIdx, endIdx));

        // An empty search matches at the clamped start position.
        if (search.Length == 0) return CraftValue.FromNumber(startIdx + 1);

        string slice = string.Concat(
            runesArr
            .Skip(startIdx)
            .Take(endIdx - startIdx)
            .Select(rune => rune.ToString())
        );
        // IndexOf returns a UTF-16 index within the slice, which the next step turns into a rune
        // count.
        int localIndex = slice.IndexOf(search, comparison);
        
        if (localIndex < 0) return CraftValue.FromNumber(0);

        // localIndex is char index in slice, we need rune index
        int runeCount = slice.Substring(0, localIndex).EnumerateRunes().Count();
        // For "a😀b" searching "b", the char index is 3 and "a😀" is 2 runes, so the result is 3.
        return CraftValue.FromNumber(startIdx + runeCount + 1);
    }

    /// <summary>
    /// Convert DM 1-based character range to 0-based indices.
    /// DM: char 1 is first character.  Negative (start&lt;0) counts from end.
    /// End: 0 means the end of the text; negative end counts from end (-1 = before last).
    /// Returns (startIndex, endIndex) where endIndex is exclusive.
    /// </summary>
    private static (int start, int end) CharRange(List<CraftValue> args, int length, int startArg, int endArg)
    {
        // For length 5 with start 2 and end -1, start becomes 1 and end becomes 4, covering
        // characters 2 to 4. The args parameter is not read.
        int start = startArg < 0 ? length + startArg : startArg - 1;
        int end = endArg == 0 ? length : (endArg < 0 ? length + endArg : endArg - 1);
        start = int.Clamp(start, 0, length);
        end = int.Clamp(end, start, length);
        return (start, end);
    }

    /// <summary>
    /// Scans backward from start (0, the default, means the last character) down to end (default
    /// 1). It returns the 1-based rune position of the first match found, or 0 when there is none.
    /// </summary>
    private static CraftValue ExecuteFindlasttextChar(List<CraftValue> args, bool caseSensitive)
    {
        if (args.Count < 2) return CraftValue.FromNumber(0);

        var runes = args[0].ToString().EnumerateRunes().ToArray();
        var search = args[1].ToString();

        if (search.Length == 0) return CraftValue.FromNumber(0);

        int start = args.Count > 2 ? (int)args[2].ToNumber() : 0;
        int end = args.Count > 3 ? (int)args[3].ToNumber() : 1;
        
        if (runes.Length == 0) return CraftValue.FromNumber(0);

        // Negative positions count from the end, so -1 is the last character.
        int startIdx = start == 0 ? runes.Length : (start < 0 ? runes.Length + start + 1 : start);
        int endIdx = end < 0 ? runes.Length + end + 1 : end;

        startIdx = int.Clamp(startIdx, 1, runes.Length);
        endIdx = int.Clamp(endIdx, 1, runes.Length);

        var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        for (int i = Math.Min(startIdx, runes.Length); i >= endIdx; i--)
        {
            // The window is as long as the search in runes. Near the end the window is shorter and
            // cannot match. For example, "abcabc" searched for "bc" fails at 6 and matches at 5.
            var window = string.Concat(
                runes.Skip(i - 1).Take(search.EnumerateRunes().Count())
                .Select(r => r.ToString())
            );
            if (string.Equals(window, search, cmp))
                return CraftValue.FromNumber(i);
        }
        return CraftValue.FromNumber(0);
    }

    /// <summary>
    /// The character Start and End (arguments 3 and 4) become byte positions before the byte-based
    /// replacetext runs. With fewer than 3 arguments, the arguments pass through unchanged.
    /// </summary>
    private static CraftValue ExecuteReplacetextChar(List<CraftValue> args, bool caseSensitive) =>
        ExecuteReplacetext(args.Count < 3 ? args : CharPositionsToBytes(args, 3, 4), caseSensitive);

    /// <summary>
    /// Delegates to SpanText with positions counted in characters.
    /// </summary>
    private static CraftValue ExecuteSpantextChar(List<CraftValue> args, bool nonspan) => SpanText(args, nonspan, byCharacters: true);

    // splittext_char: splittext with Start/End in characters.
    private static CraftValue ExecuteSplitChar(List<CraftValue> args) =>
        ExecuteSplittext(args.Count < 2 ? args : CharPositionsToBytes(args, 2, 3));

    /// <summary>
    /// Returns the code point of the rune at a 1-based position, counting from the end when
    /// negative. For example, "é" at 1 gives 233. An out-of-range position gives 0.
    /// </summary>
    private static CraftValue ExecuteText2AsciiChar(List<CraftValue> args)
    {
        if (args.Count == 0) return CraftValue.FromNumber(0);
        var runes = args[0].ToString().EnumerateRunes().ToArray();
        int pos = args.Count > 1 ? (int)args[1].ToNumber() : 1;
        int index = pos < 0 ? runes.Length + pos : pos - 1;
        return CraftValue.FromNumber(index >= 0 && index < runes.Length ? runes[index].Value : 0);
    }

    /// <summary>
    /// Copy of args whose character Start/End (at startArg/endArg) become the UTF-8 byte positions the byte procs read.
    /// </summary>
    private static List<CraftValue> CharPositionsToBytes(List<CraftValue> args, int startArg, int endArg)
    {
        // Resolves the character range with CharRange, then sums the UTF-8 lengths of the runes
        // before each bound and adds 1. For example, "é!" with start 2 gives byte 3, and end 0
        // gives byte 4.
        var runes = args[0].ToString().EnumerateRunes().ToArray();
        var (start, end) = CharRange(args, runes.Length,
            args.Count > startArg ? (int)args[startArg].ToNumber() : 1, args.Count > endArg ? (int)args[endArg].ToNumber() : 0);
        // Works on a new list, padding it with nulls so that both argument slots exist before they
        // are overwritten.
        var converted = args.ToList();
        while (converted.Count <= endArg) converted.Add(CraftValue.Null());
        converted[startArg] = CraftValue.FromNumber(runes.Take(start).Sum(rune => rune.Utf8SequenceLength) + 1);
        converted[endArg] = CraftValue.FromNumber(runes.Take(end).Sum(rune => rune.Utf8SequenceLength) + 1);
        return converted;
    }
}
