// Stand-in for the AvalonEdit package, written for Craft++ (only the members Craft++ calls).

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>A range of text in a document: start offset and length.</summary>
    public interface ISegment
    {
        int Offset { get; }
        int Length { get; }
    }

    /// <summary>One line of a <see cref="TextDocument"/>, without its line delimiter.</summary>
    public sealed class DocumentLine : ISegment
    {
        internal DocumentLine(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }
        public int Length { get; }
    }

    /// <summary>A 1-based line position in a document.</summary>
    public readonly struct TextLocation
    {
        internal TextLocation(int line) => Line = line;

        public int Line { get; }
    }

    /// <summary>Plain segment used by the completion window.</summary>
    internal sealed class SimpleSegment : ISegment
    {
        public SimpleSegment(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }
        public int Length { get; }
    }
}
