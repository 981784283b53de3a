/*
 * Tracks which sound cues count as active in one lock-guarded list, reachable through the Shared
 * instance, and raises CueStarted after each accepted Play. A nonzero channel holds at most one
 * cue, while a non-repeating cue replaces every channel-0 cue with the same file name, compared
 * ignoring case.
 */
namespace codelanguage;

public sealed class SoundCue {
    public string File { get; init; } = "";
    public float Volume { get; init; } = 1f;
    public bool Repeat { get; init; }
    public int Channel { get; init; }
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
}

public class SoundService {
    public static SoundService Shared { get; } = new();
    private readonly object _gate = new();
    private readonly List<SoundCue> _active = new();
    public event Action<SoundCue>? CueStarted;

    public bool Play(string file, float volume, bool repeat) =>
        Play(new SoundCue { File = file, Volume = volume, Repeat = repeat });
    public bool Play(SoundCue cue) {
        if (String.IsNullOrWhiteSpace(cue.File)) return false;
        lock (_gate) {
            // Channel 0 is exempt from this rule, so channel-0 cues can pile up.
            _active.RemoveAll(item => item.Channel == cue.Channel && cue.Channel != 0);
            if (!cue.Repeat) _active.RemoveAll(item => string.Equals(item.File, cue.File, StringComparison.OrdinalIgnoreCase) && item.Channel == 0);
            _active.Add(cue);
        }
        // Raised after the lock is released, so a slow handler does not hold up other threads.
        CueStarted?.Invoke(cue);
        return true;
    }
    public void Stop(string file) {
        lock (_gate) {
            if (String.IsNullOrWhiteSpace(file)) _active.Clear();
            else _active.RemoveAll(item => string.Equals(item.File, file, StringComparison.OrdinalIgnoreCase));
        }
    }
    public void StopChannel(int channel) { lock (_gate) _active.RemoveAll(item => item.Channel == channel); }
    /// <summary>
    /// Returns a copy, which stays safe to enumerate while the list changes.
    /// </summary>
    public IReadOnlyList<SoundCue> Active { get { lock (_gate) return _active.ToArray(); } }
    public SoundCue? Find(string file) { lock (_gate) return _active.LastOrDefault(item => string.Equals(item.File, file, StringComparison.OrdinalIgnoreCase)); }
}
