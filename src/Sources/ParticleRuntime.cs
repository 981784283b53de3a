/*
 * Keeps, under one lock, the particle-set value attached to each atom, that atom's live particles
 * and its fractional spawn remainder. Attach and Detach add or drop an atom's entries. Step
 * advances all attached atoms by a time slice: it moves, ages and culls particles, then emits new
 * ones at the atom's position using the set's settings. Visible copies the particles on one layer
 * inside a rectangle into dots, and Clear drops everything and nulls each attached atom's
 * "particles" variable.
 */
using System;
using System.Collections.Generic;

namespace codelanguage;

/// <summary>Render-ready dot snapshot.</summary>
public readonly record struct ParticleDot(
    double X,
    double Y,
    double Z,
    string Color);

/// <summary>
/// Process-wide backend for particle sets attached to atoms.
/// This adapter owns emission, physics, lifetime, and render snapshots.
/// </summary>
public static class ParticleRuntime
{
    /// <summary>
    /// Only X, Y and life change after spawn; Z keeps the atom's spawn-time value.
    /// </summary>
    private sealed class LiveParticle
    {
        public double X;
        public double Y;
        public double Z;
        public double Vx;
        public double Vy;
        public double Life;
        public string Color = "#E8E4D9";
    }

    private static readonly Dictionary<CraftValue, CraftValue> Attachments = [];
    private static readonly Dictionary<CraftValue, List<LiveParticle>> Live = [];
    /// <summary>
    /// Fraction of a particle owed from earlier steps, so rates below one per step still emit over
    /// time.
    /// </summary>
    private static readonly Dictionary<CraftValue, double> SpawnCarry = [];
    private static readonly object Gate = new();

    public static void Attach(CraftValue atom, CraftValue particleSet)
    {
        // A missing set, or one typed "null", detaches the atom instead of storing anything.
        if (particleSet == null || particleSet.Type == "null")
        {
            Detach(atom);
            return;
        }

        lock (Gate)
        {
            Attachments[atom] = particleSet;
            // An existing list is kept, so swapping in a new set does not discard particles
            // already alive.
            if (!Live.ContainsKey(atom)) Live[atom] = [];
        }
    }

    public static bool TryGet(CraftValue atom, out CraftValue particleSet)
    {
        lock (Gate) return Attachments.TryGetValue(atom, out particleSet);
    }

    public static bool Detach(CraftValue atom)
    {
        lock (Gate)
        {
            Live.Remove(atom);
            SpawnCarry.Remove(atom);
            return Attachments.Remove(atom);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // This runs before Attachments.Clear because the keys are needed to reset each atom.
            foreach (var atom in Attachments.Keys) atom.Vars["particles"] = CraftValue.Null();
            Attachments.Clear();
            Live.Clear();
            SpawnCarry.Clear();
        }
    }

    public static void Step(double seconds)
    {
        // Zero or negative slices return early, so nothing ages and no spawn carry builds up.
        if (seconds <= 0) return;

        lock (Gate)
        foreach (var (atom, set) in Attachments)
        {
            if (!Live.TryGetValue(atom, out var particles))
            {
                particles = [];
                Live[atom] = particles;
            }

            // Life is at least 0.2 seconds, and the cap is held to 0..256; a missing spawning rate
            // defaults to the cap per second.
            double life = Math.Max(0.2, set.GetVar("life")?.ToNumber() ?? 1);
            int maxParticles = Math.Clamp((int)(set.GetVar("count")?.ToNumber() ?? 0), 0, 256);
            double spawning = set.GetVar("spawning")?.ToNumber() ?? maxParticles;
            string color = set.GetVar("color")?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(color)) color = "#E8E4D9";

            var velocity = set.GetVar("velocity");
            double velocityX = velocity?.GetVar("x")?.ToNumber() ?? 0;
            double velocityY = velocity?.GetVar("y")?.ToNumber() ?? 0.4;
            var acceleration = set.GetVar("gravity");
            double accelerationX = acceleration?.GetVar("x")?.ToNumber() ?? 0;
            double accelerationY = acceleration?.GetVar("y")?.ToNumber() ?? 0;

            // Walking backwards lets RemoveAt drop expired particles without skipping the next
            // one; velocity is updated before position.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var particle = particles[i];
                particle.Vx += accelerationX * seconds;
                particle.Vy += accelerationY * seconds;
                particle.X += particle.Vx * seconds;
                particle.Y += particle.Vy * seconds;
                particle.Life -= seconds;
                if (particle.Life <= 0) particles.RemoveAt(i);
            }

            SpawnCarry.TryGetValue(atom, out double carry);
            // With spawning 3, a 0.1 second slice and carry 0.8, due is 1.1, one particle spawns
            // and 0.1 is carried. Whole particles blocked by the cap are not carried over.
            double due = spawning * seconds + carry;
            int toSpawn = (int)Math.Floor(due);
            SpawnCarry[atom] = due - toSpawn;
            while (particles.Count < maxParticles && toSpawn-- > 0)
            {
                particles.Add(new LiveParticle
                {
                    X = atom.GetVar("x")?.ToNumber() ?? 0,
                    Y = atom.GetVar("y")?.ToNumber() ?? 0,
                    Z = atom.GetVar("z")?.ToNumber() ?? 1,
                    Vx = velocityX,
                    Vy = velocityY,
                    Life = life,
                    Color = color
                });
            }
        }
    }

    public static IReadOnlyList<ParticleDot> Visible(
        int z,
        int minX,
        int maxX,
        int minY,
        int maxY)
    {
        var output = new List<ParticleDot>();
        lock (Gate)
        foreach (var particles in Live.Values)
        foreach (var particle in particles)
        {
            // The cast truncates toward zero, so Z 1.9 counts as layer 1; X and Y get a one-unit
            // margin past the bounds.
            int px = (int)particle.Z;
            if (px != z) continue;
            if (particle.X < minX - 1 || particle.X > maxX + 1) continue;
            if (particle.Y < minY - 1 || particle.Y > maxY + 1) continue;
            output.Add(new ParticleDot(
                particle.X,
                particle.Y,
                particle.Z,
                particle.Color));
        }
        return output;
    }
}
