/*
 * Implements a WPF code editor that draws everything itself through a render callback on
 * RenderSurface, and stores the text as a list of lines with no newline characters. Key,
 * text-input and mouse handlers change the line list, caret and selection fields, clear the
 * highlight-token cache, request a repaint and raise change events. The next paint re-tokenizes
 * lazily and draws the gutter, selection, coloured text and caret for visible rows only. Columns
 * are character indices, while X positions use one fixed character width, with a tab counted as
 * four widths. Public members use 1-based line and column numbers, keep whole-text undo snapshots,
 * and expose small nested helper classes, several of which forward calls back to this editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace codelanguage
{
    public partial class EnhancedCodeEditor : UserControl
    {
        /// <summary>
        /// Each entry is one line without its '\n'. The editing code keeps at least one entry, so
        /// index 0 is always a valid caret line.
        /// </summary>
        private readonly List<string> _lines = new() { "" };

        private const double EditorFontSizeVal = 14;
        /// <summary>
        /// Consolas is monospaced, which the single per-character width in _charW relies on for hit
        /// testing and caret placement.
        /// </summary>
        private static readonly FontFamily EditorFont = new("Consolas");
        private static readonly Typeface EditorTypeface = new(EditorFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        /// <summary>
        /// Text starts at GutterWidth + TextPad. A mouse press whose X is below 48 counts as a
        /// gutter click.
        /// </summary>
        private const int GutterWidth = 48;
        /// <summary>
        /// A tab moves X by four character widths but still takes one column index. For example
        /// "\tab" has 3 columns and draws 6 widths wide.
        /// </summary>
        private const int TabWidth = 4;
        private const double TextPad  = 8.0;

        /// <summary>
        /// Filled by ComputeMetrics from a measured "W". _charW is the advance for every non-tab
        /// character, _lineH is 1.25 times the text height so rows get spacing, and _baseline
        /// records the measured baseline.
        /// </summary>
        private double _charW, _lineH, _baseline;

        private int _caretLine;
        private int _caretColumn;
        /// <summary>
        /// Pixel X kept across Up/Down moves so the caret returns to the same horizontal spot after
        /// passing shorter lines. -1 means it is recomputed from the current column on the next
        /// vertical move.
        /// </summary>
        private int _caretDesiredX = -1;
        private DispatcherTimer _caretTimer;
        private bool _caretVisible = true;

        /// <summary>
        /// The anchor (start) and the moving end are not ordered: start may come after end. Every
        /// reader swaps them before use. _isSelecting is true only between a left mouse press and
        /// its release.
        /// </summary>
        private bool _hasSelection;
        private int _selStartLine, _selStartCol;
        private int _selEndLine, _selEndCol;
        private bool _isSelecting;

        private readonly SyntaxHighlighter _highlighter = new();
        /// <summary>
        /// Cleared by setting it to null after each edit. _cachedLineCount also forces
        /// re-tokenizing when the number of lines changes.
        /// </summary>
        private List<HighlightToken> _cachedTokens;
        private int _cachedLineCount;

        /// <summary>
        /// Keys are 1-based line numbers. Only the presence of a key is tested, never the stored
        /// bool.
        /// </summary>
        private readonly Dictionary<int, bool> _breakpoints = new();
        /// <summary>
        /// 1-based line of the current execution point, or -1 for none. It is set through
        /// SetCurrentLine.
        /// </summary>
        private int _currentLineHighlight = -1;

        private readonly CodeCompletionService _completionService = new();
        /// <summary>
        /// True while this editor has opened the completion dropdown, so OnPreviewKeyDown can leave
        /// navigation keys to it.
        /// </summary>
        private bool _completionActive;

        /// <summary>
        /// Each entry is a full SourceCode snapshot. PushUndo records the state before a public
        /// edit and empties the redo stack.
        /// </summary>
        private readonly Stack<string> _undoStack = new();
        private readonly Stack<string> _redoStack = new();

        public event EventHandler<int> BreakpointToggled;
        public event EventHandler<string> CodeChanged;

        public EditorOptions Options { get; } = new EditorOptions();

        /// <summary>
        /// The getter joins lines with '\n'. The setter replaces everything: it moves the caret to
        /// the origin, drops the selection and the token cache, then repaints.
        /// </summary>
        public string SourceCode
        {
            get => string.Join("\n", _lines);
            set
            {
                _lines.Clear();
                // The split is on '\n' only, so CRLF text keeps a trailing '\r' on each line. For
                // example "a\r\nb" becomes ["a\r", "b"].
                _lines.AddRange((value ?? "").Split('\n'));
                if (_lines.Count == 0) _lines.Add("");
                _caretLine = 0;
                _caretColumn = 0;
                ClearSelection();
                _cachedTokens = null;
                InvalidateCanvas();
            }
        }

        public EnhancedCodeEditor()
        {
            InitializeComponent();

            // The render surface calls RenderEditorContent whenever it is invalidated, so every
            // repaint in this class goes through InvalidateCanvas.
            RenderSurface.RenderAction = RenderEditorContent;

            Loaded += OnLoaded;
            SizeChanged += (_, _) => InvalidateCanvas();
            PreviewKeyDown += OnPreviewKeyDown;
            TextInput += OnTextInput;
            MouseLeftButtonDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseUp;

            CompletionDropdown.ItemSelected += OnCompletionItemSelected;
            CompletionDropdown.CompletionCancelled += OnCompletionCancelled;

            // These wrappers are created once and keep a reference to this editor. They read live
            // editor state on each call.
            TextArea = new EditorTextArea(this);
            Document = new EditorDocument(this);

            // Metrics are computed here so hit testing works at once. OnLoaded computes them again
            // after the control has joined the visual tree.
            ComputeMetrics();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ComputeMetrics();
            InvalidateCanvas();
            // Focus is queued at Input priority, so it runs after the loading work already waiting
            // on the dispatcher.
            Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(this)), System.Windows.Threading.DispatcherPriority.Input);
            StartCaretBlink();
        }

        private void ComputeMetrics()
        {
            // PixelsPerDip makes the measured "W" match the glyphs that RenderEditorContent later
            // draws at the same scale.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var ft = new FormattedText("W", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, EditorTypeface, EditorFontSizeVal, Brushes.White, dpi);
            _charW  = ft.Width;
            _lineH  = ft.Height * 1.25;
            _baseline = ft.Baseline;
        }

        /// <summary>
        /// Sums character widths up to col, stopping early at the line end. For example "\tx" at
        /// column 2 gives 4w + 1w = 5w. The result excludes the gutter and padding offset, which
        /// callers add.
        /// </summary>
        private double ColumnToX(int lineIdx, int col)
        {
            string line = _lines[lineIdx];
            double x = 0;
            for (int c = 0; c < col && c < line.Length; c++)
                x += line[c] == '\t' ? _charW * TabWidth : _charW;
            return x;
        }

        /// <summary>
        /// Returns the first column whose character midpoint lies right of targetX, so a click
        /// rounds to the nearest character boundary. With a width of 8 and targetX 11: column 0
        /// fails (4 &gt; 11 is false), then column 1 passes (8 + 4 = 12 &gt; 11), giving (1, 8).
        /// Past the line end it returns (Length, full width).
        /// </summary>
        private (int column, double x) XToColumn(int lineIdx, double targetX)
        {
            string line = _lines[lineIdx];
            double accumulated = 0;
            for (int c = 0; c < line.Length; c++)
            {
                double cw = line[c] == '\t' ? _charW * TabWidth : _charW;
                if (accumulated + cw / 2 > targetX) return (c, accumulated);
                accumulated += cw;
            }
            return (line.Length, accumulated);
        }

        /// <summary>
        /// Uses the same tab rule as ColumnToX. RenderEditorContent uses it to find the widest line
        /// when sizing the canvas.
        /// </summary>
        private double LineRenderWidth(string line)
        {
            double w = 0;
            foreach (char ch in line)
                w += ch == '\t' ? _charW * TabWidth : _charW;
            return w;
        }

        private void InvalidateCanvas()
        {
            // The null check lets this run even while RenderSurface is not assigned.
            RenderSurface?.InvalidateVisual();
        }

        /// <summary>
        /// Paints one frame in surface coordinates: backgrounds, then for each visible row the
        /// gutter mark, selection band and token-coloured text, then the caret. The ScrollViewer
        /// only supplies the viewport and offset, which pick the rows to draw.
        /// </summary>
        private void RenderEditorContent(DrawingContext dc)
        {
            if (ScrollViewer == null)
                return;

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double vw = ScrollViewer.ViewportWidth;
            double vh = ScrollViewer.ViewportHeight;
            double vy = ScrollViewer.VerticalOffset;

            int total = _lines.Count;
            // The width covers the gutter, padding, widest line and 20 px of slack, and is never
            // narrower than the viewport, so the background fills it. The height is one _lineH per
            // line plus 4.
            double canvasW = Math.Max(vw, GutterWidth + TextPad + (total > 0 ? _lines.Max(LineRenderWidth) : 0) + 20);
            double canvasH = total * _lineH + 4;

            // Resizing the surface changes the scroll extent, which lets the ScrollViewer reach
            // every line.
            RenderSurface.Width = canvasW;
            RenderSurface.Height = canvasH;

            dc.DrawRectangle(GetBrush("Background"), null, new Rect(0, 0, canvasW, canvasH));
            dc.DrawRectangle(GetBrush("LineNumberBackground"), null, new Rect(0, 0, GutterWidth, canvasH));

            // With _lineH 20, offset 95 and viewport height 200, firstVisible is 4 and lastVisible
            // is min(total - 1, 14 + 1). The extra row covers a line that is only partly visible.
            int firstVisible = Math.Max(0, (int)(vy / _lineH));
            int lastVisible = Math.Min(total - 1, (int)((vy + vh) / _lineH) + 1);

            if (_currentLineHighlight >= firstVisible && _currentLineHighlight <= lastVisible)
            {
                // The 1-based _currentLineHighlight becomes a row index by subtracting one.
                double cy = (_currentLineHighlight - 1) * _lineH;
                dc.DrawRectangle(GetBrush("CurrentLine"), null, new Rect(GutterWidth, cy, canvasW - GutterWidth, _lineH));
            }

            var tokens = GetHighlightTokens();

            for (int li = firstVisible; li <= lastVisible; li++)
            {
                double y = li * _lineH;
                string line = _lines[li];

                // A breakpoint dot wins over the current-line arrow, which wins over the line
                // number. The mark is right-aligned 10 px inside the gutter edge.
                bool hasBp = _breakpoints.ContainsKey(li + 1);
                bool isCurrent = (li + 1) == _currentLineHighlight;
                string gutterText = hasBp ? "●" : isCurrent ? "▶" : (li + 1).ToString();
                var numBrush = hasBp ? GetBrush("Breakpoint") : isCurrent ? GetBrush("Text") : GetBrush("LineNumberText");
                var gutterFt = new FormattedText(gutterText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, EditorTypeface, 12, numBrush, dpi);
                dc.DrawText(gutterFt, new Point(GutterWidth - gutterFt.Width - 10, y));

                // (-1, -1) means this row is not selected. The band is drawn before the text so
                // the characters paint on top of it.
                var (selStart, selEnd) = GetLineSelection(li);
                if (selStart >= 0)
                {
                    double selBeginX = GutterWidth + TextPad + ColumnToX(li, selStart);
                    double selEndX = GutterWidth + TextPad + ColumnToX(li, selEnd);
                    dc.DrawRectangle(GetBrush("Selection"), null, new Rect(selBeginX, li * _lineH, selEndX - selBeginX, _lineH));
                }

                if (line.Length > 0)
                {
                    // Tokens are matched only by StartLine, so a token is painted only on the line
                    // where it starts. Gaps between tokens use the plain text brush.
                    var lineTokens = tokens?.Where(t => t.StartLine == li).OrderBy(t => t.StartColumn).ToList();
                    double xPos = GutterWidth + TextPad;
                    int prev = 0;

                    if (lineTokens != null && lineTokens.Count > 0)
                    {
                        foreach (var tok in lineTokens)
                        {
                            if (tok.StartColumn > prev)
                                RenderTextSegment(dc, line, prev, tok.StartColumn - prev, ref xPos, y, dpi, null);

                            int end = tok.StartColumn + tok.Length;
                            // The length is cut at the line end. For example, a token at column 8
                            // of length 5 on a 10-character line draws 2 characters, and the
                            // following prev check then skips the trailing segment.
                            RenderTextSegment(dc, line, tok.StartColumn, tok.Length - Math.Max(0, (tok.StartColumn + tok.Length) - line.Length), ref xPos, y, dpi, tok.Type);

                            prev = end;
                        }
                    }

                    // Draws the plain text after the last token, or the whole line when it has no
                    // tokens.
                    if (prev < line.Length)
                        RenderTextSegment(dc, line, prev, line.Length - prev, ref xPos, y, dpi, null);
                }
            }

            // The caret appears only in the visible blink phase while the control has focus. It is
            // 2 px wide and 4 px shorter than a row.
            if (_caretVisible && IsFocused)
            {
                double cx = GutterWidth + TextPad + ColumnToX(_caretLine, _caretColumn);
                double cy = _caretLine * _lineH;
                dc.DrawRectangle(Brushes.White, null, new Rect(cx, cy, 2, _lineH - 4));
            }
        }

        /// <summary>
        /// Draws characters [start, start + len), clipped to the line. A tab only moves x; each run
        /// of non-tab characters becomes one FormattedText. x is passed by ref so consecutive calls
        /// for one line continue where the last one stopped.
        /// </summary>
        private void RenderTextSegment(DrawingContext dc, string line, int start, int len, ref double x, double y, double dpi, HighlightTokenType? tokenType)
        {
            int end = Math.Min(start + len, line.Length);

            for (int i = start; i < end; i++)
            {
                char ch = line[i];
                if (ch == '\t')
                {
                    x += _charW * TabWidth;
                    continue;
                }

                int segStart = i;
                while (i < end && line[i] != '\t') i++;
                // The inner while loop has moved i to the tab or segment end that stopped the run.
                // The i-- below undoes the for-loop increment so that character is examined next.
                // For "ab\tc" the run "ab" ends with i = 2, i-- makes it 1, and the loop then
                // reaches the tab.
                int segLen = Math.Min(i, end) - segStart;

                if (segLen > 0)
                {
                    // A typed token gets a new brush from the theme's syntax colour for every run.
                    // Untyped text uses the theme's "Text" brush.
                    Brush brush = tokenType.HasValue
                        ? new SolidColorBrush(VisualThemeManager.GetSyntaxColor(tokenType.Value))
                        : GetBrush("Text");

                    var ft = new FormattedText(line.Substring(segStart, segLen), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, EditorTypeface, EditorFontSizeVal, brush, dpi);
                    dc.DrawText(ft, new Point(x, y));
                    // Advancing by segLen * _charW matches ColumnToX, so the caret and selection
                    // line up with the drawn glyphs.
                    x += segLen * _charW;
                }

                i--;
            }
        }

        /// <summary>
        /// Orders the two ends, then gives this row's selected column span. For a selection from
        /// (2,5) to (4,3): row 2 gets (5, length), row 3 gets (0, length) and row 4 gets (0, 3).
        /// Line breaks are not part of any span.
        /// </summary>
        private (int start, int end) GetLineSelection(int lineIdx)
        {
            if (!_hasSelection) return (-1, -1);

            int startLine = _selStartLine, startCol = _selStartCol;
            int endLine = _selEndLine, endCol = _selEndCol;

            if (startLine > endLine || (startLine == endLine && startCol > endCol))
                (startLine, startCol, endLine, endCol) = (endLine, endCol, startLine, startCol);

            if (lineIdx < startLine || lineIdx > endLine) return (-1, -1);

            if (lineIdx == startLine && lineIdx == endLine) return (startCol, endCol);
            if (lineIdx == startLine) return (startCol, _lines[startLine].Length);
            if (lineIdx == endLine) return (0, endCol);

            return (0, _lines[lineIdx].Length);
        }

        /// <summary>
        /// Re-runs the highlighter on the whole joined text only when the cache was cleared or the
        /// line count changed. Otherwise every paint reuses the same list.
        /// </summary>
        private List<HighlightToken> GetHighlightTokens()
        {
            if (_cachedTokens == null || _cachedLineCount != _lines.Count)
            {
                _cachedTokens = _highlighter.HighlightCode(SourceCode);
                _cachedLineCount = _lines.Count;
            }
            return _cachedTokens;
        }

        private void StartCaretBlink()
        {
            // The old timer is stopped before it is replaced, so only one timer toggles
            // _caretVisible. The period is 530 ms.
            _caretTimer?.Stop();
            _caretTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(530), DispatcherPriority.Normal, (_, _) =>
            {
                _caretVisible = !_caretVisible;
                InvalidateCanvas();
            }, Dispatcher);
            _caretTimer.Start();
        }

        /// <summary>
        /// Clamps both values into the text. For example (99, 50) on a 3-line document whose last
        /// line has 7 characters becomes (2, 7). It resets the remembered X, shows the caret and
        /// restarts the timer so the caret stays solid while moving, then scrolls it into view.
        /// </summary>
        private void MoveCaret(int line, int col)
        {
            line = Math.Clamp(line, 0, _lines.Count - 1);
            col = Math.Clamp(col, 0, _lines[line].Length);
            _caretLine = line;
            _caretColumn = col;
            _caretDesiredX = -1;
            _caretVisible = true;
            _caretTimer?.Stop();
            _caretTimer?.Start();
            ScrollIntoView();
            InvalidateCanvas();
        }

        /// <summary>
        /// Keeps the caret at least 10 px inside the left edge, 30 px inside the right edge and 10
        /// px above the bottom. When moving left, it scrolls so the caret sits 20 px from the left
        /// edge.
        /// </summary>
        private void ScrollIntoView()
        {
            if (ScrollViewer == null)
                return;

            double cx = GutterWidth + TextPad + ColumnToX(_caretLine, _caretColumn);
            double cy = _caretLine * _lineH;

            if (cx < ScrollViewer.HorizontalOffset + 10)
                ScrollViewer.ScrollToHorizontalOffset(Math.Max(0, cx - 20));
            else if (cx > ScrollViewer.HorizontalOffset + ScrollViewer.ViewportWidth - 30)
                ScrollViewer.ScrollToHorizontalOffset(cx - ScrollViewer.ViewportWidth + 30);

            if (cy < ScrollViewer.VerticalOffset)
                ScrollViewer.ScrollToVerticalOffset(cy);
            else if (cy + _lineH > ScrollViewer.VerticalOffset + ScrollViewer.ViewportHeight - 10)
                ScrollViewer.ScrollToVerticalOffset(cy + _lineH - ScrollViewer.ViewportHeight + 10);
        }

        /// <summary>
        /// Starts a collapsed selection at one point. ExtendSelection then moves only its end.
        /// </summary>
        private void BeginSelection(int line, int col)
        {
            _hasSelection = true;
            _selStartLine = _selEndLine = line;
            _selStartCol = _selEndCol = col;
        }

        private void ExtendSelection(int line, int col)
        {
            _selEndLine = line;
            _selEndCol = col;
        }

        /// <summary>
        /// Only the flag is cleared. The old coordinates stay in place until the next
        /// BeginSelection or ExtendOrBeginSelection overwrites them.
        /// </summary>
        private void ClearSelection()
        {
            _hasSelection = false;
        }

        /// <summary>
        /// Returns "" without a selection. Otherwise it orders the ends and joins the pieces with
        /// '\n'. For ["abc","def","ghi"] selected from (0,1) to (2,2) it returns "bc\ndef\ngh".
        /// </summary>
        private string GetSelectedText()
        {
            if (!_hasSelection) return "";
            int startLine = _selStartLine;
            int startCol = _selStartCol;
            int endLine = _selEndLine;
            int endCol = _selEndCol;

            if (startLine > endLine || (startLine == endLine && startCol > endCol))
                (startLine, startCol, endLine, endCol) = (endLine, endCol, startLine, startCol);

            if (startLine == endLine)
                return _lines[startLine][startCol..endCol];

            var sb = new List<string>();
            sb.Add(_lines[startLine][startCol..]);
            for (int l = startLine + 1; l < endLine; l++)
                sb.Add(_lines[l]);
            sb.Add(_lines[endLine][..endCol]);
            return string.Join("\n", sb);
        }

        /// <summary>
        /// Removes the ordered range and leaves the caret at its start. For ["abc","def","ghi"]
        /// from (0,1) to (2,2), head "a" and tail "i" merge into ["ai"]. It neither repaints nor
        /// raises events, so callers do both.
        /// </summary>
        private void DeleteSelection()
        {
            if (!_hasSelection) return;
            int startLine = _selStartLine, startCol = _selStartCol;
            int endLine = _selEndLine, endCol = _selEndCol;

            if (startLine > endLine || (startLine == endLine && startCol > endCol))
                (startLine, startCol, endLine, endCol) = (endLine, endCol, startLine, startCol);

            if (startLine == endLine)
            {
                _lines[startLine] = _lines[startLine].Remove(startCol, endCol - startCol);
            }
            else
            {
                string keptHead = _lines[startLine][..startCol];
                string keptTail = _lines[endLine][endCol..];
                _lines.RemoveRange(startLine + 1, endLine - startLine);
                _lines[startLine] = keptHead + keptTail;
            }
            _caretLine = startLine;
            _caretColumn = startCol;
            ClearSelection();
            _cachedTokens = null;
        }

        /// <summary>
        /// The text goes into the current line unchanged, with no split on newlines. Multi-line
        /// text goes through PasteText or PerformTextInput instead.
        /// </summary>
        private void InsertText(string text)
        {
            if (_hasSelection) DeleteSelection();
            string line = _lines[_caretLine];
            _lines[_caretLine] = line.Insert(_caretColumn, text);
            _caretColumn += text.Length;
            _cachedTokens = null;
            InvalidateCanvas();
            FireTextChanged();
        }

        /// <summary>
        /// Splits the current line at the caret and moves to column 0 of the new line. No
        /// indentation is carried over.
        /// </summary>
        private void InsertNewLine()
        {
            if (_hasSelection) DeleteSelection();
            string line = _lines[_caretLine];
            string head = line[.._caretColumn];
            string tail = line[_caretColumn..];

            _lines[_caretLine] = head;
            _lines.Insert(_caretLine + 1, tail);
            _caretLine++;
            int indent = 0;
            _caretColumn = indent;
            _cachedTokens = null;
            InvalidateCanvas();
            FireTextChanged();
        }

        /// <summary>
        /// At column 0 the line joins the previous one and the caret lands at the old end of that
        /// line. For example "ab","cd" with the caret at (1,0) becomes "abcd" with the caret at
        /// (0,2). At the document start nothing happens.
        /// </summary>
        private void DoBackspace()
        {
            if (_hasSelection) { DeleteSelection(); _cachedTokens = null; InvalidateCanvas(); FireTextChanged(); return; }
            if (_caretColumn == 0 && _caretLine == 0) return;

            if (_caretColumn == 0)
            {
                int prevLen = _lines[_caretLine - 1].Length;
                _lines[_caretLine - 1] += _lines[_caretLine];
                _lines.RemoveAt(_caretLine);
                _caretLine--;
                _caretColumn = prevLen;
            }
            else
            {
                _lines[_caretLine] = _lines[_caretLine].Remove(_caretColumn - 1, 1);
                _caretColumn--;
            }
            _cachedTokens = null;
            InvalidateCanvas();
            FireTextChanged();
        }

        /// <summary>
        /// Removes the character after the caret, or joins the next line when the caret is at a
        /// line end. At the end of the last line the text stays the same, though the repaint and
        /// change events still run.
        /// </summary>
        private void DoDelete()
        {
            if (_hasSelection) { DeleteSelection(); _cachedTokens = null; InvalidateCanvas(); FireTextChanged(); return; }
            string line = _lines[_caretLine];
            if (_caretColumn < line.Length)
            {
                _lines[_caretLine] = line.Remove(_caretColumn, 1);
            }
            else if (_caretLine < _lines.Count - 1)
            {
                _lines[_caretLine] += _lines[_caretLine + 1];
                _lines.RemoveAt(_caretLine + 1);
            }
            _cachedTokens = null;
            InvalidateCanvas();
            FireTextChanged();
        }

        /// <summary>
        /// With a selection, every line it touches gets a leading tab, and the caret and both
        /// selection columns shift right by one. Without a selection a single tab is inserted.
        /// </summary>
        private void DoTab()
        {
            if (_hasSelection)
            {
                int startLine = Math.Min(_selStartLine, _selEndLine);
                int endLine = Math.Max(_selStartLine, _selEndLine);
                for (int l = startLine; l <= endLine; l++)
                    _lines[l] = "\t" + _lines[l];

                MoveCaret(_caretLine, _caretColumn + 1);
                _selStartCol++; _selEndCol++;
                _cachedTokens = null;
                InvalidateCanvas();
                FireTextChanged();
                return;
            }
            InsertText("\t");
        }

        /// <summary>
        /// Removes at most one leading tab per line. Columns already at 0 are not lowered.
        /// </summary>
        private void DoUntab()
        {
            if (_hasSelection)
            {
                int startLine = Math.Min(_selStartLine, _selEndLine);
                int endLine = Math.Max(_selStartLine, _selEndLine);
                for (int l = startLine; l <= endLine; l++)
                {
                    if (_lines[l].StartsWith('\t'))
                        _lines[l] = _lines[l][1..];
                }
                if (_caretColumn > 0) MoveCaret(_caretLine, _caretColumn - 1);
                if (_selStartCol > 0) _selStartCol--;
                if (_selEndCol > 0) _selEndCol--;
                _cachedTokens = null;
                InvalidateCanvas();
                FireTextChanged();
                return;
            }
            if (_lines[_caretLine].StartsWith('\t'))
            {
                _lines[_caretLine] = _lines[_caretLine][1..];
                if (_caretColumn > 0) _caretColumn--;
                _cachedTokens = null;
                InvalidateCanvas();
                FireTextChanged();
            }
        }

        /// <summary>
        /// Re-analyses the whole text on each call, then looks up completions for the word before
        /// the caret. Ctrl+Space passes forceAll so the dropdown opens even with no results. Its
        /// position is the caret in surface coordinates.
        /// </summary>
        private void ShowCompletions(bool forceAll)
        {
            string code = SourceCode;
            _completionService.AnalyzeCode(code);

            string current = GetCurrentWord();
            CompletionContext context = CompletionContext.All;

            var completions = _completionService.GetCompletions(current, context);
            if (completions.Count == 0 && !forceAll) return;

            double vx = GutterWidth + TextPad + ColumnToX(_caretLine, _caretColumn);
            double vy = _caretLine * _lineH;

            CompletionDropdown.ShowCompletions(completions, (int)vx, (int)vy);
            _completionActive = true;
        }

        /// <summary>
        /// Called after a '.' is typed, with the identifier in front of it. Nothing opens when no
        /// members are returned.
        /// </summary>
        private void ShowMemberCompletions(string objectName)
        {
            _completionService.AnalyzeCode(SourceCode);
            var completions = _completionService.GetMemberAccessCompletions(objectName);
            if (completions.Count == 0) return;

            double vx = GutterWidth + TextPad + ColumnToX(_caretLine, _caretColumn);
            double vy = _caretLine * _lineH;

            CompletionDropdown.ShowCompletions(completions, (int)vx, (int)vy);
            _completionActive = true;
        }

        /// <summary>
        /// Scans left from the caret over letters, digits and underscores. For "foo.ba" with the
        /// caret at the end it returns "ba".
        /// </summary>
        private string GetCurrentWord()
        {
            if (_caretLine >= _lines.Count || _caretLine < 0) return "";
            string line = _lines[_caretLine];
            int col = Math.Min(_caretColumn, line.Length);
            int start = col;
            while (start > 0 && (char.IsLetterOrDigit(line[start - 1]) || line[start - 1] == '_')) start--;
            return line[start..col];
        }

        /// <summary>
        /// Replaces the partial word before the caret with the chosen item's InsertText. InsertText
        /// then repaints and raises the change events.
        /// </summary>
        private void OnCompletionItemSelected(object sender, CompletionItemUI item)
        {
            if (item == null) return;
            string line = _lines[_caretLine];
            int col = Math.Min(_caretColumn, line.Length);
            int start = col;
            while (start > 0 && (char.IsLetterOrDigit(line[start - 1]) || line[start - 1] == '_')) start--;
            if (start < col)
            {
                _lines[_caretLine] = line.Remove(start, col - start);
                _caretColumn = start;
            }
            InsertText(item.InsertText);
            _completionActive = false;
        }

        private void OnCompletionCancelled(object sender, EventArgs e) => _completionActive = false;

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Both flags test for exact equality, so a combination such as Ctrl+Shift sets neither
            // of them.
            bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
            bool shift = Keyboard.Modifiers == ModifierKeys.Shift;

            // While the dropdown is open, navigation, Return, Escape and Tab return unhandled so
            // the dropdown can act on them. Any other key closes it and is then processed as
            // usual.
            if (_completionActive && CompletionDropdown.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Return || e.Key == Key.Escape || e.Key == Key.Tab)
                    return;
                CompletionDropdown.Hide();
                _completionActive = false;
            }

            // Keys not matched here fall through unhandled, so printable characters arrive later
            // through OnTextInput.
            if (e.Key == Key.Space && ctrl)
            {
                ShowCompletions(true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.A && ctrl)
            {
                _hasSelection = true;
                _selStartLine = 0; _selStartCol = 0;
                _selEndLine = _lines.Count - 1; _selEndCol = _lines[^1].Length;
                InvalidateCanvas();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.C && ctrl) { CopySel(); e.Handled = true; return; }
            if (e.Key == Key.X && ctrl) { CutSel(); e.Handled = true; return; }
            if (e.Key == Key.V && ctrl) { PasteText(); e.Handled = true; return; }

            if (e.Key == Key.Tab && shift) { DoUntab(); e.Handled = true; return; }
            if (e.Key == Key.Tab && !shift) { DoTab(); e.Handled = true; return; }

            if (e.Key == Key.Return) { InsertNewLine(); e.Handled = true; return; }
            if (e.Key == Key.Back) { DoBackspace(); e.Handled = true; return; }
            if (e.Key == Key.Delete) { DoDelete(); e.Handled = true; return; }

            if (e.Key == Key.Left) { MoveCaretHorizontal(-1, shift); e.Handled = true; return; }
            if (e.Key == Key.Right) { MoveCaretHorizontal(1, shift); e.Handled = true; return; }
            if (e.Key == Key.Up) { MoveCaretVertical(-1, shift); e.Handled = true; return; }
            if (e.Key == Key.Down) { MoveCaretVertical(1, shift); e.Handled = true; return; }
            if (e.Key == Key.Home)
            {
                // Ctrl+Home goes to the first line. Shift extends from the selection anchor, or
                // starts a selection at the new caret position when none exists.
                int targetLine = ctrl ? 0 : _caretLine;
                MoveCaret(targetLine, 0);
                if (shift)
                    ExtendOrBeginSelection();
                else
                    ClearSelection();
                InvalidateCanvas();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.End)
            {
                int targetLine = ctrl ? _lines.Count - 1 : _caretLine;
                MoveCaret(targetLine, _lines[targetLine].Length);
                if (shift)
                    ExtendOrBeginSelection();
                else
                    ClearSelection();
                InvalidateCanvas();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                ClearSelection();
                InvalidateCanvas();
                e.Handled = true;
                return;
            }
        }

        private void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            string input = e.Text;
            if (input.Length == 0) return;
            // Single characters below 32, such as backspace, tab and carriage return, are dropped
            // because OnPreviewKeyDown handles those keys.
            if (input.Length == 1 && input[0] < 32) return;

            if (_hasSelection) DeleteSelection();
            InsertText(input);
            e.Handled = true;

            // Typing '.' asks for member completions on the identifier just before the dot.
            if (input.Length == 1 && input[0] == '.')
            {
                string objectName = GetWordBeforeCaret();
                if (!string.IsNullOrEmpty(objectName))
                    ShowMemberCompletions(objectName);
            }
        }

        /// <summary>
        /// Skips the character just before the caret (the typed dot), then scans left over
        /// identifier characters. For "obj." with the caret at 4, the scan starts at 2, stops at
        /// -1, and returns line[0..3] = "obj".
        /// </summary>
        private string GetWordBeforeCaret()
        {
            if (_caretLine >= _lines.Count || _caretLine < 0) return "";
            string line = _lines[_caretLine];
            int col = Math.Min(_caretColumn, line.Length);
            int start = col - 2;
            while (start >= 0 && (char.IsLetterOrDigit(line[start]) || line[start] == '_')) start--;
            start++;
            return start < col - 1 ? line[start..(col - 1)] : "";
        }

        private void CopySel()
        {
            string text = GetSelectedText();
            // The clipboard is written only when the selection is non-empty.
            if (text.Length > 0) Clipboard.SetText(text);
        }

        /// <summary>
        /// The keyboard Ctrl+X path. Unlike the public Cut, it pushes no undo snapshot.
        /// </summary>
        private void CutSel()
        {
            string text = GetSelectedText();
            if (text.Length > 0)
            {
                Clipboard.SetText(text);
                DeleteSelection();
                _cachedTokens = null;
                InvalidateCanvas();
                FireTextChanged();
            }
        }

        /// <summary>
        /// CR LF and lone CR are both turned into LF. For multi-line text, the first part joins the
        /// text before the caret, middle parts become new lines, and the last part is followed by
        /// the old tail. For example, line "xy" with the caret at 1 and clipboard "A\nB\nC" gives
        /// "xA","B","Cy" with the caret at (2,1).
        /// </summary>
        private void PasteText()
        {
            if (!Clipboard.ContainsText()) return;
            string text = Clipboard.GetText().Replace("\r\n", "\n").Replace('\r', '\n');
            if (_hasSelection) DeleteSelection();

            var lines = text.Split('\n');
            if (lines.Length == 1)
            {
                InsertText(text);
            }
            else
            {
                string head = lines[0];
                string tail = lines[^1];
                string line = _lines[_caretLine];
                string currentHead = line[.._caretColumn];
                string currentTail = line[_caretColumn..];

                _lines[_caretLine] = currentHead + head;
                for (int i = 1; i < lines.Length - 1; i++)
                    _lines.Insert(_caretLine + i, lines[i]);
                _lines.Insert(_caretLine + lines.Length - 1, tail + currentTail);

                _caretLine += lines.Length - 1;
                _caretColumn = tail.Length;
            }
            _cachedTokens = null;
            InvalidateCanvas();
            FireTextChanged();
        }

        /// <summary>
        /// Crosses line boundaries: Left at column 0 goes to the end of the previous line, and
        /// Right at a line end goes to column 0 of the next line. At the document edges the column
        /// is clamped.
        /// </summary>
        private void MoveCaretHorizontal(int delta, bool extendSelection)
        {
            int newCol = _caretColumn + delta;
            int newLine = _caretLine;

            if (newCol < 0 && _caretLine > 0) { newLine--; newCol = _lines[newLine].Length; }
            else if (newCol > _lines[_caretLine].Length && _caretLine < _lines.Count - 1) { newLine++; newCol = 0; }
            else newCol = Math.Clamp(newCol, 0, _lines[newLine].Length);

            _caretDesiredX = -1;
            MoveCaret(newLine, newCol);
            if (extendSelection) ExtendOrBeginSelection();
            else ClearSelection();
            InvalidateCanvas();
        }

        /// <summary>
        /// Updates the caret fields directly instead of calling MoveCaret, so the remembered X
        /// survives repeated Up/Down presses. From X 40 on a long line, a 2-character line puts the
        /// caret at column 2, and the next long line returns to X 40.
        /// </summary>
        private void MoveCaretVertical(int delta, bool extendSelection)
        {
            int newLine = Math.Clamp(_caretLine + delta, 0, _lines.Count - 1);
            if (_caretDesiredX < 0) _caretDesiredX = (int)ColumnToX(_caretLine, _caretColumn);
            var (col, _) = XToColumn(newLine, _caretDesiredX);
            _caretLine = newLine;
            _caretColumn = Math.Clamp(col, 0, _lines[newLine].Length);
            _caretVisible = true;
            ScrollIntoView();
            if (extendSelection) ExtendOrBeginSelection();
            else ClearSelection();
            InvalidateCanvas();
        }

        /// <summary>
        /// If no selection exists, the anchor is set at the current caret; the end then always
        /// follows the caret.
        /// </summary>
        private void ExtendOrBeginSelection()
        {
            if (!_hasSelection) { _hasSelection = true; _selStartLine = _selEndLine = _caretLine; _selStartCol = _selEndCol = _caretColumn; }
            _selEndLine = _caretLine;
            _selEndCol = _caretColumn;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            // The position is taken relative to RenderSurface, so it already includes the scroll
            // offset, and rows map straight to line indices.
            var pos = e.GetPosition(RenderSurface);
            int lineIdx = Math.Clamp((int)(pos.Y / _lineH), 0, _lines.Count - 1);

            if (pos.X < GutterWidth)
            {
                // A gutter click toggles the breakpoint on the 1-based line under the pointer and
                // does not move the caret.
                ToggleBreakpoint(lineIdx + 1);
                e.Handled = true;
                return;
            }

            double vX = pos.X - GutterWidth - TextPad;
            var (col, _) = XToColumn(lineIdx, Math.Max(0, vX));

            _isSelecting = true;
            MoveCaret(lineIdx, col);
            BeginSelection(lineIdx, col);
            InvalidateCanvas();
            // Capturing the mouse keeps OnMouseMove receiving drag events when the pointer leaves
            // the control.
            Mouse.Capture(this);
            e.Handled = true;
        }

        /// <summary>
        /// Runs only while a drag is in progress. It sets the caret fields directly, so the blink
        /// timer is not restarted during the drag.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isSelecting) return;
            var pos = e.GetPosition(RenderSurface);
            int lineIdx = Math.Clamp((int)(pos.Y / _lineH), 0, _lines.Count - 1);
            double vX = pos.X - GutterWidth - TextPad;
            var (col, _) = XToColumn(lineIdx, Math.Max(0, vX));

            _caretLine = lineIdx;
            _caretColumn = Math.Clamp(col, 0, _lines[lineIdx].Length);
            ExtendSelection(lineIdx, _caretColumn);
            ScrollIntoView();
            InvalidateCanvas();
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _isSelecting = false;
            Mouse.Capture(null);
        }

        /// <summary>
        /// Numbers below 1 are ignored. BreakpointToggled fires even when the state did not change,
        /// while ClearAllBreakpoints raises no event.
        /// </summary>
        public void SetBreakpoint(int line) { if (line < 1) return; _breakpoints[line] = true; InvalidateCanvas(); BreakpointToggled?.Invoke(this, line); }
        public void ClearBreakpoint(int line) { if (line < 1) return; _breakpoints.Remove(line); InvalidateCanvas(); BreakpointToggled?.Invoke(this, line); }
        public void ToggleBreakpoint(int line)
        {
            if (line < 1) return;
            if (_breakpoints.ContainsKey(line)) _breakpoints.Remove(line);
            else _breakpoints[line] = true;
            InvalidateCanvas(); BreakpointToggled?.Invoke(this, line);
        }
        public void ClearAllBreakpoints() { _breakpoints.Clear(); InvalidateCanvas(); }
        /// <summary>
        /// Takes a 1-based line. A value outside the visible rows draws no band.
        /// </summary>
        public void SetCurrentLine(int line) { _currentLineHighlight = line; InvalidateCanvas(); }
        /// <summary>
        /// Returns a view over the dictionary keys rather than a sorted list.
        /// </summary>
        public IEnumerable<int> GetBreakpoints() => _breakpoints.Keys;

        public string Text
        {
            get => SourceCode;
            set => SourceCode = value;
        }

        /// <summary>
        /// Takes and returns 1-based values. The setter clamps to the existing lines and pulls the
        /// column back to the new line's length, without repainting or scrolling.
        /// </summary>
        public int CaretLine
        {
            get => _caretLine + 1;
            set { _caretLine = Math.Clamp(value - 1, 0, _lines.Count - 1); _caretColumn = Math.Min(_caretColumn, _lines[_caretLine].Length); }
        }

        public int CaretColumn
        {
            get => _caretColumn + 1;
            set { _caretColumn = Math.Clamp(value - 1, 0, _lines[_caretLine].Length); }
        }

        /// <summary>
        /// Each earlier line counts its length plus 1 for '\n'. For ["ab","cde"] with the caret at
        /// (1,2) the offset is 3 + 2 = 5. The setter walks the lines the same way, so offset 3 maps
        /// back to (1,0).
        /// </summary>
        public int CaretOffset
        {
            get
            {
                int offset = 0;
                for (int i = 0; i < _caretLine && i < _lines.Count; i++)
                    offset += _lines[i].Length + 1;
                return offset + Math.Min(_caretColumn, _lines[_caretLine].Length);
            }
            set
            {
                int remaining = Math.Clamp(value, 0, SourceCode.Length);
                _caretLine = 0;
                _caretColumn = 0;
                for (int i = 0; i < _lines.Count; i++)
                {
                    int lineTotal = _lines[i].Length + 1;
                    if (remaining < lineTotal) { _caretColumn = remaining; break; }
                    remaining -= lineTotal;
                    _caretLine++;
                }
                _caretColumn = Math.Clamp(_caretColumn, 0, _lines[_caretLine].Length);
                InvalidateCanvas();
            }
        }

        public int LineCount => _lines.Count;

        public string GetLineText(int lineNumber)
        {
            // Takes a 1-based line number and returns "" when it is out of range.
            int idx = lineNumber - 1;
            return idx >= 0 && idx < _lines.Count ? _lines[idx] : "";
        }

        /// <summary>
        /// Moves the caret to the start of the 1-based line and scrolls to it.
        /// </summary>
        public void ScrollToLine(int line)
        {
            _caretLine = Math.Clamp(line - 1, 0, _lines.Count - 1);
            _caretColumn = 0;
            ScrollIntoView();
            InvalidateCanvas();
        }

        private void PushUndo()
        {
            _undoStack.Push(SourceCode);
            _redoStack.Clear();
        }

        /// <summary>
        /// Moves the current text to the redo stack and restores the last snapshot. The SourceCode
        /// setter puts the caret at (0,0) and clears the selection; no change event is raised.
        /// </summary>
        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            _redoStack.Push(SourceCode);
            string state = _undoStack.Pop();
            SourceCode = state;
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(SourceCode);
            string state = _redoStack.Pop();
            SourceCode = state;
        }

        /// <summary>
        /// Public variant of CutSel that records an undo snapshot before changing anything.
        /// </summary>
        public void Cut()
        {
            string text = GetSelectedText();
            if (text.Length > 0)
            {
                PushUndo();
                Clipboard.SetText(text);
                DeleteSelection();
                _cachedTokens = null;
                InvalidateCanvas();
                FireTextChanged();
            }
        }

        public void Copy()
        {
            string text = GetSelectedText();
            if (text.Length > 0) Clipboard.SetText(text);
        }

        public void Paste()
        {
            // The snapshot is taken before PasteText reads the clipboard.
            PushUndo();
            PasteText();
        }

        /// <summary>
        /// Anchors the selection at (0,0) and ends it after the last line's final character. The
        /// caret does not move.
        /// </summary>
        public void SelectAll()
        {
            _hasSelection = true;
            _selStartLine = 0; _selStartCol = 0;
            _selEndLine = _lines.Count - 1; _selEndCol = _lines[^1].Length;
            InvalidateCanvas();
        }

        /// <summary>
        /// Records an undo snapshot, then inserts the text like PasteText, splitting it into lines
        /// and keeping the old tail after the last part.
        /// </summary>
        public void PerformTextInput(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            PushUndo();
            if (_hasSelection) DeleteSelection();

            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n');

            if (lines.Length == 1)
            {
                InsertText(normalized);
            }
            else
            {
                string currentLine = _lines[_caretLine];
                string head = currentLine[.._caretColumn];
                string tail = currentLine[_caretColumn..];

                _lines[_caretLine] = head + lines[0];
                for (int i = 1; i < lines.Length - 1; i++)
                    _lines.Insert(_caretLine + i, lines[i]);
                _lines.Insert(_caretLine + lines.Length - 1, lines[^1] + tail);

                _caretLine += lines.Length - 1;
                _caretColumn = lines[^1].Length;
            }
            _cachedTokens = null;
            ClearSelection();
            InvalidateCanvas();
            FireTextChanged();
        }

        public void Redraw() => InvalidateCanvas();

        public event EventHandler TextChanged;

        /// <summary>
        /// Joins the whole text once per edit and raises CodeChanged with it, followed by
        /// TextChanged.
        /// </summary>
        private void FireTextChanged()
        {
            string text = SourceCode;
            CodeChanged?.Invoke(this, text);
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Plain storage. Colours drawn by RenderEditorContent come from _highlighter instead.
        /// </summary>
        public object SyntaxHighlighting { get; set; }
        public EditorTextArea TextArea { get; }
        public EditorDocument Document { get; }

        /// <summary>
        /// Builds a new brush from the theme colour on each call. Freeze makes it immutable, which
        /// WPF can render without change tracking.
        /// </summary>
        private static Brush GetBrush(string name)
        {
            var brush = new SolidColorBrush(VisualThemeManager.GetColor(name));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Forwards Line and Column to the editor's 1-based caret properties. PositionChanged fires
        /// only through RaisePositionChanged.
        /// </summary>
        public sealed class EditorCaret
        {
            private readonly EnhancedCodeEditor _editor;

            public EditorCaret(EnhancedCodeEditor editor) => _editor = editor;
            public int Line { get => _editor.CaretLine; set => _editor.CaretLine = value; }
            public int Column { get => _editor.CaretColumn; set => _editor.CaretColumn = value; }
            public event EventHandler PositionChanged;
            internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
            public void BringCaretToView() => _editor.ScrollIntoView();
        }

        public sealed class EditorTextView
        {
            private readonly EnhancedCodeEditor _editor;
            /// <summary>
            /// A plain untyped list. RenderEditorContent does not read it.
            /// </summary>
            public IList LineTransformers { get; } = new ArrayList();
            public EditorTextView(EnhancedCodeEditor editor) => _editor = editor;
            public void Redraw() => _editor.InvalidateCanvas();
        }

        /// <summary>
        /// Groups the caret and text-view wrappers. PerformTextInput forwards to the editor's
        /// undo-recording insert.
        /// </summary>
        public sealed class EditorTextArea
        {
            private readonly EnhancedCodeEditor _editor;

            public EditorTextArea(EnhancedCodeEditor editor)
            {
                _editor = editor;
                Caret = new EditorCaret(editor);
                TextView = new EditorTextView(editor);
            }

            public EditorCaret Caret { get; }
            public EditorTextView TextView { get; }
            public object IndentationStrategy { get; set; }
            public void PerformTextInput(string text) => _editor.PerformTextInput(text);
        }

        public sealed class EditorDocumentLine
        {
            public int LineNumber { get; set; }
            public int Offset { get; set; }
            public int Length { get; set; }
            /// <summary>
            /// Equals Length because no line delimiter is counted.
            /// </summary>
            public int TotalLength => Length;
        }

        public sealed class EditorDocument
        {
            private readonly EnhancedCodeEditor _editor;
            public EditorDocument(EnhancedCodeEditor editor) => _editor = editor;
            public int LineCount => _editor.LineCount;
            /// <summary>
            /// Computes the offset like CaretOffset, adding each earlier line's length plus 1. An
            /// out-of-range number gives length 0 and the offset after every existing line.
            /// </summary>
            public EditorDocumentLine GetLineByNumber(int lineNumber)
            {
                int idx = lineNumber - 1;
                string lineText = idx >= 0 && idx < _editor._lines.Count ? _editor._lines[idx] : "";
                int offset = 0;
                for (int i = 0; i < idx && i < _editor._lines.Count; i++)
                    offset += _editor._lines[i].Length + 1;
                return new EditorDocumentLine { LineNumber = lineNumber, Offset = offset, Length = lineText.Length };
            }
            public string GetText(EditorDocumentLine line)
            {
                // Looks the text up again by number, so a line object taken before an edit returns
                // the current text of that line.
                int idx = line.LineNumber - 1;
                return idx >= 0 && idx < _editor._lines.Count ? _editor._lines[idx] : "";
            }
        }

        /// <summary>
        /// A settings bag with IndentationSize defaulting to 4. The drawing code measures tabs with
        /// the TabWidth constant, not these values.
        /// </summary>
        public sealed class EditorOptions
        {
            public bool EnableHyperlinks { get; set; }
            public bool EnableEmailHyperlinks { get; set; }
            public bool ShowSpaces { get; set; }
            public bool ShowTabs { get; set; }
            public bool ConvertTabsToSpaces { get; set; }
            public int IndentationSize { get; set; } = 4;
        }
    }
}
