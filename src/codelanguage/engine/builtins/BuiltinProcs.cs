/*
 * Implements built-in methods for the scripting runtime's value types: random generators, vectors,
 * pixel locations, images, screen objects, clients and the world object. TryInvokeObjectMethod is
 * the dispatcher. It tries each Try*Method in a fixed order, and the first handler that returns
 * true supplies the result. A handler returns false when the target is not its type or it does not
 * know the method, so the next handler gets a turn. Random draws come from the shared _random. The
 * world-hosting helpers share _openPortServer and the _startedWorlds table, so opening, starting
 * and shutting down a world all act on the same server and process state.
 */
using System;
using System.Collections.Generic;

namespace codelanguage
{
    public static partial class BuiltinProcs
    {
    /// <summary>
    /// Handles only the case-insensitive "Rand" call on a /generator instance. generator_type picks
    /// the shape, a and b give the low and high bounds, and distribution picks the sampling curve
    /// used by SampleGeneratorRange. Defaults are "num", 0, 1 and 0 (uniform). A generator type not
    /// matched below still returns true, with a null result.
    /// </summary>
    public static bool TryGeneratorMethod(CraftValue generator, string method, List<CraftValue> args,
        out CraftValue result)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(generator, "/generator") || !method.Equals("Rand", StringComparison.OrdinalIgnoreCase))
            return false;

        var generatorType = generator.GetVar("generator_type")?.ToString() ?? "num";
        var low = generator.GetVar("a") ?? CraftValue.FromNumber(0);
        var high = generator.GetVar("b") ?? CraftValue.FromNumber(1);
        // A fractional distribution value is truncated, so 1.7 acts as 1.
        var distribution = (int)(generator.GetVar("distribution")?.ToNumber() ?? 0);

        if (generatorType.Equals("num", StringComparison.OrdinalIgnoreCase))
        {
            result = CraftValue.FromNumber(SampleGeneratorRange(low.ToNumber(), high.ToNumber(), distribution));
            return true;
        }

        if (generatorType.Equals("vector", StringComparison.OrdinalIgnoreCase))
        {
            // A single draw of t moves every axis the same fraction, so the point lies on the
            // segment from low to high. With low (0,0,0), high (10,20,0) and t = 0.5, the result
            // is (5,10,0).
            var t = SampleGeneratorRange(0, 1, distribution);
            result = ExecuteVector(new List<CraftValue>
            {
                CraftValue.FromNumber(GeneratorComponent(low, "x", 0) + t * (GeneratorComponent(high, "x", 0) - GeneratorComponent(low, "x", 0))),
                CraftValue.FromNumber(GeneratorComponent(low, "y", 0) + t * (GeneratorComponent(high, "y", 0) - GeneratorComponent(low, "y", 0))),
                CraftValue.FromNumber(GeneratorComponent(low, "z", 0) + t * (GeneratorComponent(high, "z", 0) - GeneratorComponent(low, "z", 0))),
            });
            return true;
        }

        if (generatorType.Equals("box", StringComparison.OrdinalIgnoreCase))
        {
            // Each axis is sampled on its own, which fills the box between the two corners instead
            // of a line.
            result = ExecuteVector(new List<CraftValue>
            {
                CraftValue.FromNumber(SampleGeneratorRange(GeneratorComponent(low, "x", 0), GeneratorComponent(high, "x", 0), distribution)),
                CraftValue.FromNumber(SampleGeneratorRange(GeneratorComponent(low, "y", 0), GeneratorComponent(high, "y", 0), distribution)),
                CraftValue.FromNumber(SampleGeneratorRange(GeneratorComponent(low, "z", 0), GeneratorComponent(high, "z", 0), distribution)),
            });
            return true;
        }

