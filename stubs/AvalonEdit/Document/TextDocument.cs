// Stand-in for the AvalonEdit package, written for Craft++ (only the members Craft++ calls).

namespace ICSharpCode.AvalonEdit.Document
{
    /// <summary>The text model behind a TextEditor: holds the text and the line table.</summary>
    public sealed class TextDocument
    {
        private string _text = string.Empty;
        private readonly List<int> _lineStarts = new() { 0 };

        /// <summary>
        /// Internal here, so only this assembly can create a document; AvalonEdit's TextDocument
        /// has a public constructor.
        /// </summary>
        internal TextDocument()
        {
        }

        /// <summary>Raised after every change: offset, removed length, inserted text.</summary>
        internal event EventHandler<DocumentChange>? Changed;

        /// <summary>
        /// Read-only in this stub; AvalonEdit's Text property also has a setter that replaces the
        /// whole text.
        /// </summary>
        public string Text => _text;

        public int LineCount => _lineStarts.Count;

        /// <summary>Returns the line with the given 1-based number.</summary>
        public DocumentLine GetLineByNumber(int number)
        {
            if (number < 1 || number > _lineStarts.Count)
                throw new ArgumentOutOfRangeException(nameof(number), number, $"Line number must be between 1 and {_lineStarts.Count}.");
            return MakeLine(number - 1);
        }

        /// <summary>Returns the line that contains the given offset.</summary>
        public DocumentLine GetLineByOffset(int offset)
        {
            CheckOffset(offset);
            return MakeLine(LineIndexOf(offset));
        }

        public string GetText(ISegment segment)
        {
            ArgumentNullException.ThrowIfNull(segment);
            CheckRange(segment.Offset, segment.Length);
            return _text.Substring(segment.Offset, segment.Length);
        }

        public TextLocation GetLocation(int offset)
        {
            CheckOffset(offset);
            // Holds only the line, whereas AvalonEdit's TextLocation also carries a column.
            return new TextLocation(LineIndexOf(offset) + 1);
        }

        public void Replace(ISegment segment, string text)
        {
            ArgumentNullException.ThrowIfNull(segment);
            Replace(segment.Offset, segment.Length, text);
        }

        internal void Replace(int offset, int length, string? text)
        {
            text ??= string.Empty;
            CheckRange(offset, length);
            if (length == 0 && text.Length == 0)
                return;
            _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
            RebuildLines();
            // Only this internal event fires and nothing goes onto an undo stack, unlike
            // AvalonEdit, which records the change for undo and also raises Changing beforehand.
            Changed?.Invoke(this, new DocumentChange(offset, length, text));
        }

        private DocumentLine MakeLine(int index)
        {
            int start = _lineStarts[index];
            int end = index + 1 < _lineStarts.Count ? _lineStarts[index + 1] : _text.Length;
            // Strip the delimiter (\r\n, \n or \r) that ends every line but the last.
            if (index + 1 < _lineStarts.Count)
            {
                if (end - start >= 2 && _text[end - 2] == '\r' && _text[end - 1] == '\n')
                    end -= 2;
                else
                    end -= 1;
            }
            return new DocumentLine(start, end - start);
        }

        private int LineIndexOf(int offset)
        {
            int index = _lineStarts.BinarySearch(offset);
            return index >= 0 ? index : ~index - 1;
        }

        private void RebuildLines()
        {
            _lineStarts.Clear();
            _lineStarts.Add(0);
            string t = _text;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\r')
                {
                    if (i + 1 < t.Length && t[i + 1] == '\n')
                        i++;
                    _lineStarts.Add(i + 1);
                }
                else if (c == '\n')
                {
                    _lineStarts.Add(i + 1);
                }
            }
        }

        private void CheckOffset(int offset)
        {
            if (offset < 0 || offset > _text.Length)
                throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Offset must be between 0 and {_text.Length}.");
        }

        private void CheckRange(int offset, int length)
        {
            CheckOffset(offset);
            if (length < 0 || offset + length > _text.Length)
                throw new ArgumentOutOfRangeException(nameof(length), length, $"Range {offset}+{length} exceeds the document length {_text.Length}.");
        }
    }

    /// <summary>Describes one document change (for the editor's own view syncing).</summary>
    internal sealed class DocumentChange : EventArgs
    {
        public DocumentChange(int offset, int removedLength, string insertedText)
        {
            Offset = offset;
            RemovedLength = removedLength;
            InsertedText = insertedText;
        }

        public int Offset { get; }
        public int RemovedLength { get; }
        public string InsertedText { get; }
    }
}
