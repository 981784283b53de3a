/*
 * Converts script-level walk and step requests into tile and pixel moves, and decides whether each
 * move is allowed. The walk helpers reduce a vector, a step toward or away from a target, or a
 * random direction to a destination turf, a direction and leftover step offsets. TryStep and
 * TryMoveByPixels turn a direction or a pixel delta into a destination turf. TryMoveTo then runs
 * the exit check, Uncross, the enter check, Cross and turf collision in that order, and writes the
 * new position only if all of them pass. The movement mode on the world object and the tile size
 * from WorldRegistry are read on each call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
        /// <summary>
        /// Builds the argument list destination turf, direction, step_x, step_y for a pixel-vector
        /// move. It returns false for world or null inputs, for a zero or non-finite vector, and
        /// when the destination turf cannot be obtained.
        /// </summary>
        internal static bool TryGetVectorWalkMoveArguments(CraftValue atom, CraftValue vector, out List<CraftValue> moveArguments)
        {
            moveArguments = new List<CraftValue>();
            if (atom.Type == "world" || atom.Type == "null" || vector.Type == "null")
                return false;

            // A missing x or y component counts as zero, so a vector with neither component fails
            // the zero check below.
            double vectorX = vector.GetVar("x")?.ToNumber() ?? 0;
            double vectorY = vector.GetVar("y")?.ToNumber() ?? 0;
            if (!double.IsFinite(vectorX) || !double.IsFinite(vectorY) || (vectorX == 0 && vectorY == 0))
                return false;

            double tileW = MovementTileWidth;
            double tileH = MovementTileHeight;
            bool tileLocked = IsTileLocked(atom);
            // Tile-locked atoms snap the vector to whole tiles. With a tile width of 32, a vector
            // x of 20 becomes round(0.625)·32 = 32, while 15 becomes 0. If both components snap to
            // zero, the move is refused.
            if (tileLocked)
            {
                vectorX = Math.Round(vectorX / tileW, MidpointRounding.AwayFromZero) * tileW;
                vectorY = Math.Round(vectorY / tileH, MidpointRounding.AwayFromZero) * tileH;
                if (vectorX == 0 && vectorY == 0)
                    return false;
            }

            double currentX = atom.GetVar("x")?.ToNumber() ?? 0;
            double currentY = atom.GetVar("y")?.ToNumber() ?? 0;
            double currentZ = atom.GetVar("z")?.ToNumber() ?? 0;
            // Absolute pixel position, with tiles counted from 1. With a tile width of 32, x = 3,
            // step_x = 10 and a vector of 30, the position is 2·32 + 10 + 30 = 104. Tile-locked
            // atoms ignore their current step_x.
            double pixelX = (currentX - 1) * tileW + (tileLocked ? 0 : (atom.GetVar("step_x")?.ToNumber() ?? 0)) + vectorX;
            double pixelY = (currentY - 1) * tileH + (tileLocked ? 0 : (atom.GetVar("step_y")?.ToNumber() ?? 0)) + vectorY;
            // Floor keeps negative pixel positions on the correct tile. Position 104 gives
            // floor(3.25) + 1 = tile 4, and position −1 gives tile 0.
            int tileX = (int)Math.Floor(pixelX / tileW) + 1;
            int tileY = (int)Math.Floor(pixelY / tileH) + 1;
            var destination = WorldRegistry.GetOrCreateTurfAt(tileX, tileY, (int)currentZ);
            if (destination == null)
                return false;

            // The direction is picked from the signs alone. Positive y adds 1, negative y adds 2,
            // positive x adds 4 and negative x adds 8, so positive x with positive y gives 5.
            int direction = Math.Sign(vectorX) switch
            {
                1 when Math.Sign(vectorY) == -1 => 6,
                1 when Math.Sign(vectorY) == 1 => 5,
                1 => 4,
                -1 when Math.Sign(vectorY) == -1 => 10,
                -1 when Math.Sign(vectorY) == 1 => 9,
                -1 => 8,
                _ when Math.Sign(vectorY) == 1 => 1,
                _ when Math.Sign(vectorY) == -1 => 2,
                _ => 0
            };
            moveArguments.Add(destination);
            moveArguments.Add(CraftValue.FromNumber(direction));
            // The step offset is the remainder inside the destination tile. For position 104 on
            // tile 4 it is 104 − 96 = 8.
            moveArguments.Add(CraftValue.FromNumber(pixelX - (tileX - 1) * tileW));
            moveArguments.Add(CraftValue.FromNumber(pixelY - (tileY - 1) * tileH));
            return true;
        }

        /// <summary>
        /// When pathToTarget is set, the next tile comes from ExecuteGetStepTo, which is given
        /// minimumDistance. Otherwise it comes from ExecuteGetStepTowards, which ignores
        /// minimumDistance. Either way, only the direction of that tile relative to the atom is
        /// kept.
        /// </summary>
        internal static bool TryGetTargetWalkMoveArguments(CraftValue atom, CraftValue target, bool pathToTarget, int minimumDistance, double speed, out List<CraftValue> moveArguments)
        {
            moveArguments = new List<CraftValue>();
            var step = pathToTarget
                ? ExecuteGetStepTo(new List<CraftValue> { atom, target, CraftValue.FromNumber(minimumDistance) })
                : ExecuteGetStepTowards(new List<CraftValue> { atom, target });
            if (step.Type == "null")
                return false;

            // Only the sign of each tile difference matters, so any step is reduced to one of the
            // eight directions. A step onto the atom's own tile gives direction 0 and the method
            // returns false.
            double dx = Math.Sign((step.GetVar("x")?.ToNumber() ?? 0) - (atom.GetVar("x")?.ToNumber() ?? 0));
            double dy = Math.Sign((step.GetVar("y")?.ToNumber() ?? 0) - (atom.GetVar("y")?.ToNumber() ?? 0));
            int direction = dx switch
            {
                0 when dy == 1 => 1,
                0 when dy == -1 => 2,
                1 when dy == 0 => 4,
                -1 when dy == 0 => 8,
                1 when dy == 1 => 5,
                1 when dy == -1 => 6,
                -1 when dy == 1 => 9,
                -1 when dy == -1 => 10,
                _ => 0
            };
            // The short-circuit means TryGetWalkMoveArguments runs only for a non-zero direction.
            // When it does not run, moveArguments stays the empty list assigned above.
            return direction != 0 && TryGetWalkMoveArguments(atom, direction, speed, out moveArguments);
        }

        /// <summary>
        /// Does the same work as the target walk, but the next tile comes from ExecuteGetStepAway,
        /// which is given maximumDistance. A null step, or a step that leaves the atom on its own
        /// tile, returns false.
        /// </summary>
        internal static bool TryGetWalkAwayMoveArguments(CraftValue atom, CraftValue target, int maximumDistance, double speed, out List<CraftValue> moveArguments)
        {
            moveArguments = new List<CraftValue>();
            var step = ExecuteGetStepAway(new List<CraftValue> { atom, target, CraftValue.FromNumber(maximumDistance) });
            if (step.Type == "null")
                return false;

            double dx = Math.Sign((step.GetVar("x")?.ToNumber() ?? 0) - (atom.GetVar("x")?.ToNumber() ?? 0));
            double dy = Math.Sign((step.GetVar("y")?.ToNumber() ?? 0) - (atom.GetVar("y")?.ToNumber() ?? 0));
            int direction = dx switch
            {
                0 when dy == 1 => 1,
                0 when dy == -1 => 2,
                1 when dy == 0 => 4,
                -1 when dy == 0 => 8,
                1 when dy == 1 => 5,
                1 when dy == -1 => 6,
                -1 when dy == 1 => 9,
                -1 when dy == -1 => 10,
                _ => 0
            };
            return direction != 0 && TryGetWalkMoveArguments(atom, direction, speed, out moveArguments);
        }

        internal static bool TryGetRandomWalkMoveArguments(CraftValue atom, double speed, out List<CraftValue> moveArguments)
        {
            // The eight directions are shuffled by sorting on random keys, then tried in that
            // order until TryGetWalkMoveArguments accepts one. Each attempt overwrites
            // moveArguments.
            foreach (int direction in new[] { 1, 2, 4, 8, 5, 6, 9, 10 }.OrderBy(_ => _random.Next()))
            {
                if (TryGetWalkMoveArguments(atom, direction, speed, out moveArguments))
                    return true;
            }

            // When every direction fails, moveArguments is reset, so callers never see a list left
            // over from a failed attempt.
            moveArguments = new List<CraftValue>();
            return false;
        }

        /// <summary>
        /// Expects the arguments mover, target, minimum distance, lag and speed, with every
        /// argument after the target optional. With a registered TargetWalkCommandAction, the walk
        /// is handed off and null is returned. Without one, a single ExecuteStepTo is made with the
        /// first three arguments.
        /// </summary>
        private static CraftValue ExecuteWalkTo(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            if (TargetWalkCommandAction != null)
            {
                int minimumDistance = args.Count > 2 ? (int)args[2].ToNumber() : 0;
                int lag = args.Count > 3 ? (int)args[3].ToNumber() : 0;
                double speed = args.Count > 4 ? args[4].ToNumber() : 0;
                // The action takes lag before minimumDistance, which is the reverse of the script
                // argument order.
                TargetWalkCommandAction(args[0], args[1], true, lag, minimumDistance, speed);
                return CraftValue.Null();
            }
            return ExecuteStepTo(args.Take(3).ToList());
        }

        /// <summary>
        /// Expects the arguments mover, target, lag and speed. No minimum distance applies here, so
        /// 0 is passed to the action and only two arguments reach the step fallback.
        /// </summary>
        private static CraftValue ExecuteWalkTowards(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            if (TargetWalkCommandAction != null)
            {
                int lag = args.Count > 2 ? (int)args[2].ToNumber() : 0;
                double speed = args.Count > 3 ? args[3].ToNumber() : 0;
                TargetWalkCommandAction(args[0], args[1], false, lag, 0, speed);
                return CraftValue.Null();
            }
            return ExecuteStepTowards(args.Take(2).ToList());
        }

        private static CraftValue ExecuteWalkAway(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            if (AwayWalkCommandAction != null)
            {
                // The maximum distance defaults to 5 when the script leaves it out.
                int maximumDistance = args.Count > 2 ? (int)args[2].ToNumber() : 5;
                int lag = args.Count > 3 ? (int)args[3].ToNumber() : 0;
                double speed = args.Count > 4 ? args[4].ToNumber() : 0;
                AwayWalkCommandAction(args[0], args[1], maximumDistance, lag, speed);
                return CraftValue.Null();
            }
            return ExecuteStepAway(args.Take(3).ToList());
        }

        /// <summary>
        /// Returns 1 when both atoms sit on the same integer tile and at least one of them is
        /// dense. Coordinates are truncated before comparing, so x values of 2.9 and 2 count as the
        /// same tile. Step offsets and bounds are not considered.
        /// </summary>
        private static CraftValue ExecuteCollide(List<CraftValue> args)
        {
            if (args.Count < 2) return CraftValue.FromNumber(0);
            CraftValue a = args[0], b = args[1];
            if (a.Type == "world" || a.Type == "null" || b.Type == "world" || b.Type == "null")
                return CraftValue.FromNumber(0);

            double ax = a.GetVar("x")?.ToNumber() ?? 0, ay = a.GetVar("y")?.ToNumber() ?? 0, az = a.GetVar("z")?.ToNumber() ?? 0;
            double bx = b.GetVar("x")?.ToNumber() ?? 0, by = b.GetVar("y")?.ToNumber() ?? 0, bz = b.GetVar("z")?.ToNumber() ?? 0;

            if ((int)ax != (int)bx || (int)ay != (int)by || (int)az != (int)bz)
                return CraftValue.FromNumber(0);

            bool aDense = (a.GetVar("density")?.ToNumber() ?? 0) != 0;
            bool bDense = (b.GetVar("density")?.ToNumber() ?? 0) != 0;

            if (!aDense && !bDense)
                return CraftValue.FromNumber(0);

            return CraftValue.FromNumber(1);
        }

        // ── Step ───────────────────────────────────────────────────────────────

        private static bool TryStep(CraftValue atom, int dir, out CraftValue? blockedBy, double speed = 0)
        {
            // Sets up one step in direction dir. Tile-locked atoms move exactly one tile. Other
            // atoms move by speed when it is positive, otherwise by step_size, and the same value
            // is used on both axes.
            blockedBy = null;
            if (atom.Type == "world" || atom.Type == "null" || !IsValidDirection(dir))
                return false;

            double x = atom.GetVar("x")?.ToNumber() ?? 0;
            double y = atom.GetVar("y")?.ToNumber() ?? 0;
            double z = atom.GetVar("z")?.ToNumber() ?? 0;

            var (offsetX, offsetY) = DirectionOffset(dir);
            double spx = MovementTileWidth, spy = MovementTileHeight;
            if (IsTileLocked(atom))
                return TryMoveByPixels(atom, offsetX * spx, offsetY * spy, dir, out blockedBy);

            double step = speed > 0 ? speed : (atom.GetVar("step_size")?.ToNumber() ?? spx);
            // A non-finite or negative step falls back to one tile width, so a bad step_size
            // cannot send the atom to an unbounded position.
            if (!double.IsFinite(step) || step < 0) step = spx;
            return TryMoveByPixels(atom, offsetX * step, offsetY * step, dir, out blockedBy);
        }

        /// <summary>
        /// Uses the same pixel-to-tile arithmetic as the vector walk. The new step offsets are
        /// passed explicitly, so TryMoveTo stores them on success.
        /// </summary>
        private static bool TryMoveByPixels(CraftValue atom, double deltaX, double deltaY, int direction, out CraftValue? blockedBy)
        {
            blockedBy = null;
            double oldX = atom.GetVar("x")?.ToNumber() ?? 0;
            double oldY = atom.GetVar("y")?.ToNumber() ?? 0;
            double oldZ = atom.GetVar("z")?.ToNumber() ?? 0;
            double tileW = MovementTileWidth, tileH = MovementTileHeight;
            bool tileLocked = IsTileLocked(atom);
            double pixelX = (oldX - 1) * tileW + (tileLocked ? 0 : (atom.GetVar("step_x")?.ToNumber() ?? 0)) + deltaX;
            double pixelY = (oldY - 1) * tileH + (tileLocked ? 0 : (atom.GetVar("step_y")?.ToNumber() ?? 0)) + deltaY;
            int newTileX = (int)System.Math.Floor(pixelX / tileW) + 1;
            int newTileY = (int)System.Math.Floor(pixelY / tileH) + 1;
            double nextStepX = pixelX - (newTileX - 1) * tileW;
            double nextStepY = pixelY - (newTileY - 1) * tileH;
            var destination = WorldRegistry.GetOrCreateTurfAt(newTileX, newTileY, (int)oldZ);
            return destination != null && TryMoveTo(atom, destination, newTileX, newTileY, oldZ, direction, nextStepX, nextStepY, out blockedBy);
        }

        private static bool TryMoveTo(
            CraftValue atom, CraftValue destination,
            double nx, double ny, double nz, int direction,
            double? stepX, double? stepY,
            out CraftValue? blockedBy)
        {
            // Applies a move only after every check passes, and no variable changes before that
            // point. Checks run in order: ExitCheck, Uncross on atoms no longer overlapped,
            // EnterCheck, Cross on newly overlapped atoms, then turf collision. A Cross refusal or
            // a collision sets blockedBy and fires BumpTrigger.
            blockedBy = null;
            var oldLoc   = atom.GetVar("loc") ?? CraftValue.Null();
            double ox    = atom.GetVar("x")?.ToNumber() ?? 0;
            double oy    = atom.GetVar("y")?.ToNumber() ?? 0;
            double oz    = atom.GetVar("z")?.ToNumber() ?? 0;
            // The old overlaps use the atom's current step offsets, while the new overlaps use the
            // proposed ones. Atoms present in both sets receive neither Uncross nor Cross.
            var oldOverlaps = CaptureOverlappingMovables(atom, ox, oy, oz);
            var newOverlaps = CaptureOverlappingMovables(atom, nx, ny, nz, stepX, stepY);

            // The loc changes are detected by reference, so moving within the same turf skips
            // ExitCheck and EnterCheck.
            bool areaChanged = !ReferenceEquals(oldLoc, destination);
            if (areaChanged && ExitCheck != null && !ExitCheck(atom, oldLoc, destination))
                return false;

            foreach (var obstacle in oldOverlaps.Where(candidate => !newOverlaps.Contains(candidate)))
            {
                var uncrossed = InvokeMovementOverlapProc(obstacle, "Uncross", atom);
                // A null result, or a null-typed result from a proc without a body, counts as
                // permission. Only an explicit false blocks the move.
                if (uncrossed != null && uncrossed.Type != "null" && !uncrossed.ToBool())
                    return false;
            }

            if (areaChanged && EnterCheck != null && !EnterCheck(atom, oldLoc, destination))
                return false;

            foreach (var obstacle in newOverlaps.Where(candidate => !oldOverlaps.Contains(candidate)))
            {
                var crossAllowed = InvokeMovementOverlapProc(obstacle, "Cross", atom);
                if (crossAllowed != null && crossAllowed.Type != "null" && !crossAllowed.ToBool())
                {
                    blockedBy = obstacle;
                    BumpTrigger?.Invoke(atom, obstacle);
                    return false;
                }
            }

            // Turf collision is checked only for turf destinations. When no explicit step is
            // given, the atom's current offsets are used.
            if (TypeRegistry.IsSubtypeOf(destination.Type, "/turf"))
            {
                double stepXValue = stepX ?? (atom.GetVar("step_x")?.ToNumber() ?? 0);
                double stepYValue = stepY ?? (atom.GetVar("step_y")?.ToNumber() ?? 0);
                if (!TryCheckCollision(atom, nx, ny, nz, stepXValue, stepYValue, out blockedBy))
                {
                    if (blockedBy != null)
                        BumpTrigger?.Invoke(atom, blockedBy);
                    return false;
                }
            }

            atom.SetVar("x",   CraftValue.FromNumber(nx));
            atom.SetVar("y",   CraftValue.FromNumber(ny));
            atom.SetVar("z",   CraftValue.FromNumber(nz));
            atom.SetVar("loc", destination);
            // Direction 0 leaves dir unchanged, and null step values leave step_x and step_y
            // unchanged.
            if (direction != 0)
                atom.SetVar("dir", CraftValue.FromNumber(direction));
            if (stepX.HasValue)
                atom.SetVar("step_x", CraftValue.FromNumber(stepX.Value));
            if (stepY.HasValue)
                atom.SetVar("step_y", CraftValue.FromNumber(stepY.Value));
            // Both overlap sets are passed on so the completion handler can compare what the atom
            // left with what it entered.
            MovementCompletedAction?.Invoke(atom, oldLoc, destination, oldOverlaps, newOverlaps);
            return true;
        }


        /// <summary>
        /// Runs Cross or Uncross on the obstacle only when it declares that proc with a non-empty
        /// body and a handler is registered. Otherwise it returns null, which callers treat as
        /// allowed.
        /// </summary>
        private static CraftValue? InvokeMovementOverlapProc(CraftValue obstacle, string procName, CraftValue mover)
        {
            var proc = obstacle.GetProc(procName);
            return proc?.Body.Count > 0 && MovementOverlapProcAction != null
                ? MovementOverlapProcAction(obstacle, procName, mover)
                : null;
        }

        /// <summary>
        /// Collects every other movable whose pixel box overlaps the mover's box at the given
        /// position. The z values must match within 0.000001. Distinct removes repeated entries
        /// returned by WorldRegistry.GetAll.
        /// </summary>
        private static List<CraftValue> CaptureOverlappingMovables(CraftValue mover, double x, double y, double z, double? stepX = null, double? stepY = null)
        {
            var moverBounds = PixelBounds(mover, x, y, stepX ?? (mover.GetVar("step_x")?.ToNumber() ?? 0), stepY ?? (mover.GetVar("step_y")?.ToNumber() ?? 0));
            return WorldRegistry.GetAll()
                .Where(candidate => !ReferenceEquals(candidate, mover)
                    && Math.Abs((candidate.GetVar("z")?.ToNumber() ?? 0) - z) < 0.000001
                    && TypeRegistry.IsSubtypeOf(candidate.Type, "/atom/movable")
                    && (BoundsOverlap(moverBounds, PixelBounds(candidate, candidate.GetVar("x")?.ToNumber() ?? 0, candidate.GetVar("y")?.ToNumber() ?? 0, candidate.GetVar("step_x")?.ToNumber() ?? 0, candidate.GetVar("step_y")?.ToNumber() ?? 0))))
                .Distinct()
                .ToList();
        }

        internal static double MovementTileWidth => WorldRegistry.TileWidth;
        internal static double MovementTileHeight => WorldRegistry.TileHeight;
        /// <summary>
        /// Same value as MovementTileWidth.
        /// </summary>
        internal static double MovementTileSize => MovementTileWidth;

        /// <summary>
        /// With tile width 32, x = 2, stepX = 4, bound_x = 0 and no bound_width, the box runs from
        /// left 36 to right 68. A missing, negative or non-finite size falls back to one tile.
        /// </summary>
        private static (double Left, double Top, double Right, double Bottom) PixelBounds(CraftValue atom, double x, double y, double stepX, double stepY)
        {
            double tileWidth = MovementTileWidth, tileHeight = MovementTileHeight;
            double left = (x - 1) * tileWidth + stepX + (atom.GetVar("bound_x")?.ToNumber() ?? 0);
            double top = (y - 1) * tileHeight + stepY + (atom.GetVar("bound_y")?.ToNumber() ?? 0);
            double width = atom.GetVar("bound_width")?.ToNumber() ?? tileWidth;
            double height = atom.GetVar("bound_height")?.ToNumber() ?? tileHeight;
            if (!double.IsFinite(width) || width < 0) width = tileWidth;
            if (!double.IsFinite(height) || height < 0) height = tileHeight;
            return (left, top, left + width, top + height);
        }

        private static bool BoundsOverlap((double Left, double Top, double Right, double Bottom) first,
            (double Left, double Top, double Right, double Bottom) second)
        {
            // The comparisons are strict, so boxes that only share an edge, such as a right of 64
            // and a left of 64, do not overlap.
            return first.Left < second.Right && first.Right > second.Left
                && first.Top < second.Bottom && first.Bottom > second.Top;
        }

        /// <summary>
        /// Read on each access. The mode defaults to LEGACY_MOVEMENT_MODE when there is no world or
        /// no movement_mode, and is trimmed and upper-cased so comparisons ignore case and
        /// surrounding spaces.
        /// </summary>
        private static string MovementMode =>
            (WorldAccessor?.Invoke()?.GetVar("movement_mode")?.ToText() ?? "LEGACY_MOVEMENT_MODE")
            .Trim().ToUpperInvariant();

        private static string NormalizeDmRegexPattern(string pattern)
        {
            // A null pattern becomes an empty string. Otherwise \l becomes an ASCII letter class
            // and \L becomes its negation.
            if (string.IsNullOrEmpty(pattern)) return pattern ?? "";
            return pattern
                .Replace("\\l", "[A-Za-z]")
                .Replace("\\L", "[^A-Za-z]");
        }

        /// <summary>
        /// An atom is tile-locked when its TileMoverAppearanceFlag bit is set or when the world
        /// mode is TILE or TILE_MOVEMENT_MODE.
        /// </summary>
        private static bool IsTileLocked(CraftValue atom) =>
            (((int)(atom.GetVar("appearance_flags")?.ToNumber() ?? 0) & CraftValue.TileMoverAppearanceFlag) != 0)
            || MovementMode == "TILE_MOVEMENT_MODE" || MovementMode == "TILE";

        private static bool IsMob(CraftValue value) => TypeRegistry.IsSubtypeOf(value.Type, "/mob");

        /// <summary>
        /// Explicit modes decide first. In any other mode, an atom counts as a pixel mover when its
        /// offsets, bounds or step_size differ from a full tile by more than 0.000001.
        /// </summary>
        private static bool IsPixelMover(CraftValue mob)
        {
            if (IsTileLocked(mob)) return false;
            var mode = MovementMode;
            if (mode == "PIXEL_MOVEMENT_MODE" || mode == "PIXEL") return true;
            if (mode == "TILE_MOVEMENT_MODE" || mode == "TILE") return false;

            double spx = MovementTileWidth, spy = MovementTileHeight;
            return Math.Abs(mob.GetVar("step_x")?.ToNumber() ?? 0) > 0.000001
                || Math.Abs(mob.GetVar("step_y")?.ToNumber() ?? 0) > 0.000001
                || Math.Abs((mob.GetVar("step_size")?.ToNumber() ?? spx) - spx) > 0.000001
                || Math.Abs(mob.GetVar("bound_x")?.ToNumber() ?? 0) > 0.000001
                || Math.Abs(mob.GetVar("bound_y")?.ToNumber() ?? 0) > 0.000001
                || Math.Abs((mob.GetVar("bound_width")?.ToNumber() ?? spx) - spx) > 0.000001
                || Math.Abs((mob.GetVar("bound_height")?.ToNumber() ?? spy) - spy) > 0.000001;
        }

        /// <summary>
        /// Membership is checked by reference in the owner's group list. A missing group, or a
        /// group that is not a list, means no membership.
        /// </summary>
        private static bool GroupContains(CraftValue owner, CraftValue member)
        {
            var group = owner.GetVar("group");
            return group?.Type == "list" && group.ListItems.Any(item => ReferenceEquals(item, member));
        }

        /// <summary>
        /// True only for a mob whose offsets and bounds are zero, whose width, height and step_size
        /// equal one tile, all within 0.000001. Missing values count as these defaults.
        /// </summary>
        private static bool IsFullTileMob(CraftValue mob)
        {
            double spx = MovementTileWidth, spy = MovementTileHeight;
            return IsMob(mob)
                && Math.Abs(mob.GetVar("step_x")?.ToNumber() ?? 0) <= 0.000001
                && Math.Abs(mob.GetVar("step_y")?.ToNumber() ?? 0) <= 0.000001
                && Math.Abs(mob.GetVar("bound_x")?.ToNumber() ?? 0) <= 0.000001
                && Math.Abs(mob.GetVar("bound_y")?.ToNumber() ?? 0) <= 0.000001
                && Math.Abs((mob.GetVar("bound_width")?.ToNumber() ?? spx) - spx) <= 0.000001
                && Math.Abs((mob.GetVar("bound_height")?.ToNumber() ?? spy) - spy) <= 0.000001
                && Math.Abs((mob.GetVar("step_size")?.ToNumber() ?? spx) - spx) <= 0.000001;
        }

        /// <summary>
        /// Swaps the loc of two full-tile mobs when the obstacle's group contains the mover and
        /// pixel movement is not in effect. Only the loc variables are exchanged.
        /// </summary>
        public static bool TryApplyDefaultMobBump(CraftValue mover, CraftValue obstacle)
        {
            if (!IsMob(mover) || !IsMob(obstacle) || !GroupContains(obstacle, mover)) return false;
            var mode = MovementMode;
            if (mode == "PIXEL_MOVEMENT_MODE" || mode == "PIXEL"
                || IsPixelMover(mover) || IsPixelMover(obstacle)
                || !IsFullTileMob(mover) || !IsFullTileMob(obstacle))
                return false;
            var first = mover.GetVar("loc");
            var second = obstacle.GetVar("loc");
            // A mover and obstacle already on the same loc have nothing to swap, so this returns
            // false.
            if (first == null || second == null || first.Type == "null" || second.Type == "null" || ReferenceEquals(first, second))
                return false;
            mover.SetVar("loc", second);
            obstacle.SetVar("loc", first);
            return true;
        }

        /// <summary>
        /// Group members pass through each other only in legacy mode and only when one of them is a
        /// pixel mover. Atoms outside a group block each other only when both are dense.
        /// </summary>
        private static bool DefaultCrossAllows(CraftValue first, CraftValue second)
        {
            bool sameGroup = IsMob(first) && IsMob(second) && GroupContains(first, second);
            var mode = MovementMode;
            if (sameGroup)
                return (mode == "LEGACY_MOVEMENT_MODE" || mode == "LEGACY") && (IsPixelMover(first) || IsPixelMover(second));
            bool firstDense = (first.GetVar("density")?.ToNumber() ?? 0) != 0;
            bool secondDense = (second.GetVar("density")?.ToNumber() ?? 0) != 0;
            return !(firstDense && secondDense);
        }

        /// <summary>
        /// Returns true when it has handled the call and set result. It returns false when the
        /// caller should run the declared proc instead, because the proc has a body and for Move
        /// invokeDefault is not set.
        /// </summary>
        public static bool TryMovableMethod(CraftValue atom, string method, List<CraftValue> args,
            out CraftValue result, bool invokeDefault = false)
        {
            result = CraftValue.Null();
            var declaredProc = atom.GetProc(method);

            // The default Cross applies to every atom. Called with no arguments, it allows the
            // move.
            if (method.Equals("Cross", StringComparison.OrdinalIgnoreCase) && TypeRegistry.IsSubtypeOf(atom.Type, "/atom"))
            {
                if (declaredProc?.Body.Count > 0) return false;
                result = CraftValue.FromBool(args.Count == 0 || DefaultCrossAllows(atom, args[0]));
                return true;
            }
            // Only Move on movables falls through to this point. Any other method name returns
            // false.
            if (!method.Equals("Move", StringComparison.OrdinalIgnoreCase) || !TypeRegistry.IsSubtypeOf(atom.Type, "/atom/movable"))
                return false;
            if (!invokeDefault && declaredProc?.Body.Count > 0)
                return false;
            // A null or missing destination gives 0, as does a value whose type is not a path.
            if (args.Count == 0 || args[0] == null || args[0].Type == "null")
            {
                result = CraftValue.FromNumber(0);
                return true;
            }
            var destination = args[0];
            if (!destination.Type.StartsWith("/", StringComparison.Ordinal))
            {
                result = CraftValue.FromNumber(0);
                return true;
            }
            if (!TypeRegistry.IsSubtypeOf(destination.Type, "/turf")) // into an atom (obj.Move(usr)): its Enter() lets it in and it becomes the loc
            {
                var oldLoc = atom.GetVar("loc") ?? CraftValue.Null();
                // Moving into the current loc skips both checks. Otherwise a missing ExitCheck or
                // EnterCheck counts as permission, and no overlap lists are reported.
                bool allowed = ReferenceEquals(oldLoc, destination)
                    || (ExitCheck?.Invoke(atom, oldLoc, destination) ?? true) && (EnterCheck?.Invoke(atom, oldLoc, destination) ?? true);
                if (allowed)
                {
                    atom.SetVar("loc", destination);
                    MovementCompletedAction?.Invoke(atom, oldLoc, destination, [], []);
                }
                result = CraftValue.FromNumber(allowed ? 1 : 0);
                return true;
            }
            // Coordinates come from the destination turf. The optional arguments are direction,
            // then step_x and step_y, and any left out stay 0 or null for TryMoveWithSlide.
            double x = destination.GetVar("x")?.ToNumber() ?? 0;
            double y = destination.GetVar("y")?.ToNumber() ?? 0;
            double z = destination.GetVar("z")?.ToNumber() ?? 0;
            int direction = args.Count > 1 ? (int)args[1].ToNumber() : 0;
            double? stepX = args.Count > 2 ? args[2].ToNumber() : null;
            double? stepY = args.Count > 3 ? args[3].ToNumber() : null;
            result = TryMoveWithSlide(atom, destination, x, y, z, direction, stepX, stepY);
            return true;
        }
    }
}