        if (generatorType.Equals("color", StringComparison.OrdinalIgnoreCase))
        {
            var t = SampleGeneratorRange(0, 1, distribution);
            // When either bound is a list, twenty entries are blended with one shared t. Entries
            // missing from the shorter list count as 0.
            if (low.Type == "list" || high.Type == "list")
            {
                var packed = CraftValue.FromList();
                for (var index = 0; index < 20; index++)
                {
                    var start = index < low.ListItems.Count ? low.ListItems[index].ToNumber() : 0;
                    var finish = index < high.ListItems.Count ? high.ListItems[index].ToNumber() : 0;
                    packed.ListItems.Add(CraftValue.FromNumber(start + (finish - start) * t));
                }
                result = packed;
                return true;
            }

            var startRgb = ExecuteRgb2Num(new List<CraftValue> { low }).ListItems;
            var endRgb = ExecuteRgb2Num(new List<CraftValue> { high }).ListItems;
            // A colour that does not convert to at least three components ends the call with a
            // true return and a null result.
            if (startRgb.Count < 3 || endRgb.Count < 3) return true;

            var values = new List<CraftValue>();
            var length = Math.Max(startRgb.Count, endRgb.Count);
            for (var index = 0; index < length; index++)
            {
                // Components present in only one colour, such as a fourth entry, are blended
                // toward or from 255.
                var start = index < startRgb.Count ? startRgb[index].ToNumber() : 255;
                var finish = index < endRgb.Count ? endRgb[index].ToNumber() : 255;
                values.Add(CraftValue.FromNumber(start + (finish - start) * t));
            }
            result = ExecuteRgb(values);
            return true;
        }

        if (generatorType.Equals("circle", StringComparison.OrdinalIgnoreCase) ||
            generatorType.Equals("sphere", StringComparison.OrdinalIgnoreCase))
        {
            var isSphere = generatorType.Equals("sphere", StringComparison.OrdinalIgnoreCase);
            // The radius is drawn from the chosen distribution between the two bounds. The angle
            // is always uniform.
            var radius = SampleGeneratorRange(low.ToNumber(), high.ToNumber(), distribution);
            var angle = _random.NextDouble() * 2 * Math.PI;
            // For a sphere, the height is uniform in [-1, 1] and the ring is scaled by sqrt(1 -
            // h²). That gives a direction spread evenly over the sphere's surface. A circle keeps
            // h at 0, so its points stay in the x-y plane.
            var verticalScale = isSphere ? _random.NextDouble() * 2 - 1 : 0.0;
            var horizontalScale = isSphere ? Math.Sqrt(Math.Max(0, 1 - verticalScale * verticalScale)) : 1.0;
            result = ExecuteVector(new List<CraftValue>
            {
                CraftValue.FromNumber(radius * horizontalScale * Math.Cos(angle)),
                CraftValue.FromNumber(radius * horizontalScale * Math.Sin(angle)),
                CraftValue.FromNumber(isSphere ? radius * verticalScale : 0),
            });
            return true;
        }

        if (generatorType.Equals("square", StringComparison.OrdinalIgnoreCase) ||
            generatorType.Equals("cube", StringComparison.OrdinalIgnoreCase))
        {
            var isCube = generatorType.Equals("cube", StringComparison.OrdinalIgnoreCase);
            // Negative bounds are clamped to 0. The smaller bound is the half-width of an inner
            // square that points must leave, and the larger bound is the half-width of the outer
            // square they are drawn from.
            var minimumRadius = Math.Max(0, Math.Min(low.ToNumber(), high.ToNumber()));
            var maximumRadius = Math.Max(0, Math.Max(low.ToNumber(), high.ToNumber()));
            var x = 0.0;
            var y = 0.0;
            var z = 0.0;
            // Rejection sampling: a point is kept once any coordinate leaves the inner square.
            // With low 2 and high 5, (1,-3) is accepted because |-3| > 2. After 128 rejections the
            // last sample is returned even if it lies inside.
            for (var attempt = 0; attempt < 128; attempt++)
            {
                x = SampleGeneratorRange(-maximumRadius, maximumRadius, distribution);
                y = SampleGeneratorRange(-maximumRadius, maximumRadius, distribution);
                z = isCube ? SampleGeneratorRange(-maximumRadius, maximumRadius, distribution) : 0;
                if (Math.Abs(x) > minimumRadius || Math.Abs(y) > minimumRadius ||
                    (isCube && Math.Abs(z) > minimumRadius))
                    break;
            }
            result = ExecuteVector(new List<CraftValue> { CraftValue.FromNumber(x), CraftValue.FromNumber(y), CraftValue.FromNumber(z) });
            return true;
        }

