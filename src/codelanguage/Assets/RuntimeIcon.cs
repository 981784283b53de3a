/*
 * Models icon data as named states, each keeping its frame images as byte arrays in one flat list
 * laid out direction by direction, with deep copies for a whole icon or one state.
 */
namespace codelanguage
{
    internal sealed class RuntimeIconState
    {
        public required string Name { get; init; }
        public required int Width { get; set; }
        public required int Height { get; set; }
        public required int DirectionCount { get; set; }
        public required int FrameCount { get; set; }
        public bool Movement { get; init; }
        public required List<byte[]> Frames { get; init; }

        public byte[]? Frame(int direction, int frame)
        {
            // An out-of-range direction or frame gives null rather than an exception; otherwise
            // the slot is direction * FrameCount + frame, so with FrameCount 4, direction 2 and
            // frame 1 read entry 9.
            if (direction < 0 || direction >= DirectionCount || frame < 0 || frame >= FrameCount)
            {
                return null;
            }

            return Frames[direction * FrameCount + frame];
        }

        public RuntimeIconState Clone()
        {
            // Each frame array is copied, so editing the clone's pixels leaves this state
            // untouched.
            return new RuntimeIconState
            {
                Name = Name,
                Width = Width,
                Height = Height,
                DirectionCount = DirectionCount,
                FrameCount = FrameCount,
                Movement = Movement,
                Frames = Frames.Select(p => p.ToArray()).ToList()
            };
        }
    }

    internal sealed class RuntimeIconData
    {
        public List<RuntimeIconState> States { get; init; } = [];

        public RuntimeIconData Clone()
        {
            return new RuntimeIconData { States = States.Select(s => s.Clone()).ToList() };
        }
    }
}
