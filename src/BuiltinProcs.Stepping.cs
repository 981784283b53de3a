/*
 * Movement, stepping and assorted value-building built-ins for the script runtime.
 * TryMoveWithSlide turns tile coordinates plus step offsets into absolute pixels and either makes
 * one TryMoveTo call or slides one pixel at a time until something blocks. The step_* procs ask
 * the matching get_step_* function for a neighbouring turf, turn it into a direction with
 * ExecuteGetDir, and then run the atom's own Move proc or fall back to TryStep. The remaining
 * members build /icon, /sound, /image and /exception instances, format colour strings, compare
 * text, query save files, the skin and lighting. All of them work on shared state held by
 * WorldRegistry, TypeRegistry, the stat panels guarded by _statLock, and an atomically incremented
 * light counter.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Moves an atom toward a target tile plus pixel offset and returns a number. A short hop
        /// between turfs on one level returns TryMoveTo's success as 1 or 0. Otherwise it returns
        /// the pixels covered along the major axis, and a blocked slide returns the distance
        /// reached before the block. A zero-distance move returns 0 when the atom is already in
        /// destination and 1 when it is not.
        /// </summary>
        private static CraftValue TryMoveWithSlide(CraftValue atom, CraftValue destination, double targetX, double targetY, double targetZ, int direction, double? stepX, double? stepY)
        {
            var currentLoc = atom.GetVar("loc") ?? CraftValue.Null();
            var currentX = atom.GetVar("x")?.ToNumber() ?? 0;
            var currentY = atom.GetVar("y")?.ToNumber() ?? 0;
            var currentZ = atom.GetVar("z")?.ToNumber() ?? 0;

            var tileWidth = MovementTileWidth;
            var tileHeight = MovementTileHeight;

            // If the object is tile-locked, disable its pixel step movement entirely.
            bool isLocked = IsTileLocked(atom);

            // Tile coordinates are 1-based, so tile 1 starts at pixel 0. With 32-pixel tiles, x =
            // 3 and step_x = 5 gives pixel 69.
            double currentPixelX = ((currentX - 1) * tileWidth) + (isLocked ? 0.0 : (atom.GetVar("step_x")?.ToNumber() ?? 0));
            double currentPixelY = ((currentY - 1) * tileHeight) + (isLocked ? 0.0 : (atom.GetVar("step_y")?.ToNumber() ?? 0));
            // Locked atoms also drop any requested offset, so they always land on a tile's corner.
            double targetStepX = isLocked ? 0.0 : (stepX ?? 0.0);
            double targetStepY = isLocked ? 0.0 : (stepY ?? 0.0);

            double pixelTargetX = ((targetX - 1) * tileWidth) + targetStepX;
            double pixelTargetY = ((targetY - 1) * tileHeight) + targetStepY;

            var deltaX = pixelTargetX - currentPixelX;
            var deltaY = pixelTargetY - currentPixelY;
            // This is the Chebyshev distance in pixels. It decides both whether the fast path
            // applies and how many pixel steps the slide takes.
            var maxDelta = Math.Max(Math.Abs(deltaX), Math.Abs(deltaY));
            // A missing, NaN, infinite or negative step_size falls back to the tile width. Zero is
            // kept.
            var stepMagnitude = atom.GetVar("step_size")?.ToNumber() ?? tileWidth;
            if (!double.IsFinite(stepMagnitude) || stepMagnitude < 0)
            {
                stepMagnitude = tileWidth;
            }

            // The single-call path needs both locations to be turfs, the same level within a small
            // tolerance, and a nonzero distance shorter than the larger of step_size and tile
            // width. With 32-pixel tiles and step_size 8, a 32-pixel move fails the last test and
            // slides instead.
            if (TypeRegistry.IsSubtypeOf(currentLoc.Type, "/turf") &&
                TypeRegistry.IsSubtypeOf(destination.Type, "/turf") &&
                Math.Abs(currentZ - targetZ) < 0.000001 &&
                maxDelta < Math.Max(stepMagnitude, tileWidth) &&
                maxDelta > 0)
            {
                return CraftValue.FromNumber(TryMoveTo(atom, destination, targetX, targetY, targetZ, direction, targetStepX, targetStepY, out _) ? 1 : 0);
            }

            // Each pass advances at most one pixel along the larger axis. For deltaX 10 and deltaY
            // 4 there are 10 passes, and pass 5 sits at offset (5, 2).
            var steps = Math.Max(1, (int)Math.Ceiling(maxDelta));
            double lastPixelX = currentPixelX;
            double lastPixelY = currentPixelY;
            for (var step = 1; step <= steps; step++)
            {
                var stepPixelX = currentPixelX + (deltaX * step / steps);
                var stepPixelY = currentPixelY + (deltaY * step / steps);
                // Floor keeps negative pixels on the right tile. With 32-pixel tiles, pixel -1
                // maps to tile 0 with a local step of 31.
                var stepTileX = (int)Math.Floor(stepPixelX / tileWidth) + 1;
                var stepTileY = (int)Math.Floor(stepPixelY / tileHeight) + 1;
                var localStepX = stepPixelX - ((stepTileX - 1) * tileWidth);
                var localStepY = stepPixelY - ((stepTileY - 1) * tileHeight);
                // Every intermediate position is a full TryMoveTo onto its own turf on the target
                // level, so any pass can be refused.
                var nextTile = WorldRegistry.GetOrCreateTurfAt(stepTileX, stepTileY, (int)targetZ);
                if (nextTile is null || !TryMoveTo(atom, nextTile, stepTileX, stepTileY, targetZ, direction, localStepX, localStepY, out _))
                {
                    // Reports how far the slide got before the refused pass. This is 0 when the
                    // very first pass fails.
                    return CraftValue.FromNumber(Math.Max(Math.Abs(lastPixelX - currentPixelX), Math.Abs(lastPixelY - currentPixelY)));
                }

                lastPixelX = stepPixelX;
                lastPixelY = stepPixelY;
            }

            // Out of a container onto the turf it stands on moves no pixels but is a move all the same.
            return CraftValue.FromNumber(maxDelta > 0 || ReferenceEquals(currentLoc, destination) ? maxDelta : 1);
        }

        /// <summary>
        /// The step's success is discarded.
        /// </summary>
        private static void InternalStep(CraftValue atom, int dir)
        {
            TryStep(atom, dir, out _);
        }

        /// <summary>
        /// Picks one of the eight direction codes uniformly. The world and null values are never
        /// moved.
        /// </summary>
        private static void InternalWalkRandom(CraftValue atom)
        {
            if (atom.Type == "world" || atom.Type == "null") return;
            // Each diagonal code is the sum of two straight codes and moves by both of their
            // offsets, for example 5 = 1 + 4 gives (1, 1).
            var allDirs = new[] { 1, 2, 4, 8, 5, 6, 9, 10 };
            var randomDir = allDirs[_random.Next(allDirs.Length)];
            TryStep(atom, randomDir, out _);
        }

        /// <summary>
        /// Any code outside the eight, including 0, maps to no movement.
        /// </summary>
        private static (double dx, double dy) DirectionOffset(int dir) =>
            dir switch
            {
                1 => (0, 1),
                2 => (0, -1),
                4 => (1, 0),
                8 => (-1, 0),
                5 => (1, 1),
                6 => (1, -1),
                9 => (-1, 1),
                10 => (-1, -1),
                _ => (0, 0)
            };

        /// <summary>
        /// Only the eight codes used by DirectionOffset count. Sums such as 3 or 12, whose parts
        /// cancel, are rejected.
        /// </summary>
        private static bool IsValidDirection(int dir) =>
            dir is 1 or 2 or 4 or 8 or 5 or 6 or 9 or 10;

        /// <summary>
        /// Returns true when no object blocks the mover at the proposed tile and offset. It scans
        /// every registered object on the target level and skips those whose DefaultCrossAllows
        /// lets the mover through. blockedBy is the first overlapping object in enumeration order.
        /// </summary>
        private static bool TryCheckCollision(CraftValue mover, double nx, double ny, double nz, double stepX, double stepY, out CraftValue? blockedBy)
        {
            blockedBy = null;
            var moverBounds = PixelBounds(mover, nx, ny, stepX, stepY);
            // These bounds at the mover's present position let an atom that already overlaps
            // something move away from it.
            var currentBounds = PixelBounds(mover, mover.GetVar("x")?.ToNumber() ?? 0, mover.GetVar("y")?.ToNumber() ?? 0,
                mover.GetVar("step_x")?.ToNumber() ?? 0, mover.GetVar("step_y")?.ToNumber() ?? 0);
            // The overlap excuse holds only when staying on the same level. On a level change,
            // every overlap blocks.
            bool sameLevel = Math.Abs((mover.GetVar("z")?.ToNumber() ?? 0) - nz) <= 0.000001;
            foreach (var obj in WorldRegistry.GetAll())
            {
                if (ReferenceEquals(obj, mover)) continue;
                var oz = obj.GetVar("z")?.ToNumber() ?? 0;
                if (Math.Abs(oz - nz) > 0.000001) continue;
                if (DefaultCrossAllows(obj, mover)) continue;
                var objBounds = PixelBounds(obj,
                    obj.GetVar("x")?.ToNumber() ?? 0,
                    obj.GetVar("y")?.ToNumber() ?? 0,
                    obj.GetVar("step_x")?.ToNumber() ?? 0,
                    obj.GetVar("step_y")?.ToNumber() ?? 0);
                if (BoundsOverlap(moverBounds, objBounds) && !(sameLevel && BoundsOverlap(currentBounds, objBounds))) // what it already overlaps does not hold it
                {
                    blockedBy = obj;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// get_step_away(Ref, Trg, Max): runs a breadth-first search over the eight directions for
        /// the nearest free cell more than Max tiles (default 5) from the target. It returns the
        /// turf one step from the atom along that path, or null when there is nothing to flee or
        /// nowhere to go.
        /// </summary>
        private static CraftValue ExecuteGetStepAway(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            var atom = args[0];
            var target = args[1];
            if (atom.Type is "world" or "null" || target.Type is "world" or "null") return CraftValue.Null();

            var targetX = target.GetVar("x")?.ToNumber() ?? 0;
            var targetY = target.GetVar("y")?.ToNumber() ?? 0;
            var targetZ = target.GetVar("z")?.ToNumber() ?? 0;
            var currentX = atom.GetVar("x")?.ToNumber() ?? 0;
            var currentY = atom.GetVar("y")?.ToNumber() ?? 0;
            var currentZ = atom.GetVar("z")?.ToNumber() ?? 0;
            if (targetZ != currentZ) return CraftValue.Null();

            // A fractional distance is truncated, and a negative one counts as 0.
            var distance = args.Count >= 3 ? Math.Max(0, (int)args[2].ToNumber()) : 5;
            var fromX = (int)currentX;
            var fromY = (int)currentY;
            var toX = (int)targetX;
            var toY = (int)targetY;

            if (!WorldRegistry.IsWithinWorldBounds(fromX, fromY, (int)currentZ) ||
                !WorldRegistry.IsWithinWorldBounds(toX, toY, (int)targetZ))
            {
                return CraftValue.Null();
            }

            var dx = fromX - toX;
            var dy = fromY - toY;
            // An atom already farther than the distance gets null rather than a step. For example,
            // with distance 5, an atom 6 tiles away gets null.
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) > distance) return CraftValue.Null();
            // Rejecting int.MaxValue keeps distance + 1 from overflowing below.
            if (distance == int.MaxValue) return CraftValue.Null();

            // If even the map corner farthest from the target is within the distance, no goal cell
            // exists, so the search is skipped. On a 10x10 map with the target at (3,3), the
            // farthest corner is 7 away, so distance 7 returns null.
            if (WorldAccessor?.Invoke() is { } world)
            {
                var maxX = (int)(world.GetVar("maxx")?.ToNumber() ?? 0);
                var maxY = (int)(world.GetVar("maxy")?.ToNumber() ?? 0);
                var furthest = new[]
                {
                    Math.Max(Math.Abs(toX - 1), Math.Abs(toY - 1)),
                    Math.Max(Math.Abs(toX - 1), Math.Abs(toY - maxY)),
                    Math.Max(Math.Abs(toX - maxX), Math.Abs(toY - 1)),
                    Math.Max(Math.Abs(toX - maxX), Math.Abs(toY - maxY))
                }.Max();
                if (distance >= furthest) return CraftValue.Null();
            }

            // The dictionary holds each reached cell's parent and the direction code that reached
            // it, and doubles as the visited set. The start is its own parent.
            var maxStep = distance + 1;
            var dirs = new[] { 1, 2, 4, 8, 5, 6, 9, 10 };
            var start = (x: fromX, y: fromY);
            var queue = new Queue<(int x, int y)>();
            var steps = new Dictionary<(int x, int y), ((int x, int y) parent, int dir)>();
            queue.Enqueue(start);
            steps[start] = (start, 0);
            (int x, int y)? destination = null;
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Breadth-first order makes the first dequeued cell at maxStep or beyond the one
                // needing the fewest moves. Ties go to the order of dirs.
                if (Math.Max(Math.Abs(current.x - toX), Math.Abs(current.y - toY)) >= maxStep)
                {
                    destination = current;
                    break;
                }

                foreach (var dir in dirs)
                {
                    var offset = DirectionOffset(dir);
                    var next = (x: current.x + (int)offset.dx, y: current.y + (int)offset.dy);
                    // The search stays inside the world and inside the square of radius maxStep
                    // around the target.
                    if (steps.ContainsKey(next) ||
                        !WorldRegistry.IsWithinWorldBounds(next.x, next.y, (int)currentZ) ||
                        Math.Max(Math.Abs(next.x - toX), Math.Abs(next.y - toY)) > maxStep)
                    {
                        continue;
                    }

                    // A cell holding any object with nonzero density, other than the atom itself,
                    // cannot be entered.
                    if (WorldRegistry.LocateAt(next.x, next.y, (int)currentZ).Any(other => !ReferenceEquals(other, atom) && (other.GetVar("density")?.ToNumber() ?? 0) != 0))
                    {
                        continue;
                    }

                    steps[next] = (current, dir);
                    queue.Enqueue(next);
                }
            }

            // Null means every reachable cell stays within the distance.
            if (destination is null) return CraftValue.Null();
            var z = destination.Value;
            // The start can never be the destination because it is within distance. Walking
            // parents back therefore always ends on a direct neighbour of the start, whose
            // direction code is the first move.
            while (steps[z].parent != start)
            {
                z = steps[z].parent;
            }

            var move = DirectionOffset(steps[z].dir);
            return WorldRegistry.GetOrCreateTurfAt(fromX + (int)move.dx, fromY + (int)move.dy, (int)currentZ) ?? CraftValue.Null();
        }

        /// <summary>
        /// get_step_towards(Ref, Trg): moves one tile by the sign of each axis difference, going
        /// diagonal when both differ, and ignores density. An atom at (5,5) and a target at (8,4)
        /// give the turf at (6,4).
        /// </summary>
        private static CraftValue ExecuteGetStepTowards(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            var atom = args[0];
            var target = args[1];
            if (atom.Type is "world" or "null") return CraftValue.Null();
            var targetX = target.GetVar("x")?.ToNumber() ?? 0;
            var targetY = target.GetVar("y")?.ToNumber() ?? 0;
            var targetZ = target.GetVar("z")?.ToNumber() ?? 0;
            var currentX = atom.GetVar("x")?.ToNumber() ?? 0;
            var currentY = atom.GetVar("y")?.ToNumber() ?? 0;
            var currentZ = atom.GetVar("z")?.ToNumber() ?? 0;
            if (targetZ != currentZ) return CraftValue.Null();
            if (!WorldRegistry.IsWithinWorldBounds((int)currentX, (int)currentY, (int)currentZ) ||
                !WorldRegistry.IsWithinWorldBounds((int)targetX, (int)targetY, (int)targetZ))
            {
                return CraftValue.Null();
            }
            var stepX = Math.Sign(targetX - currentX);
            var stepY = Math.Sign(targetY - currentY);
            if (stepX == 0 && stepY == 0) return CraftValue.Null();
            // Positions are truncated before the step is added.
            var nextX = (int)currentX + stepX;
            var nextY = (int)currentY + stepY;
            if (!WorldRegistry.IsWithinWorldBounds(nextX, nextY, (int)currentZ)) return CraftValue.Null();
            return WorldRegistry.GetOrCreateTurfAt(nextX, nextY, (int)currentZ) ?? CraftValue.Null();
        }

        /// <summary>
        /// Takes the first entry of the path that ExecuteGetStepsTo computes from the same
        /// arguments and passes it, with the atom, to ExecuteGetStep.
        /// </summary>
        private static CraftValue ExecuteGetStepTo(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            // Reuse the computed path and step toward its first turf.
            var path = ExecuteGetStepsTo(args);
            // A non-list or empty path gives null.
            if (path.Type != "list" || path.ListItems.Count == 0) return CraftValue.Null();
            return ExecuteGetStep(new List<CraftValue> { args[0], path.ListItems[0] });
        }

        // step_to(Ref, Trg, Min, Speed), step_towards(Ref, Trg, Speed), step_away(Ref, Trg, Max, Speed), step_rand(Ref, Speed):
        // one step onto the turf the matching get_step_* picks; 1 on success, 0 otherwise.
        private static CraftValue ExecuteStepTo(List<CraftValue> args) =>
            StepOntoTurf(args, ExecuteGetStepTo(args.Take(3).ToList()), 3);

        /// <summary>
        /// Each wrapper hands only the leading arguments to its get_step_* function, so Speed is
        /// never read as Min or Max. It also tells StepOntoTurf at which index Speed sits.
        /// </summary>
        private static CraftValue ExecuteStepTowards(List<CraftValue> args) =>
            StepOntoTurf(args, ExecuteGetStepTowards(args.Take(2).ToList()), 2);

        private static CraftValue ExecuteStepAway(List<CraftValue> args) =>
            StepOntoTurf(args, ExecuteGetStepAway(args.Take(3).ToList()), 3);

        private static CraftValue ExecuteStepRand(List<CraftValue> args) =>
            StepOntoTurf(args, ExecuteGetStepRand(args.Take(1).ToList()), 1);

        /// <summary>
        /// Yields 0 without moving when there are no arguments, no turf was chosen, or
        /// ExecuteGetDir gives 0 for the turf. A missing Speed counts as 0.
        /// </summary>
        private static CraftValue StepOntoTurf(List<CraftValue> args, CraftValue turf, int speedIndex)
        {
            if (args.Count == 0 || turf.Type == "null") return CraftValue.FromNumber(0);
            int dir = (int)ExecuteGetDir(new List<CraftValue> { args[0], turf }).ToNumber();
            double speed = args.Count > speedIndex ? args[speedIndex].ToNumber() : 0;
            return CraftValue.FromNumber(dir != 0 && StepThroughMove(args[0], dir, speed) ? 1 : 0);
        }

        // A step runs the world's own Move() of the atom (parsed or built), as walk() does; else the built-in step.
        private static bool StepThroughMove(CraftValue atom, int dir, double speed) =>
            atom.GetProc("Move") is { } move && (move.Body.Count > 0 || move.OwnerType != null) && ObjectProcInvoker is { } invoke
                ? TryGetWalkMoveArguments(atom, dir, speed, out var moveArguments) && invoke(atom, "Move", moveArguments).ToBool()
                : TryStep(atom, dir, out _, speed);

        /// <summary>
        /// With no arguments this returns a bare /icon. An /icon source is copied var by var and
        /// with its icon data. A non-empty text or /file value is loaded from disk, using the
        /// optional state, dir, frame and moving frame that follow.
        /// </summary>
        private static CraftValue ExecuteIcon(List<CraftValue> args)
        {
            var icon = TypeRegistry.Instantiate("/icon");
            if (args.Count >= 1)
            {
                var source = args[0];
                if (TypeRegistry.IsSubtypeOf(source.Type, "/icon"))
                {
                    foreach (var key in new[] { "icon", "icon_state", "dir", "width", "height", "states" })
                    {
                        var value = source.GetVar(key);
                        if (value is not null)
                        {
                            icon.SetVar(key, CraftValue.CloneInitialValue(value));
                        }
                    }

                    icon.IconData = source.IconData?.Clone();
                    // ToArray gives the new icon its own pixel array, so later edits to it leave
                    // the source's pixels unchanged.
                    icon.IconPixels = source.IconPixels?.ToArray();
                    return icon;
                }

                // A source whose text is empty also yields a bare /icon.
                if (!string.IsNullOrEmpty(source.ToString()))
                {
                    // A /file value is loaded from its path var, falling back to its text.
                    var path = source.Type == "/file" ? source.GetVar("path")?.ToString() ?? source.ToString() : source.ToString();
                    icon.SetVar("icon", CraftValue.FromString(path));
                    // A null second argument means no particular state. Any other value is passed
                    // as text.
                    var requestedState = args.Count >= 2 && args[1].Type != "null" ? args[1].ToString() : null;
                    var requestedDir = args.Count >= 3 ? (int)args[2].ToNumber() : 0;
                    var requestedFrame = args.Count >= 4 ? (int)args[3].ToNumber() : 0;
                    int? requestedMovingFrame = args.Count >= 5 && args[4].Type != "null" ? (int)args[4].ToNumber() : null;
                    // Relative paths resolve against the context's ResourceRoot, or the process's
                    // current directory when there is no context.
                    var resourceBase = CurrentContext?.ResourceRoot ?? System.Environment.CurrentDirectory;
                    if (RuntimeIconResourceLoader.TryLoadAll(
                            Path.IsPathRooted(path) ? path : Path.Combine(resourceBase, path),
                            requestedState,
                            requestedDir,
                            requestedFrame,
                            requestedMovingFrame,
                            out var runtime,
                            out var width,
                            out var height))
                    {
                        icon.IconData = runtime;
                        icon.SetVar("width", CraftValue.FromNumber(width));
                        icon.SetVar("height", CraftValue.FromNumber(height));
                        var states = CraftValue.FromList(null);
                        // The states list names every state the loader returned, in its order.
                        states.ListItems.AddRange(runtime.States.Select(s => CraftValue.FromString(s.Name)));
                        icon.SetVar("states", states);
                        if (requestedState != null) icon.SetVar("icon_state", CraftValue.FromString(requestedState));
                        // A dir of 0 counts as unset and is not stored.
                        if (requestedDir != 0) icon.SetVar("dir", CraftValue.FromNumber(requestedDir));
                    }
                    else
                    {
                        // A failed load still yields an icon sized 32 by 32 that records the
                        // requested state and dir.
                        icon.SetVar("width", CraftValue.FromNumber(32));
                        icon.SetVar("height", CraftValue.FromNumber(32));
                        if (requestedState != null) icon.SetVar("icon_state", CraftValue.FromString(requestedState));
                        if (requestedDir != 0) icon.SetVar("dir", CraftValue.FromNumber(requestedDir));
                    }
                }
            }
            return icon;
        }

        /// <summary>
        /// Positional arguments are file, repeat, wait, channel and volume. repeat becomes a
        /// boolean that is true for any nonzero number, and missing arguments leave the /sound
        /// defaults.
        /// </summary>
        private static CraftValue ExecuteSound(List<CraftValue> args)
        {
            var snd = TypeRegistry.Instantiate("/sound");
            if (args.Count >= 1) snd.SetVar("file", CraftValue.FromString(args[0].ToString()));
            if (args.Count >= 2) snd.SetVar("repeat", CraftValue.FromBool(args[1].ToNumber() != 0));
            if (args.Count >= 3) snd.SetVar("wait", CraftValue.FromNumber(args[2].ToNumber()));
            if (args.Count >= 4) snd.SetVar("channel", CraftValue.FromNumber(args[3].ToNumber()));
            if (args.Count >= 5) snd.SetVar("volume", CraftValue.FromNumber(args[4].ToNumber()));
            return snd;
        }

        /// <summary>
        /// Positional arguments are icon, loc, icon_state, layer and dir. icon and icon_state are
        /// stored as text, while loc is stored as given.
        /// </summary>
        private static CraftValue ExecuteImage(List<CraftValue> args)
        {
            var img = TypeRegistry.Instantiate("/image");
            if (args.Count >= 1) img.SetVar("icon", CraftValue.FromString(args[0].ToString()));
            if (args.Count >= 2) img.SetVar("loc", args[1]);
            if (args.Count >= 3) img.SetVar("icon_state", CraftValue.FromString(args[2].ToString()));
            if (args.Count >= 4) img.SetVar("layer", CraftValue.FromNumber(args[3].ToNumber()));
            if (args.Count >= 5) img.SetVar("dir", CraftValue.FromNumber(args[4].ToNumber()));
            return img;
        }

        private static CraftValue ExecuteSetDir(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            var atom = args[0];
            // The value is truncated and stored without checking it is one of the eight direction
            // codes, so 4.7 becomes 4.
            var newDir = (int)args[1].ToNumber();
            atom.SetVar("dir", CraftValue.FromNumber(newDir));
            return CraftValue.FromNumber(newDir);
        }

        /// <summary>
        /// Sets loc directly and copies x, y and z from the new location. Each missing coordinate
        /// falls back to the atom's own value, then to 0. No collision check or TryMoveTo is
        /// involved, and the result is always 1.
        /// </summary>
        private static CraftValue ExecuteSetLoc(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            var atom = args[0];
            var newLoc = args[1];

            double x = newLoc.GetVar("x")?.ToNumber() ?? atom.GetVar("x")?.ToNumber() ?? 0;
            double y = newLoc.GetVar("y")?.ToNumber() ?? atom.GetVar("y")?.ToNumber() ?? 0;
            double z = newLoc.GetVar("z")?.ToNumber() ?? atom.GetVar("z")?.ToNumber() ?? 0;

            atom.SetVar("loc", newLoc);
            atom.SetVar("x", CraftValue.FromNumber(x));
            atom.SetVar("y", CraftValue.FromNumber(y));
            atom.SetVar("z", CraftValue.FromNumber(z));
            return CraftValue.FromNumber(1);
        }

        /// <summary>
        /// rgb(a, b, c, alpha, space): the space is given as a number (1 hsl, 2 hsv, 3 hcy,
        /// anything else rgb) or as a name compared lowercased. Any name other than the hsl and hsv
        /// forms leaves the three numbers as red, green and blue.
        /// </summary>
        private static CraftValue ExecuteRgb(List<CraftValue> args)
        {
            var a1 = args.Count > 0 ? args[0].ToNumber() : 0;
            var a2 = args.Count > 1 ? args[1].ToNumber() : 0;
            var a3 = args.Count > 2 ? args[2].ToNumber() : 0;
            var space = args.Count > 4
                ? args[4].Type == "num"
                    ? (int)args[4].ToNumber() switch
                    {
                        1 => "hsl",
                        2 => "hsv",
                        3 => "hcy",
                        _ => "rgb"
                    }
                    : args[4].ToString().Trim().ToLowerInvariant()
                : "rgb";
            double r = a1, g = a2, b = a3;

            if (space is "hsl" or "colorspace_hsl" or "hsv" or "colorspace_hsv")
            {
                // Hue wraps into [0, 1), so -30 becomes 330 and then 0.9167. Saturation and
                // lightness or value are percentages clamped to 0 to 1.
                var h = ((a1 % 360.0) + 360.0) % 360.0 / 360.0;
                var sat = Math.Clamp(a2 / 100.0, 0, 1);
                var light = Math.Clamp(a3 / 100.0, 0, 1);

                if (space is "hsv" or "colorspace_hsv")
                {
                    // hsv(120, 100, 100) gives h*6 = 2, chroma 1, x 0 and m 0, which selects (0,
                    // 1, 0) and ends as #00FF00.
                    var chroma = light * sat;
                    var x = chroma * (1 - Math.Abs(((h * 6) % 2) - 1));
                    var m = light - chroma;
                    (r, g, b) = (h * 6) switch
                    {
                        < 1 => (chroma + m, x + m, m),
                        < 2 => (x + m, chroma + m, m),
                        < 3 => (m, chroma + m, x + m),
                        < 4 => (m, x + m, chroma + m),
                        < 5 => (x + m, m, chroma + m),
                        _ => (chroma + m, m, x + m)
                    };
                }
                else
                {
                    // hsl(0, 100, 50) gives chroma 1, x 0 and m 0, which selects (1, 0, 0) and
                    // ends as #FF0000.
                    var chroma = (1 - Math.Abs((2 * light) - 1)) * sat;
                    var x = chroma * (1 - Math.Abs(((h * 6) % 2) - 1));
                    var m = light - (chroma / 2);
                    (r, g, b) = (h * 6) switch
                    {
                        < 1 => (chroma + m, x + m, m),
                        < 2 => (x + m, chroma + m, m),
                        < 3 => (m, chroma + m, x + m),
                        < 4 => (m, x + m, chroma + m),
                        < 5 => (x + m, m, chroma + m),
                        _ => (chroma + m, m, x + m)
                    };
                }
                r *= 255;
                g *= 255;
                b *= 255;
            }

            // Channels are rounded and then clamped, so 255.6 becomes 255 and -3 becomes 0.
            int ri = Math.Clamp((int)Math.Round(r), 0, 255);
            int gi = Math.Clamp((int)Math.Round(g), 0, 255);
            int bi = Math.Clamp((int)Math.Round(b), 0, 255);
            bool hasAlpha = args.Count > 3 && args[3].Type != "null";
            // Alpha counts only when a non-null fourth argument exists. It is truncated and
            // clamped, so rgb(255, 0, 0, 128) gives #FF000080.
            int ai = hasAlpha ? (int)args[3].ToNumber() : 255;
            ri = Math.Clamp(ri, 0, 255); gi = Math.Clamp(gi, 0, 255); bi = Math.Clamp(bi, 0, 255); ai = Math.Clamp(ai, 0, 255);
            var raw = $"#{ri:X2}{gi:X2}{bi:X2}";
            if (hasAlpha && ai != 255) raw += $"{ai:X2}"; // 8-hex only when an explicit alpha is not opaque
            return CraftValue.FromString(raw);
        }

        /// <summary>
        /// Uppercases the first letter of each run of letters and lowercases the rest. Any
        /// non-letter starts a new run, so "o'neil mcDONALD 2nd" becomes "O'Neil Mcdonald 2Nd".
        /// </summary>
        private static CraftValue ExecuteProper(List<CraftValue> args)
        {
            if (args.Count == 0) return CraftValue.FromString("");
            var text = args[0].ToString();
            var result = new System.Text.StringBuilder();
            var capitalizeNext = true;
            foreach (var ch in text)
            {
                if (char.IsLetter(ch))
                {
                    var upper = capitalizeNext;
                    result.Append(upper ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
                    capitalizeNext = false;
                }
                else
                {
                    result.Append(ch);
                    capitalizeNext = true;
                }
            }
            return CraftValue.FromString(result.ToString());
        }

        /// <summary>
        /// True only when every later argument equals the first under an ordinal case-insensitive
        /// comparison. Fewer than two arguments give false.
        /// </summary>
        private static CraftValue ExecuteCmptext(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            var first = args[0].ToString();
            return CraftValue.FromBool(args.Skip(1).All(value => string.Equals(first, value.ToString(), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// For a savefile, this checks its in-memory entries first. It then opens the stored file
        /// by name without extension, so "data/player.sav" opens "player", and tests whether the
        /// key reads back non-null. For any other value, it checks the instance vars and then the
        /// type's declared vars.
        /// </summary>
        private static CraftValue ExecuteIssaved(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromBool(false);
            var value = args[0];
            var key = args[1].ToString();
            if (TypeRegistry.IsSubtypeOf(value.Type, "/savefile"))
            {
                if (value.ListAssociative.ContainsKey(key))
                {
                    return CraftValue.FromBool(true);
                }

                var path = value.GetVar("path")?.ToString();
                return string.IsNullOrEmpty(path)
                    ? CraftValue.FromBool(false)
                    : CraftValue.FromBool(SavefileService.Current.Open(System.IO.Path.GetFileNameWithoutExtension(path) ?? path).Get(key) is not null);
            }

            return CraftValue.FromBool(value.Vars.ContainsKey(key) || TypeRegistry.ResolveVar(value.Type, key) is not null);
        }

        /// <summary>
        /// Scans every stat panel line under _statLock. It returns the first line that equals the
        /// name or starts with the name followed by "=" or a tab, as a string, and returns null
        /// when none match.
        /// </summary>
        public static CraftValue? GetObjectByName(string name)
        {
            lock (_statLock)
            {
                foreach (var panel in _statPanelContents.Values)
                {
                    foreach (var item in panel)
                    {
                        if (item.StartsWith(name + "=") || item.StartsWith(name + "\t") || item == name)
                        {
                            return CraftValue.FromString(item);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True only when every argument's type equals typePath or has it as an ancestor, found by
        /// walking ParentPath through TypeRegistry. The walk stops at an unregistered type, and no
        /// arguments give false.
        /// </summary>
        private static CraftValue ExecuteIsType(List<CraftValue> args, string typePath)
        {
            if (args.Count == 0) return CraftValue.FromBool(false);
            foreach (var value in args)
            {
                var current = value.Type;
                var match = false;
                while (!string.IsNullOrEmpty(current))
                {
                    if (current == typePath) { match = true; break; }
                    var def = TypeRegistry.Get(current);
                    if (def is null) break;
                    current = def.ParentPath;
                }

                if (!match) return CraftValue.FromBool(false);
            }

            return CraftValue.FromBool(true);
        }

        private static CraftValue ExecuteIsFile(List<CraftValue> args)
        {
            // /file values are represented either as file types or as actual host paths.
            if (args.Count == 0) return CraftValue.FromBool(false);
            // File.Exists resolves a relative path against the process's current directory.
            return CraftValue.FromBool(args.All(value =>
                value.Type == "/file" ||
                value.Type.StartsWith("/file/", StringComparison.Ordinal) ||
                File.Exists(value.ToString())));
        }

        private static CraftValue ExecuteException(List<CraftValue> args)
        {
            // Populate a real /exception instance so typed catch matching and err.name work.
            var exception = TypeRegistry.Instantiate("/exception");
            // Positional arguments are name, desc, file and line, and missing ones keep the
            // /exception defaults.
            if (args.Count >= 1) exception.SetVar("name", CraftValue.FromString(args[0].ToString()));
            if (args.Count >= 2) exception.SetVar("desc", CraftValue.FromString(args[1].ToString()));
            if (args.Count >= 3) exception.SetVar("file", CraftValue.FromString(args[2].ToString()));
            if (args.Count >= 4) exception.SetVar("line", CraftValue.FromNumber(args[3].ToNumber()));
            return exception;
        }

        /// <summary>
        /// Always ends by throwing DmCrashException, with the first argument as its message or
        /// "CRASH" when there is none.
        /// </summary>
        private static CraftValue ExecuteCrash(List<CraftValue> args)
        {
            var exception = TypeRegistry.Instantiate("/exception");
            var message = args.Count >= 1 ? args[0].ToString() : "CRASH";
            exception.SetVar("name", CraftValue.FromString(message));
            exception.SetVar("desc", CraftValue.FromString(message));
            throw new DmCrashException(message);
        }

        private static CraftValue ExecuteWinset(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.Null();
            // 3-arg: winset(user, winid, query) | 2-arg: winset(winid, query)
            var winid = args.Count >= 3 ? args[1].ToString() : args[0].ToString();
            var query = args.Count >= 3 ? args[2].ToString() : args.Count >= 2 ? args[1].ToString() : "";
            // Forwards to the current skin system and reports 1 whatever it does with the query.
            DmSkinSystem.Current.Winset(winid, query);
            return CraftValue.FromNumber(1);
        }

        /// <summary>
        /// Takes the same argument shapes as winset. Fewer than two arguments give an empty string.
        /// </summary>
        private static CraftValue ExecuteWinget(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromString("");
            var winid = args.Count >= 3 ? args[1].ToString() : args[0].ToString();
            var query = args.Count >= 3 ? args[2].ToString() : args.Count >= 2 ? args[1].ToString() : "";
            return CraftValue.FromString(DmSkinSystem.Current.Winget(winid, query));
        }

        /// <summary>
        /// Registers a new dynamic white light owned by the atom at its current tile coordinates,
        /// taking intensity and range from the arguments. Fewer than three arguments register
        /// nothing and return 0.
        /// </summary>
        private static CraftValue ExecuteSetLight(List<CraftValue> args)
        {
            if (args.Count < 3) return CraftValue.FromNumber(0);
            var atom = args[0];
            var intensity = args[1].ToNumber();
            var range = args[2].ToNumber();
            
            var x = atom.GetVar("x")?.ToNumber() ?? 0;
            var y = atom.GetVar("y")?.ToNumber() ?? 0;
            var z = atom.GetVar("z")?.ToNumber() ?? 0;
            
            // Interlocked.Increment gives each light a distinct name even when calls run on
            // several threads.
            var name = $"builtin_light_{Interlocked.Increment(ref _lightCounter)}";
            var light = new Light
            {
                Name = name,
                X = x, Y = y, Z = z,
                Intensity = intensity,
                Range = range,
                Color = "white",
                IsDynamic = true,
                Owner = atom
            };
            LightingService.RegisterLight(light);
            return CraftValue.FromNumber(1);
        }
    }
}