        return true;
    }

    /// <summary>
    /// A named x/y/z field wins. Otherwise a plain number applies to every axis, so a bound of 5
    /// acts as (5,5,5). Anything else uses the fallback.
    /// </summary>
    private static double GeneratorComponent(CraftValue value, string component, double fallback)
    {
        var named = value.GetVar(component);
        if (named != null) return named.ToNumber();
        return value.Type == "num" ? value.ToNumber() : fallback;
    }

    /// <summary>
    /// Returns a number between a and b in either order. Distribution 1 is normal, 2 is weighted by
    /// |value|, 3 is weighted by value², and any other value is uniform.
    /// </summary>
    private static double SampleGeneratorRange(double a, double b, int distribution)
    {
        var min = Math.Min(a, b);
        var max = Math.Max(a, b);
        if (min == max) return min;

        // Out-of-range distribution codes, including 0, sample uniformly.
        if (distribution < 1 || distribution > 3) return min + _random.NextDouble() * (max - min);

        // Bounded distributions treat Low and High as inclusive bounds. Reject any sample that
        // falls outside the requested domain instead of clamping it back onto the boundary.
        if (distribution == 1)
        {
            var mean = (min + max) / 2;
            // Sigma is a sixth of the range, so the bounds sit three sigma from the mean. For
            // [0,6], the mean is 3 and sigma is 1.
            var sigma = (max - min) / 6;
            for (var attempt = 0; attempt < 128; attempt++)
            {
                // Box–Muller transform. u1 is kept above zero so Math.Log never receives 0.
                var u1 = Math.Max(double.Epsilon, _random.NextDouble());
                var u2 = _random.NextDouble();
                var candidate = mean + sigma * Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(Math.Tau * u2);
                if (candidate >= min && candidate <= max) return candidate;
            }
            // If 128 draws all fall outside, the midpoint is returned.
            return mean;
        }

        // The envelope is the largest possible weight, so the acceptance chance is weight divided
        // by envelope. For [-2,4] with distribution 2, the envelope is 4, and a candidate of 1 is
        // accepted a quarter of the time. With distribution 3, the envelope is 16 and the same
        // candidate is accepted one time in sixteen.
        var envelope = Math.Max(Math.Abs(min), Math.Abs(max));
        if (distribution == 3) envelope *= envelope;
        for (var attempt = 0; attempt < 256; attempt++)
        {
            var candidate = min + _random.NextDouble() * (max - min);
            var weightBasis = Math.Abs(candidate);
            if (distribution == 3) weightBasis *= weightBasis;
            if (_random.NextDouble() * envelope <= weightBasis) return candidate;
        }

        // After 256 rejections the sample falls back to uniform.
        return min + _random.NextDouble() * (max - min);
    }

    /// <summary>
    /// Vector methods, matched case-sensitively. The receiver's missing components read as 0.
    /// </summary>
    public static bool TryVectorMethod(CraftValue vector, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(vector, "/vector"))
            return false;

        var x = vector.GetVar("x")?.ToNumber() ?? 0;
        var y = vector.GetVar("y")?.ToNumber() ?? 0;
        var z = vector.GetVar("z")?.ToNumber() ?? 0;

        // An argument with no x field is read as a number for x only; y and z then default to 0.
        // So Dot(2) on (1,1,1) gives 2.
        var argX = args.Count > 0 ? args[0].GetVar("x")?.ToNumber() ?? args[0].ToNumber() : 0;
        var argY = args.Count > 0 ? args[0].GetVar("y")?.ToNumber() ?? 0 : 0;
        var argZ = args.Count > 0 ? args[0].GetVar("z")?.ToNumber() ?? 0 : 0;

        switch (method)
        {
            case "Copy":
                result = ExecuteVector(new List<CraftValue> { vector });
                return true;
            case "Dot":
                result = CraftValue.FromNumber(x * argX + y * argY + z * argZ);
                return true;
            // Standard cross product. For example, (1,0,0) × (0,1,0) = (0,0,1).
            case "Cross":
                result = ExecuteVector(new List<CraftValue> {
                    CraftValue.FromNumber(y * argZ - z * argY),
                    CraftValue.FromNumber(z * argX - x * argZ),
                    CraftValue.FromNumber(x * argY - y * argX),
                });
                return true;
            case "Normalize":
            {
                // Non-zero vectors are normalized in place. The return value is the
                // same vector reference rather than a copy.
                var magnitude = Math.Sqrt(x * x + y * y + z * z);
                // A zero vector is returned unchanged, which avoids dividing by zero.
                if (magnitude != 0)
                {
                    vector.SetVar("x", CraftValue.FromNumber(x / magnitude));
                    vector.SetVar("y", CraftValue.FromNumber(y / magnitude));
                    vector.SetVar("z", CraftValue.FromNumber(z / magnitude));
                }
                result = vector;
                return true;
            }
            case "Interpolate":
            {
                // The amount defaults to 0.5. A missing target blends toward (argX, argY, argZ),
                // which is (0,0,0) without arguments.
                var amount = args.Count > 1 ? args[1].ToNumber() : 0.5;
                var target = args.Count > 0 ? args[0] : CraftValue.Null();
                var targetLength = (int)(target.GetVar("len")?.ToNumber() ?? 2);
                // A missing len counts as 2. The z axis is blended only when either vector reports
                // len of 3 or more; otherwise the result has two components.
                var interpolationLength = Math.Max((int)(vector.GetVar("len")?.ToNumber() ?? 2), targetLength);
                // An amount of exactly 1 with a vector target returns a copy of the target itself,
                // with all of its fields, rather than a blend.
                if (amount == 1 && TypeRegistry.IsSubtypeOf(target.Type, "/vector"))
                {
                    result = ExecuteVector(new List<CraftValue> { target });
                    return true;
                }
                var components = new List<CraftValue>
                {
                    CraftValue.FromNumber(x + (argX - x) * amount),
                    CraftValue.FromNumber(y + (argY - y) * amount),
                };
                if (interpolationLength >= 3)
                    components.Add(CraftValue.FromNumber(z + (argZ - z) * amount));
                result = ExecuteVector(components);
                return true;
            }
            // Rotates the vector in place. A vector argument gives both the axis (its direction)
            // and the angle in degrees (its length). A number argument turns about the z axis by
            // that many degrees, negated. Turn(90) on (1,0,0) therefore gives (0,-1,0).
            case "Turn":
            {
                var axisX = 0.0;
                var axisY = 0.0;
                var axisZ = 1.0;
                var angle = 0.0;
                if (args.Count > 0 && TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
                {
                    axisX = args[0].GetVar("x")?.ToNumber() ?? 0;
                    axisY = args[0].GetVar("y")?.ToNumber() ?? 0;
                    axisZ = args[0].GetVar("z")?.ToNumber() ?? 0;
                    angle = Math.Sqrt(axisX * axisX + axisY * axisY + axisZ * axisZ);
                }
                else
                {
                    angle = -(args.Count > 0 ? args[0].ToNumber() : 0);
                }

                var rotated = RotateVectorComponents(x, y, z, axisX, axisY, axisZ, angle);
                vector.SetVar("x", CraftValue.FromNumber(rotated.X));
                vector.SetVar("y", CraftValue.FromNumber(rotated.Y));
                vector.SetVar("z", CraftValue.FromNumber(rotated.Z));
                // Rotating about an arbitrary axis can produce a z component, so the vector is
                // marked three-dimensional.
                if (args.Count > 0 && TypeRegistry.IsSubtypeOf(args[0].Type, "/vector"))
                    vector.SetVar("len", CraftValue.FromNumber(3));
                result = vector;
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Rodrigues' rotation formula, with the angle in degrees. A zero-length axis leaves the point
    /// unchanged. The axis is normalized first, so only its direction matters here.
    /// </summary>
    private static (double X, double Y, double Z) RotateVectorComponents(double x, double y, double z, double axisX, double axisY, double axisZ, double angleDegrees)
    {
        var length = Math.Sqrt(axisX * axisX + axisY * axisY + axisZ * axisZ);
        if (length == 0) return (x, y, z);

        axisX /= length;
        axisY /= length;
        axisZ /= length;
        var angle = angleDegrees * Math.PI / 180.0;
        var cosine = Math.Cos(angle);
        var sine = Math.Sin(angle);
        var projection = axisX * x + axisY * y + axisZ * z;

        return (
            x * cosine + (axisY * z - axisZ * y) * sine + axisX * projection * (1 - cosine),
            y * cosine + (axisZ * x - axisX * z) * sine + axisY * projection * (1 - cosine),
            z * cosine + (axisX * y - axisY * x) * sine + axisZ * projection * (1 - cosine));
    }

    /// <summary>
    /// Only a case-insensitive Copy is supported. It builds a fresh /pixloc and carries over the
    /// six position fields. Fields the source lacks become null.
    /// </summary>
    public static bool TryPixlocMethod(CraftValue pixloc, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(pixloc, "/pixloc"))
            return false;

        if (!method.Equals("Copy", StringComparison.OrdinalIgnoreCase))
            return false;

        var copy = TypeRegistry.Instantiate("/pixloc");
        foreach (var key in new[] { "x", "y", "z", "step_x", "step_y", "loc" })
            copy.SetVar(key, pixloc.GetVar(key) ?? CraftValue.Null());
        result = copy;
        return true;
    }

    /// <summary>
    /// Only a case-insensitive Copy is handled. Any variable not in the listed keys is left at the
    /// new instance's defaults.
    /// </summary>
    public static bool TryImageMethod(CraftValue image, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(image, "/image") || !method.Equals("Copy", StringComparison.OrdinalIgnoreCase))
            return false;

        // Shallow-clone the wrapper by copying its variables.
        var copy = TypeRegistry.Instantiate("/image");
        foreach (var key in new[] { "icon", "icon_state", "loc", "layer", "pixel_x", "pixel_y", "dir", "appearance", "appearance_flags", "mouse_opacity", "override", "plane", "alpha", "color", "blend_mode" })
            copy.SetVar(key, image.GetVar(key) ?? CraftValue.Null());
        result = copy;
        return true;
    }

    /// <summary>
    /// Handles Copy only, in the same way as the image handler, but with the screen object's own
    /// field list.
    /// </summary>
    public static bool TryScreenMethod(CraftValue screen, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(screen, "/screen") || !method.Equals("Copy", StringComparison.OrdinalIgnoreCase))
            return false;

        // Shallow-clone the wrapper by copying its variables.
        var copy = TypeRegistry.Instantiate("/screen");
        foreach (var key in new[] { "icon", "icon_state", "screen_loc", "layer", "pixel_x", "pixel_y", "dir", "appearance", "invisibility", "mouse_opacity", "name", "suffix", "desc" })
            copy.SetVar(key, screen.GetVar(key) ?? CraftValue.Null());
        result = copy;
        return true;
    }

    /// <summary>
    /// Client built-ins. Login and Logout set the connected flag, and both return true. Click and
    /// DblClick are forwarded to the clicked object. Move, Center and the eight direction names are
    /// also handled here. invokeDefault forces the built-in even when the world defines its own
    /// proc of the same name.
    /// </summary>
    public static bool TryClientMethod(CraftValue client, string method, List<CraftValue> args, out CraftValue result, bool invokeDefault = false)
    {
        result = CraftValue.Null();
        if (!IsInstanceOfType(client, "/client"))
            return false;

        var userProc = client.GetProc(method);
        // The built-in yields to a world-defined proc so that the interpreter runs that proc
        // instead.
        if (!invokeDefault && userProc != null && (userProc.Body.Count > 0 || userProc.OwnerType != null)) // the world's own proc, parsed or built
            return false;

        if (method.Equals("Login", StringComparison.OrdinalIgnoreCase))
        {
            client.SetVar("connected", CraftValue.FromBool(true));
            result = CraftValue.FromBool(true);
            return true;
        }

        if (method.Equals("Logout", StringComparison.OrdinalIgnoreCase))
        {
            client.SetVar("connected", CraftValue.FromBool(false));
            result = CraftValue.FromBool(true);
            return true;
        }

        // The first argument is the clicked object. The remaining arguments are passed on to that
        // object's proc of the same name. A null object falls through to the next checks.
        if (method is "Click" or "DblClick" && args.Count > 0 && args[0].Type != "null")
        {
            // client.Click(object, location, control, params) runs object.Click(location, control, params)
            result = ObjectProcInvoker?.Invoke(args[0], method, args.Skip(1).ToList()) ?? CraftValue.Null();
            return true;
        }

        if (method.Equals("Move", StringComparison.OrdinalIgnoreCase) ||
            method.Equals("Center", StringComparison.OrdinalIgnoreCase) ||
            method == "North" || method == "South" || method == "Northeast" || method == "Northwest" ||
            method == "Southeast" || method == "Southwest" || method == "East" || method == "West")
        {
            // Center calls the walk action with zero components on the client's mob, then returns
            // null.
            if (method.Equals("Center", StringComparison.OrdinalIgnoreCase))
            {
                var mob = client.GetVar("mob");
                if (mob != null && mob.Type != "null")
                {
                    WalkCommandAction?.Invoke(mob, 0, 0, 0);
                }
                result = CraftValue.Null();
                return true;
            }

            CraftValue destination;
            int step;

            if (method.Equals("Move", StringComparison.OrdinalIgnoreCase))
            {
                // Client.Move's step count is applied to the connected Mob;
                // it does not merely move the internal eye reference.
                if (args.Count < 2 || args[0] == null || args[0].Type == "null")
                {
                    result = CraftValue.FromBool(false);
                    return true;
                }

                destination = args[0];
                step = (int)args[1].ToNumber();
            }
            else
            {
                // The direction codes are bit flags. Diagonals are sums, so northeast = north 1 +
                // east 4 = 5.
                step = method.ToLowerInvariant() switch
                {
                    "north" => 1,
                    "south" => 2,
                    "east" => 4,
                    "west" => 8,
                    "northeast" => 5,
                    "southeast" => 6,
                    "northwest" => 9,
                    "southwest" => 10,
                    _ => 0
                };
                var mob = client.GetVar("mob");
                if (step == 0 || mob == null || mob.Type == "null")
                {
                    result = CraftValue.FromBool(false);
                    return true;
                }

                var x = mob.GetVar("x")?.ToNumber() ?? 0;
                var y = mob.GetVar("y")?.ToNumber() ?? 0;
                var z = mob.GetVar("z")?.ToNumber() ?? 0;
                var (deltaX, deltaY) = DirectionOffset(step);
                // The destination is the turf one step from the mob. It is created if absent, and
                // the z level is kept.
                destination = WorldRegistry.GetOrCreateTurfAt((int)x + (int)deltaX, (int)y + (int)deltaY, (int)z) ?? CraftValue.Null();
                if (destination.Type == "null")
                {
                    result = CraftValue.FromBool(false);
                    return true;
                }
            }

            if (method.Equals("Move", StringComparison.OrdinalIgnoreCase))
            {
                var movedMob = client.GetVar("mob");
                if (movedMob == null || movedMob.Type == "null")
                {
                    result = CraftValue.FromBool(false);
                    return true;
                }

                // The walk action is called with zeros before the mob's own Move proc runs. The
                // result is true only when that proc returns a non-null truthy value.
                WalkCommandAction?.Invoke(movedMob, 0, 0, 0);
                var clientMoveResult = ObjectProcInvoker?.Invoke(
                    movedMob,
                    "Move",
                    new List<CraftValue> { destination, CraftValue.FromNumber(step) })
                    ?? CraftValue.Null();
                result = CraftValue.FromBool(clientMoveResult.Type != "null" && clientMoveResult.ToBool());
                return true;
            }

            // Direction methods route through the client's own Move proc, with the computed turf
            // and direction code.
            var moveResult = ObjectProcInvoker?.Invoke(
                client,
                "Move",
                new List<CraftValue> { destination, CraftValue.FromNumber(step) })
                ?? CraftValue.Null();
            result = CraftValue.FromBool(moveResult.Type != "null" && moveResult.ToBool());
            return true;

        }

        return false;
    }

    /// <summary>
    /// The first handler to return true wins, so the order matters. For example, a /generator's
    /// "Rand" is claimed before the vector, list or database handlers are tried. A user proc with a
    /// non-empty body blocks every intrinsic.
    /// </summary>
    public static bool TryInvokeObjectMethod(CraftValue target, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();

        // User-defined procs with a body take precedence over the built-in intrinsics.
        var userProc = target.GetProc(method);
        if (userProc != null && userProc.Body?.Count > 0)
            return false;

        return TryMatrixMethod(target, method, args, out result)
            || TryIconMethod(target, method, args, out result)
            || TryImageMethod(target, method, args, out result)
            || TryScreenMethod(target, method, args, out result)
            || TrySavefileMethod(target, method, args, out result)
            || TrySoundMethod(target, method, args, out result)
            || TryGeneratorMethod(target, method, args, out result)
            || TryVectorMethod(target, method, args, out result)
            || TryPixlocMethod(target, method, args, out result)
            || TryMovableMethod(target, method, args, out result)
            || TryClientMethod(target, method, args, out result)
            || TryWorldMethod(target, method, args, out result)
            || TryRegexMethod(target, method, args, out result)
            || TryListMethod(target, method, args, out result)
            || DatabaseRuntime.TryInvokeProc(target, method, args, out result)
            ;
    }

    /// <summary>
    /// Matches method names case-insensitively. "new" and "del" map to startup and shutdown with
    /// the given arguments, so calling them without a file or address acts on the running world.
    /// </summary>
    public static bool TryWorldMethod(CraftValue world, string method, List<CraftValue> args, out CraftValue result)
    {
        result = CraftValue.Null();
        if (world.Type != "world" && !IsInstanceOfType(world, "/world"))
            return false;

        var userProc = world.GetProc(method);
        if (userProc != null && userProc.Body.Count > 0)
            return false;

        switch (method.ToLowerInvariant())
        {
            case "repop":
                result = ExecuteRepop(args);
                return true;

            case "reboot":
                result = ExecuteReboot(args);
                return true;

            case "new":
                result = ExecuteStartup(args);
                return true;

            case "del":
                result = ExecuteShutdown(args);
                return true;

            case "openport":
                result = ExecuteOpenPort(args);
                return true;

            case "topic":
                result = ExecuteWorldTopic(args);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Only the query "ping" is answered. It returns the number of registered clients plus one, so
    /// two clients give 3. Any other query returns 0.
    /// </summary>
    private static CraftValue ExecuteWorldTopic(List<CraftValue> args)
    {
        var query = args.Count > 0 ? args[0].ToString().Trim() : string.Empty;
        if (!query.Equals("ping", StringComparison.OrdinalIgnoreCase))
            return CraftValue.FromNumber(0);
        var count = 0;
        foreach (var entity in WorldRegistry.GetAll())
        {
            if (entity != null && TypeRegistry.IsSubtypeOf(entity.Type, "/client")) count++;
        }
        return CraftValue.FromNumber(count + 1);
    }

    /// <summary>
    /// Maps each address returned by startup to its process, so shutdown can find it. Access is
    /// guarded by locking the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, System.Diagnostics.Process> _startedWorlds = new();

    private static CraftValue ExecuteRepop(List<CraftValue> args) => CraftValue.FromNumber(WorldRegistry.Repopulate());

    /// <summary>
    /// With no interpreter it returns false. Otherwise it passes the first argument's text, or an
    /// empty string, to the reboot request.
    /// </summary>
    private static CraftValue ExecuteReboot(List<CraftValue> args)
    {
        var interpreter = CurrentContext?.Interpreter;
        if (interpreter == null) return CraftValue.FromBool(false);
        interpreter.RequestReboot(args.Count > 0 ? args[0].ToString() : "");
        return CraftValue.FromBool(true);
    }

    // world.OpenPort(port): hosts the running world on a NetworkServer (0 picks a port); "none" closes it.
    private static CraftValue ExecuteOpenPort(List<CraftValue> args)
    {
        // The interpreter's world is preferred, with WorldAccessor as the fallback when there is
        // no interpreter.
        var interpreter = CurrentContext?.Interpreter;
        var world = interpreter?.GetWorld() ?? WorldAccessor?.Invoke();
        // The current server is detached and stopped before anything else. A failed start
        // therefore leaves no server open, and "none" only needs to reset the port.
        var previous = _openPortServer;
        _openPortServer = null;
        if (previous != null)
        {
            previous.StopAsync().GetAwaiter().GetResult();
            previous.Dispose();
        }
        if (args.Count > 0 && args[0].ToString().Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            world?.SetVar("port", CraftValue.FromNumber(0));
            return CraftValue.FromBool(true);
        }
        if (interpreter == null) return CraftValue.FromBool(false);
        // Connected players log in through the world's Login proc, and their commands run as procs
        // with the player as usr.
        var server = new NetworkServer
        {
            WorldObjectsProvider = WorldRegistry.GetAll,
            WorldAccessor = () => interpreter.GetWorld(),
            PlayerLoginHandler = atom => interpreter.InvokeProcOnObject(atom, "Login", new List<CraftValue>(), atom),
            PlayerProcedureHandler = (src, usr, procName, procArgs) => interpreter.InvokeProcOnObject(src, procName, procArgs, usr)
        };
        // Synchronous start. A failure disposes the new server and returns false, and the port
        // variable is left as it was.
        try { server.StartAsync(args.Count > 0 ? (int)args[0].ToNumber() : 0).GetAwaiter().GetResult(); }
        catch
        {
            server.Dispose();
            return CraftValue.FromBool(false);
        }
        _openPortServer = server;
        interpreter.TargetOutputCallback = server.SendOutput; // the world's output also goes to the players it reaches
        world?.SetVar("port", CraftValue.FromNumber(server.Port));
        return CraftValue.FromBool(true);
    }

    // startup(File, Port): boots File in a new Daemon process and returns the address shutdown() takes.
    // Without a file (world.New) the running world opens the port it was given.
    private static CraftValue ExecuteStartup(List<CraftValue> args)
    {
        // world.New with no file reopens the port stored on the world, but only when it is
        // positive and no server is already open. Otherwise it returns null.
        if (args.Count == 0 || args[0].Type == "null")
        {
            int worldPort = (int)(WorldAccessor?.Invoke()?.GetVar("port")?.ToNumber() ?? 0);
            return worldPort > 0 && _openPortServer == null
                ? ExecuteOpenPort(new List<CraftValue> { CraftValue.FromNumber(worldPort) })
                : CraftValue.Null();
        }
        // Only an explicit false for TrustedMode blocks the launch. An unknown path for the
        // current executable also returns null.
        if (CurrentContext?.TrustedMode == false || System.Environment.ProcessPath is not { } executable)
            return CraftValue.Null();
        // The file is resolved against the resource root, or the current directory when there is
        // none. A missing file returns null.
        string path = Path.GetFullPath(Path.Combine(CurrentContext?.ResourceRoot ?? System.Environment.CurrentDirectory, args[0].ToString()));
        if (!File.Exists(path)) return CraftValue.Null();
        var start = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false };
        start.ArgumentList.Add("--daemon");
        start.ArgumentList.Add(path);
        int port = args.Count > 1 ? (int)args[1].ToNumber() : 0;
        if (port > 0) start.ArgumentList.Add(port.ToString(System.Globalization.CultureInfo.InvariantCulture)); // the new world is hosted on it
        var process = System.Diagnostics.Process.Start(start);
        if (process == null) return CraftValue.Null();
        // The process id after '#' keeps addresses distinct even when the port is 0 for several
        // launches.
        string address = $"127.0.0.1:{port}#{process.Id}";
        lock (_startedWorlds) _startedWorlds[address] = process;
        return CraftValue.FromString(address);
    }

    // shutdown(Addr): ends a world begun with startup(); with no address (del world) the running world closes its port.
    private static CraftValue ExecuteShutdown(List<CraftValue> args)
    {
        // With no address, the call closes the running world's port through OpenPort("none").
        if (args.Count == 0 || args[0].Type == "null")
            return ExecuteOpenPort(new List<CraftValue> { CraftValue.FromString("none") });
        System.Diagnostics.Process? process;
        lock (_startedWorlds)
            if (!_startedWorlds.Remove(args[0].ToString(), out process)) return CraftValue.FromBool(false);
        // Kill(true) ends the whole process tree. The exception is ignored when the process has
        // already gone away.
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
        return CraftValue.FromBool(true);
    }
    }
}
