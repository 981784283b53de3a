/*
 * Adds DreamMaker completion popups to AvalonEdit text areas. Attach hooks text entry and key
 * presses, and each trigger re-syncs a shared analyzer with the whole document before building a
 * CompletionWindow. An ordinary trigger gathers user procs, builtins, registered type paths,
 * keywords, type keywords and snippets in that order, filters them by the word before the caret
 * with a case-insensitive prefix-or-subsequence match, and removes duplicates across sources. A
 * dot just before the caret switches to member completion, which resolves the receiver to a type
 * path and walks its parent chain in TypeRegistry. The analyzer, the last analyzed text and the
 * open-window reference are static, so every attached TextArea shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace codelanguage
{
    /// <summary>
    /// Comprehensive code completion host for DreamMaker (DM) language.
    /// Integrates with DmLiveAnalyzer for proc, type, var, and keyword completion.
    /// </summary>
    public static class DmCompletionHost
    {
        /// <summary>
        /// Attaches IntelliSense-style completion to an AvalonEdit TextArea.
        /// </summary>
        public static void Attach(TextArea textArea)
        {
            if (textArea == null) return;
            // Because the handlers are static methods, calling Attach twice on the same TextArea
            // subscribes them twice; Detach removes one subscription per call.
            textArea.TextEntered += OnTextEntered;
            textArea.KeyDown += OnKeyDown;
        }

        /// <summary>Detaches all completion event handlers from the given TextArea.</summary>
        public static void Detach(TextArea textArea)
        {
            if (textArea == null) return;
            textArea.TextEntered -= OnTextEntered;
            textArea.KeyDown -= OnKeyDown;
        }

        /// <summary>
        /// Updates the analyzer source text. Call this whenever the document changes
        /// (typically from an AvalonEdit TextChanged handler) so completions stay current.
        /// </summary>
        public static void UpdateSource(string source)
        {
            // Plain string equality against the last analyzed text, so the analyzer reruns only
            // when the document text actually differs.
            if (source == _lastSource) return;
            _lastSource = source;
            _lastDiagnostics = _analyzer.Analyze(source);
        }

        // ==================== Event Handlers ====================

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            var textArea = sender as TextArea;
            if (textArea == null) return;

            // Ctrl+Space: force completion window
            if (e.Key == Key.Space && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                TriggerCompletion(textArea, forceAll: true);
                // Marking the event handled keeps the space from being typed into the document.
                e.Handled = true;
            }
        }

        private static void OnTextEntered(object sender, TextCompositionEventArgs e)
        {
            var textArea = sender as TextArea;
            if (textArea == null) return;
            if (textArea.Document == null) return;

            // Only single-character input can trigger completion; empty or multi-character
            // compositions map to '\0' and are dropped on the next line.
            char typedChar = e.Text.Length == 1 ? e.Text[0] : '\0';
            if (typedChar == '\0') return;

            // Auto-trigger on letters, digits, underscore, or path separators
            if (char.IsLetterOrDigit(typedChar) || typedChar == '_' || typedChar == '/' || typedChar == '.')
            {
                // A '.' also goes through TriggerCompletion, where the dot check routes it to
                // member completion.
                TriggerCompletion(textArea);
            }
        }

        // ==================== Completion Logic ====================

        private static void TriggerCompletion(TextArea textArea, bool forceAll = false)
        {
            if (textArea.Document == null) return;

            int offset = textArea.Caret.Offset;
            // At offset 0 there is no character before the caret to inspect, so nothing is shown.
            if (offset <= 0) return;

            DocumentLine line = textArea.Document.GetLineByOffset(offset);
            string lineText = textArea.Document.GetText(line);
            int column = offset - line.Offset;

            // Keep analyzer source in sync with the document
            UpdateSource(textArea.Document.Text);

            // Check if we're in a member access context (e.g., after a dot)
            if (column > 0 && lineText.Length >= column && lineText[column - 1] == '.')
            {
                // The dot test runs before word extraction, so text typed after a dot such as
                // "usr.na" does not reach this branch; only the keystroke right after the dot
                // does.
                TriggerMemberCompletion(textArea, lineText, column, offset);
                return;
            }

            // Extract the word being typed
            string currentWord = ExtractWord(lineText, column);
            // A forced trigger with an empty word continues, and MatchesWord then accepts every
            // candidate, so Ctrl+Space on whitespace lists everything.
            if (currentWord.Length < 1 && !forceAll)
                return;

            // The window spans the whole word so accepting an item replaces it: for "/mob/Lo"
            // ending at offset 50, StartOffset is 43 and EndOffset 50.
            int startOffset = offset - currentWord.Length;
            // While a tracked window is still open no second window is created;
            // TrackCompletionWindow clears the reference when that window closes.
            if (_completionWindow != null) return;
            var completionWindow = new CompletionWindow(textArea);
            completionWindow.StartOffset = startOffset;
            completionWindow.EndOffset = offset;

            var data = completionWindow.CompletionList.CompletionData;
            // The set is shared by every source below and ignores case, so the first source to
            // claim a name wins and later sources skip it.
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. User-defined procs (from analyzer)
            var procs = _analyzer.GetUserProcs();
            foreach (var kvp in procs)
            {
                var sig = kvp.Value;
                string name = sig.Name;
                // The name is added to the set before the match test, so it is reserved even when
                // it does not match; a user proc named "del" hides the "del" keyword.
                if (added.Add(name) && MatchesWord(name, currentWord))
                {
                    string paramSummary = string.Join(", ", sig.Parameters);
                    string doc = $"{(sig.IsVerb ? "verb" : "proc")} {sig.Name}({paramSummary})";
                    if (!string.IsNullOrEmpty(sig.OwnerType))
                        doc = $"{sig.OwnerType}/{doc}";
                    data.Add(new DmCompletionData(name, sig.IsVerb ? "Verb" : "UserProc", doc, CompletionIcons.Proc, priority: 10d));
                }
            }

            // 2. Builtins
            foreach (var kvp in DmLiveAnalyzer.BuiltinSignatures)
            {
                string name = kvp.Key;
                if (added.Add(name) && MatchesWord(name, currentWord))
                {
                    var sig = kvp.Value;
                    string paramSummary = string.Join(", ", sig.Parameters);
                    string doc = $"{sig.Documentation}\nSignature: {name}({paramSummary}) → {sig.ReturnType}";
                    data.Add(new DmCompletionData(name, "Builtin", doc, CompletionIcons.Builtin, priority: 7d));
                }
            }

            // 3. Type paths from TypeRegistry
            foreach (string typePath in TypeRegistry.GetAllTypes())
            {
                // Paths are reserved in the set before matching, the same way as the procs above.
                if (!added.Add(typePath))
                    continue;
                // Stripping the leading slash lets a word such as "mob" prefix-match "/mob/living"
                // through the short form.
                string shortName = typePath.TrimStart('/');
                if (MatchesWord(typePath, currentWord) || MatchesWord(shortName, currentWord))
                {
                    data.Add(new DmCompletionData(typePath, "TypePath", $"Type path: {typePath}", CompletionIcons.TypePath, priority: 6d));
                }
            }

            // 4. DM Keywords
            foreach (string kw in Keywords)
            {
                if (added.Add(kw) && MatchesWord(kw, currentWord))
                {
                    data.Add(new DmCompletionData(kw, "Keyword", $"Keyword: {kw}", CompletionIcons.Keyword, priority: 4d));
                }
            }

            // 5. DM Type keywords
            foreach (string tk in TypeKeywords)
            {
                if (added.Add(tk) && MatchesWord(tk, currentWord))
                {
                    // Type keywords come after Keywords, so a word in both lists appears only as a
                    // Keyword.
                    data.Add(new DmCompletionData(tk, "TypeKeyword", $"Built-in type: /{tk}", CompletionIcons.TypePath, priority: 5d));
                }
            }

            // 6. DM Code snippets (shown only when typing or forced)
            if (forceAll || currentWord.Length >= 2)
            {
                // Snippets need at least two typed characters unless forced; a forced trigger
                // lists every snippet without matching.
                foreach ((string label, string snippet, string doc) snippet in Snippets)
                {
                    // The "snippet:" prefix keeps snippet labels from colliding with proc or type
                    // names already in the set.
                    string snippetKey = "snippet:" + snippet.label;
                    if (!added.Add(snippetKey))
                        continue;
                    if (forceAll || MatchesWord(snippet.label, currentWord))
                    {
                        data.Add(new DmSnippetData(snippet.label, snippet.snippet, snippet.doc, CompletionIcons.Snippet));
                    }
                }
            }

            // A forced trigger opens the window even when nothing matched.
            if (data.Count == 0 && !forceAll)
            {
                completionWindow.Close();
                return;
            }

            TrackCompletionWindow(completionWindow);
            completionWindow.Show();
        }

        /// <summary>
        /// Triggers completion after a dot (e.g., "world." or var/user.).
        /// Provides member access completion for known types.
        /// </summary>
        private static void TriggerMemberCompletion(TextArea textArea, string lineText, int column, int offset)
        {
            // Find the receiver before the dot
            int dotPos = column - 1;
            // Scans left from the character before the dot over letters, digits and underscores;
            // "/" ends the scan, so in "var/user." the receiver is "user".
            int wordStart = dotPos - 1;
            while (wordStart >= 0 && (char.IsLetterOrDigit(lineText[wordStart]) || lineText[wordStart] == '_'))
                wordStart--;
            wordStart++;
            // If the dot is the first character or follows a non-word character, the receiver is
            // empty and no window opens.
            string receiver = dotPos > wordStart ? lineText.Substring(wordStart, dotPos - wordStart) : "";

            if (string.IsNullOrEmpty(receiver))
                return;

            // Resolve receiver type from analyzer signatures
            string resolvedType = null;
            // Resolution order is the fixed names world, src, usr and client, then the analyzer's
            // declared variable type, then the first registered path ending in "/" plus the
            // receiver.
            if (receiver == "world") resolvedType = "/world";
            else if (receiver == "src" || receiver == "usr") resolvedType = "/mob";
            else if (receiver == "client") resolvedType = "/client";
            else if ((resolvedType = _analyzer.GetVarType(receiver)) == null)
            {
                // Try registered type paths ending in the receiver name
                foreach (string tp in TypeRegistry.GetAllTypes())
                {
                    // Matching ignores case and takes the first hit in GetAllTypes order, so
                    // "human" could resolve to "/mob/human" or to "/obj/human", whichever comes
                    // first.
                    if (tp.EndsWith("/" + receiver, StringComparison.OrdinalIgnoreCase))
                    {
                        resolvedType = tp;
                        break;
                    }
                }
            }

            // Start and end both sit just after the dot, so the window begins with an empty span
            // that grows as the member name is typed.
            var completionWindow = new CompletionWindow(textArea);
            completionWindow.StartOffset = offset;
            completionWindow.EndOffset = offset;
            var data = completionWindow.CompletionList.CompletionData;
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // When the receiver cannot be resolved, only the common atom vars below are offered.
            if (resolvedType != null)
            {
                // The type's own members, then those it inherits from each parent type
                for (var td = TypeRegistry.Get(resolvedType); td != null; td = td.ParentPath == null ? null : TypeRegistry.Get(td.ParentPath))
                {
                    // Add DefaultVars as member var completions
                    foreach (string varName in td.DefaultVars.Keys)
                    {
                        // The set holds a name from the first type in the chain that defines it,
                        // so the receiver's own members come before inherited ones; the tooltip
                        // always names the resolved receiver type.
                        if (added.Add(varName))
                            data.Add(new DmCompletionData(varName, "Var", $"var {varName} — from {resolvedType}", CompletionIcons.Var, priority: 9d));
                    }
                    // Add Procs as member proc completions
                    foreach (string procName in td.Procs.Keys)
                    {
                        if (added.Add(procName))
                            data.Add(new DmCompletionData(procName, "Proc", $"proc {procName}() — from {resolvedType}", CompletionIcons.Proc, priority: 8d));
                    }
                }
            }

            // Always add common atom properties
            string[] atomVars = { "name", "desc", "icon", "icon_state", "dir", "layer", "plane", "density", "opacity", "loc", "contents", "verbs", "x", "y", "z", "pixel_x", "pixel_y", "invisibility", "see_invisible" };
            foreach (string av in atomVars)
            {
                // Atom vars already supplied by the type chain are skipped, so those keep their
                // higher priority and their type-specific tooltip.
                if (!added.Add(av))
                    continue;
                data.Add(new DmCompletionData(av, "Var", $"atom var {av}", CompletionIcons.Var, priority: 7d));
            }

            if (data.Count == 0)
            {
                completionWindow.Close();
                return;
            }
            TrackCompletionWindow(completionWindow);
            completionWindow.Show();
        }

        // ==================== Helpers ====================

        private static bool MatchesWord(string candidate, string word)
        {
            // An empty word matches everything, which is what lets forced triggers list all
            // candidates.
            if (word.Length == 0) return true;
            // A prefix is also a subsequence, so the result equals the subsequence test alone;
            // StartsWith only lets plain prefixes return early.
            return candidate.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                || ContainsSubsequence(candidate, word);
        }

        /// <summary>
        /// Greedy, case-insensitive subsequence check: "ist" against "icon_state" matches i, then
        /// s, then t, so j reaches 3 and the result is true.
        /// </summary>
        private static bool ContainsSubsequence(string text, string pattern)
        {
            int j = 0;
            foreach (char c in text)
            {
                if (j < pattern.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(pattern[j]))
                    j++;
            }
            // An empty pattern leaves j at 0 and returns true.
            return j == pattern.Length;
        }

        private static string ExtractWord(string line, int column)
        {
            // Column 0 gives wordStart -1, the loop is skipped, and the result is an empty string.
            int wordStart = column - 1;
            // IsWordChar accepts "/", so a whole type path such as "/mob/Lo" counts as one word.
            while (wordStart >= 0 && IsWordChar(line[wordStart]))
                wordStart--;
            wordStart++;
            return line.Substring(wordStart, column - wordStart);
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '/';
        }

        // ==================== Keyword / Snippet Lists ====================

        internal static readonly string[] Keywords =
        {
            "proc", "verb", "var", "if", "else", "for", "while", "return", "new", "this",
            "spawn", "del", "break", "continue", "switch", "do", "goto", "label", "set",
            "case", "default", "global", "local", "tmp", "try", "catch", "throw", "to",
            "as", "in", "static", "const", "override", "null", "true", "false", "topic"
        };

        /// <summary>
        /// These names are shown with a leading slash in their tooltip.
        /// </summary>
        private static readonly string[] TypeKeywords =
        {
            "mob", "obj", "turf", "datum", "area", "world", "matrix", "color",
            "savefile", "list", "atom", "client", "sound", "image", "icon", "screen", "exception"
        };

        /// <summary>
        /// DM code snippets: (labelForDisplay, snippetText, description).
        /// </summary>
        private static readonly (string label, string snippet, string doc)[] Snippets =
        {
            ("mob/Login", "/mob/Login()\n\t", "proc/Login() — Called when a client logs in as this mob."),
            ("mob/Logout", "/mob/Logout()\n\t", "proc/Logout() — Called when a client disconnects."),
            ("mob/New", "/mob/New()\n\t..()\n\t", "proc/New() — Constructor. Always call ..() to chain to parent."),
            ("obj/Click", "/obj/Click(Src,Params,Ov)\n\t", "proc/Click() — Called when an /obj is clicked."),
            ("turf/Enter", "/turf/Enter(O)\n\treturn 1\n", "proc/Enter(O) — Called when atom O enters this turf."),
            ("turf/Exit", "/turf/Exit(O,Dest)\n\treturn 1\n", "proc/Exit(O,Dest) — Called when atom O leaves this turf."),
            ("for_in_world", "for(var/T/X in world)\n\t", "for(var/T/X in world) — Iterate all objects of type T in the world."),
            ("for_list", "for(var/X in List)\n\t", "for(var/X in List) — Iterate all items in a list."),
            ("spawn_block", "spawn(Delay)\n\t", "spawn(Delay) — Runs the following block asynchronously after Delay ticks."),
            ("switch_block", "switch(Var)\n\tif(1)\n\t\t\n\telse\n\t\t", "switch/if-else block."),
            ("stat_panel", "statpanel(Panel)\nstat(Name, Value)", "stat panel display block."),
            ("try_catch", "try\n\t\ncatch(var/E)\n\t", "try/catch error handling block."),
            ("world_output", "world << \"message\"", "world << — Broadcasts a message to all clients."),
        };

        /// <summary>
        /// Last computed diagnostics from the analyzer.
        /// </summary>
        private static IReadOnlyList<DmLiveAnalyzer.Diagnostic> _lastDiagnostics;

        /// <summary>
        /// One analyzer instance serves every attached TextArea, so UpdateSource from one editor
        /// replaces what the others see.
        /// </summary>
        private static readonly DmLiveAnalyzer _analyzer = new DmLiveAnalyzer();
        private static string _lastSource = "";

        /// <summary>
        /// Only windows from TrackCompletionWindow are recorded here; TriggerCompletion checks this
        /// field before creating a window.
        /// </summary>
        private static CompletionWindow? _completionWindow;

        private static void TrackCompletionWindow(CompletionWindow window)
        {
            _completionWindow = window;
            // The identity check stops a late Closed event from an older window from clearing the
            // reference to a newer one.
            window.Closed += (s, args) =>
            {
                if (_completionWindow == window)
                    _completionWindow = null;
            };
        }
    }

    /// <summary>
    /// IntelliSense-style completion item with documentation tooltip and icon.
    /// </summary>
    public class DmCompletionData : ICompletionData
    {
        /// <summary>
        /// Callers here pass priorities from 10 for user procs down to 4 for keywords; snippets use
        /// a fixed 2.
        /// </summary>
        public DmCompletionData(string text, string category, string doc, ImageSource? icon = null, double priority = 0)
        {
            Text = text;
            // Content is the plain name, so the list shows exactly the text that will be inserted.
            Content = text;
            Category = category;
            Priority = priority;
            Image = icon;
            // The tooltip is built once, as WPF elements, when the item is constructed, not when
            // it is first shown.
            Description = BuildDescription(text, category, doc);
        }

        public string Text { get; }
        public object Content { get; }
        public object Description { get; }
        public double Priority { get; }
        /// <summary>
        /// Category is not part of ICompletionData; it is used only here, for the bracketed badge
        /// in the tooltip.
        /// </summary>
        public string Category { get; }
        public ImageSource? Image { get; }

        /// <summary>
        /// Builds a WPF tooltip panel showing the symbol name, type, and documentation.
        /// </summary>
        private static object BuildDescription(string text, string category, string doc)
        {
            // Header in bold monospace, a category badge, then the wrapped documentation, all
            // inside a bordered box with fixed colors.
            var panel = new StackPanel { Margin = new Thickness(4) };

            var header = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13
            };
            panel.Children.Add(header);

            var badge = new TextBlock
            {
                Text = $"[{category}]",
                Foreground = Brushes.Gray,
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 4)
            };
            panel.Children.Add(badge);

            // Whitespace-only documentation leaves just the name and the badge.
            if (!string.IsNullOrWhiteSpace(doc))
            {
                var docBlock = new TextBlock
                {
                    Text = doc,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 380
                };
                panel.Children.Add(docBlock);
            }

            var toolTip = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x26)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Child = panel
            };

            return toolTip;
        }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs e)
        {
            // The segment covers the span from the window's StartOffset to EndOffset, so the typed
            // word, or the empty span after a dot, becomes the item's name.
            textArea.Document.Replace(completionSegment, Text);
        }
    }

    /// <summary>IntelliSense snippet completion item with insert logic and description.</summary>
    public class DmSnippetData : ICompletionData
    {
        private readonly string _snippet;

        public DmSnippetData(string label, string snippet, string doc, ImageSource? icon)
        {
            // Text is the short label the list uses to match typed input, while the inserted text
            // is the separate snippet body.
            Text = label;
            _snippet = snippet;
            // The arrow prefix only changes how the entry looks in the list; matching still uses
            // the plain label.
            Content = "⮞ " + label;
            Image = icon;
            Description = new TextBlock
            {
                Text = $"Snippet: {doc}",
                Foreground = new SolidColorBrush(Color.FromRgb(0xCE, 0x91, 0x78)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380
            };
        }

        public string Text { get; }
        public object Content { get; }
        public object Description { get; }
        /// <summary>
        /// Fixed at 2, the lowest priority given to any item in this host.
        /// </summary>
        public double Priority => 2d;
        public ImageSource? Image { get; }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs e)
        {
            textArea.Document.Replace(completionSegment, _snippet);
            // The caret goes to the end of the inserted text; for "/mob/Login()\n\t" that is after
            // the tab on the new indented line, ready for the body.
            textArea.Caret.Offset = completionSegment.Offset + _snippet.Length;
        }
    }
}
