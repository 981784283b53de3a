/*
 * Keeps named point lights in one process-wide, lock-guarded list and sums their light at a point.
 * Light computes distance falloff inside its range, scaled by the average of its colour channels.
 * LightingService replaces lights by name, moves only dynamic ones on request, and copies x/y/z
 * from an owner value into attached lights, both in RefreshAttached and at the start of each
 * GetIlluminationAt pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace codelanguage
{
    public class Light
    {
        public string Name { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Intensity { get; set; } = 1.0;
        public double Range { get; set; } = 10.0;
        public string Color { get; set; } = "white";
        public bool IsDynamic { get; set; } = false;
        public CraftValue? Owner { get; set; } = null;

        /// <summary>
        /// Example: Intensity 1 at distance 3 with white colour gives 1 / (9 + 1) = 0.1. At the
        /// light's own position the result is the full Intensity.
        /// </summary>
        public double GetIllumination(double ix, double iy, double iz)
        {
            double dx = ix - X;
            double dy = iy - Y;
            double dz = iz - Z;
            double distanceSquared = dx * dx + dy * dy + dz * dz;
            
            // A negative Range is treated as 0, so only the exact light position gets light.
            double range = Math.Max(0, Range);
            if (distanceSquared > range * range)
            {
                return 0.0;
            }

            // Adding 1 keeps the divisor at least 1, so there is no division by zero at distance
            // 0.
            double attenuation = Intensity / (distanceSquared + 1.0);
            
            double colorMul = ParseColorComponent(Color, "r");
            double colorMg = ParseColorComponent(Color, "g");
            double colorMb = ParseColorComponent(Color, "b");
            
            return ((colorMul + colorMg + colorMb) / 3.0) * attenuation;
        }

        private double ParseColorComponent(string color, string component)
        {
            // Example: "#f80" expands to "#ff8800", and the "g" channel reads "88", which is
            // 136/255, about 0.533. Colours without '#', such as the default "white", count as 1
            // per channel.
            if (color.StartsWith("#"))
            {
                if (color.Length == 4) color = $"#{color[1]}{color[1]}{color[2]}{color[2]}{color[3]}{color[3]}";
                int offset = component == "r" ? 0 : component == "g" ? 2 : 4;
                int val = Convert.ToInt32(color.Substring(1 + offset, 2), 16);
                return val / 255.0;
            }
            return 1.0; // default white
        }
    }

    public static class LightingService
    {
        /// <summary>
        /// State shared by every caller; each member takes _lock before touching the list.
        /// </summary>
        private static readonly List<Light> _lights = new();
        private static readonly object _lock = new();

        public static bool HasLights { get { lock (_lock) { return _lights.Count > 0; } } }

        public static void Clear()
        {
            lock (_lock)
            {
                _lights.Clear();
            }
        }

        public static void RefreshAttached()
        {
            lock (_lock)
            {
                foreach (var l in _lights)
                {
                    if (l.Owner != null)
                    {
                        // A missing owner variable keeps the light's current coordinate.
                        l.X = l.Owner.GetVar("x")?.ToNumber() ?? l.X;
                        l.Y = l.Owner.GetVar("y")?.ToNumber() ?? l.Y;
                        l.Z = l.Owner.GetVar("z")?.ToNumber() ?? l.Z;
                    }
                }
            }
        }

        public static void RegisterLight(Light light)
        {
            lock (_lock)
            {
                // Registering a name that already exists replaces the old light.
                _lights.RemoveAll(l => l.Name == light.Name);
                _lights.Add(light);
            }
        }

        public static void RemoveLight(string name)
        {
            lock (_lock)
            {
                _lights.RemoveAll(l => l.Name == name);
            }
        }

        public static void UpdateLightPosition(string name, double x, double y, double z)
        {
            lock (_lock)
            {
                var light = _lights.FirstOrDefault(l => l.Name == name);
                // Unknown names and non-dynamic lights are left unchanged.
                if (light != null && light.IsDynamic)
                {
                    light.X = x;
                    light.Y = y;
                    light.Z = z;
                }
            }
        }

        public static IReadOnlyList<Light> GetLights()
        {
            lock (_lock)
            {
                // Returns a copied snapshot, but the Light objects in it are the live ones.
                return _lights.ToList().AsReadOnly();
            }
        }

        public static double? GetIlluminationAt(double x, double y, double z)
        {
            lock (_lock)
            {
                double total = 0.0;
                foreach (var light in _lights)
                {
                    // Update position if attached
                    if (light.Owner != null)
                    {
                        // Here a missing owner variable sets the coordinate to 0.
                        light.X = light.Owner.GetVar("x")?.ToNumber() ?? 0;
                        light.Y = light.Owner.GetVar("y")?.ToNumber() ?? 0;
                        light.Z = light.Owner.GetVar("z")?.ToNumber() ?? 0;
                    }
                    double illum = light.GetIllumination(x, y, z);
                    total += illum;
                }
                // Returns null when there are no lights, none are in range, or the sum is zero.
                return total > 0.0 ? total : null;
            }
        }
    }
}
