/*
 * A reference browser window over ReferenceData: LoadTopics rebuilds TopicList from the current
 * category and search text, and each selection change in TopicList calls RenderTopic, which clears
 * ContentPanel and rebuilds the title, summary, sections and "See also" links. The category,
 * search and topic handlers share _currentCategory and the contents of TopicList, and most of them
 * reselect index 0 after a reload so the first visible topic is rendered. Related-topic buttons go
 * through SelectTopic, which clears the filters when the target is not in the filtered list. Code
 * samples are reindented by brace depth before display, and words in prose that match a fixed
 * keyword set are highlighted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace codelanguage
{
    public partial class LanguageReferenceWindow : Window
    {
        /// <summary>
        /// Number of loaded reference topics, shown in the window header.
        /// </summary>
        public string TopicCountLabel => $"{ReferenceData.GetAllTopics().Count:N0} individual language topics";

        /// <summary>
        /// Builds one line from three implemented/documented count pairs of the API inventory, for
        /// example "global procedures 12/40, modern fields …". It runs from the ImplementedSummary
        /// initializer, so the inventory is measured again each time a window is constructed.
        /// </summary>
        private static string FormatParityReport()
        {
            var inventory = ByondParityAudit.MeasureApiSurface();
            return $"global procedures {inventory.GlobalProcedures.ImplementedProcedures}/{inventory.GlobalProcedures.DocumentedProcedures}, " +
                   $"modern fields {inventory.ModernTypeSurface.ImplementedFields}/{inventory.ModernTypeSurface.DocumentedFields}, " +
                   $"type procedures {inventory.TypeProcedures.ImplementedFields}/{inventory.TypeProcedures.DocumentedFields}";
        }
        /// <summary>
        /// "all" turns category filtering off. Any other value is a category Tag from CategoryList
        /// and may hold several comma-separated names.
        /// </summary>
        private string _currentCategory = "all";
        /// <summary>
        /// Id of the topic last selected in TopicList, or empty before any selection.
        /// </summary>
        private string _currentTopic = "";

        /// <summary>
        /// Instance initializers run before the constructor body, so this list, including the
        /// parity line, is complete before InitializeComponent and the DataContext bindings read
        /// it.
        /// </summary>
        public List<string> ImplementedSummary { get; } = new List<string>
        {
            "Variables: global, local, tmp, static, const",
            "Operators: arithmetic, comparison, logical, bitwise, text concat, list <<, ?:, ??, is, as, to",
            "Control flow: if/else, while, do-while, for (C-style + list), switch/case, break, continue, return, goto/label",
            "Exceptions: try/catch, throw, crash()",
            "Procs/verbs: definition, override, ..(), default args, verb metadata (category/hidden/desc)",
            "Lists: list(), associative, len, indexing, +=/-=, sort/filter/map/reduce",
            "Types: /datum, /atom, /movable, /mob, /obj, /turf, /area, /world, /client, /icon, /sound, /image, /savefile, /matrix, /color, /list, /screen with hierarchy, default vars, Init()",
            "Preprocessor: #include, #define, #undef, #ifdef/#ifndef, macro expansion",
            "Compiler: lexer, parser, AST lowering, Craft IR module, SaveIrModule/ReadIrModule, .cpp round-trip, .rsc extraction",
            "IDE: tabs, syntax highlighting, brace folding, object tree, file tree, icon editor, map editor, compile/run F5/F6",
            "Runtime: Dream Seeker rendering, overlays/underlays, WASW movement, verbs panel, stat panels, chat, browser, zoom, coordinates, .cpp loading via IR, project-relative icon resolution",
            $"Documented API registration inventory (not a behavioral parity score): {FormatParityReport()}",
        };

        public LanguageReferenceWindow()
        {
            InitializeComponent();
            // Lets the XAML bind to TopicCountLabel and ImplementedSummary on this window.
            DataContext = this;
            LoadTopics();

            // Select first topic
            if (TopicList.Items.Count > 0)
            {
                // Setting the index raises TopicList_SelectionChanged, which renders the first
                // topic. Without this the content panel stays empty until the user clicks.
                TopicList.SelectedIndex = 0;
            }
        }

        private void LoadTopics()
        {
            TopicList.Items.Clear();
            // An empty filter skips text matching, so only the category filter applies.
            var filter = SearchBox?.Text ?? "";

            // Topics are listed by title, ignoring case, so "abs" and "Area" sort together
            // alphabetically.
            foreach (var topic in ReferenceData.GetAllTopics().OrderBy(t => t.Title, StringComparer.OrdinalIgnoreCase))
            {
                // Keeps a topic if any comma-separated entry of the category Tag is in
                // topic.Categories. For example, "procs,verbs" keeps a topic that lists only
                // "verbs".
                if (_currentCategory != "all" && !_currentCategory.Split(',').Any(topic.Categories.Contains))
                    continue;
                if (!string.IsNullOrEmpty(filter))
                {
                    // The search covers the title, summary, id and every line's text, with code
                    // lines matched on their Code. A search for "while" therefore finds a topic
                    // whose only mention is inside a code sample.
                    var haystack = topic.Title + " " + topic.Summary + " " + topic.Id + " " +
                        string.Join(" ", topic.Sections.SelectMany(s => s.Lines).Select(l => l.Text ?? (l as CodeContentLine)?.Code ?? ""));
                    // A case-insensitive substring test, not a whole-word test.
                    if (!haystack.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                // Tag holds the topic id. TopicList_SelectionChanged and SelectTopic read it back.
                var item = new ListBoxItem { Tag = topic.Id, Content = topic.Title, ToolTip = topic.Summary };
                TopicList.Items.Add(item);
            }
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early when the event is raised before TopicList exists or before the window
            // has loaded. The constructor already loads the initial list.
            if (TopicList == null || !IsLoaded)
                return;

            if (CategoryList.SelectedItem is ListBoxItem item)
            {
                // A category item without a Tag behaves like "all".
                _currentCategory = (item.Tag?.ToString() ?? "all");
                LoadTopics();
                if (TopicList.Items.Count > 0)
                    TopicList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Does nothing when the selection is cleared, for example while LoadTopics empties the
        /// list.
        /// </summary>
        private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TopicList.SelectedItem is ListBoxItem item)
            {
                _currentTopic = (item.Tag?.ToString() ?? "");
                RenderTopic(_currentTopic);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The list is rebuilt on every text change, and the first match is selected so its
            // content is rendered.
            LoadTopics();
            if (TopicList.Items.Count > 0)
                TopicList.SelectedIndex = 0;
        }

        private void RenderTopic(string topicId)
        {
            // Clearing first means every call replaces the previous topic rather than appending to
            // it.
            ContentPanel.Children.Clear();
            var topic = ReferenceData.GetTopic(topicId);
            if (topic == null)
            {
                // An unknown id shows a placeholder message instead of throwing.
                BreadcrumbPath.Text = "Topic not found";
                ContentPanel.Children.Add(new TextBlock { Text = "Topic not found.", Style = FindResource("BodyStyle") as Style });
                return;
            }

            var categoryName = "All Topics";
            if (_currentCategory != "all")
            {
                // The breadcrumb uses the visible label of the matching category item. The cast
                // assumes its Content is a TextBlock.
                var catItem = CategoryList.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == _currentCategory);
                if (catItem != null)
                    categoryName = ((TextBlock)catItem.Content).Text.TrimStart(' ', '⌘', '◇', '▣', 'λ', '◆', 'ƒ', '⊕', '↪', '☷', '#');
            }
            BreadcrumbPath.Text = $"{categoryName} / {topic.Title}";
            if (!string.IsNullOrEmpty(topic.Title))
                ContentPanel.Children.Add(new TextBlock { Text = topic.Title, Style = FindResource("Heading1Style") as Style });
            if (!string.IsNullOrEmpty(topic.Summary))
                ContentPanel.Children.Add(new TextBlock { Text = topic.Summary, Style = FindResource("BodyStyle") as Style, Foreground = Brushes.LightGray, FontStyle = FontStyles.Italic });

            ContentPanel.Children.Add(new Separator());

            foreach (var sec in topic.Sections)
            {
                if (!string.IsNullOrEmpty(sec.Heading))
                    ContentPanel.Children.Add(new TextBlock { Text = sec.Heading, Style = FindResource("Heading2Style") as Style });

                foreach (var line in sec.Lines)
                    ContentPanel.Children.Add(CreateContentLine(line));

                // Adds a separator between sections but not after the last one.
                if (sec != topic.Sections[topic.Sections.Count - 1])
                    ContentPanel.Children.Add(new Separator());
            }

            var related = ReferenceData.GetRelatedTopics(topic);
            if (related.Count > 0)
            {
                ContentPanel.Children.Add(new Separator());
                ContentPanel.Children.Add(new TextBlock { Text = "See also", Style = FindResource("Heading2Style") as Style });

                var relPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
                foreach (var linkedTopic in related)
                {
                    var btn = new Button
                    {
                        Content = linkedTopic.Title,
                        Tag = linkedTopic.Id,
                        Background = Brushes.Transparent,
                        Foreground = Brushes.LightBlue,
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(2, 2, 10, 2),
                        Cursor = Cursors.Hand
                    };
                    // Each button captures its own loop variable, so every link opens the topic it
                    // shows.
                    btn.Click += (_, _) => SelectTopic(linkedTopic.Id);
                    relPanel.Children.Add(btn);
                }
                if (relPanel.Children.Count > 0)
                    ContentPanel.Children.Add(relPanel);
            }
        }

        private void SelectTopic(string topicId)
        {
            // Looks for the id first in the current filtered list, ignoring case.
            var match = TopicList.Items.OfType<ListBoxItem>().FirstOrDefault(i => string.Equals(i.Tag?.ToString(), topicId, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                // When the target is filtered out, the search, the category field and the category
                // list selection are all reset. The change handlers these assignments raise may
                // already reload and select the first topic, before the explicit reload and second
                // lookup below.
                SearchBox.Text = "";
                _currentCategory = "all";
                CategoryList.SelectedIndex = 0;
                LoadTopics();
                match = TopicList.Items.OfType<ListBoxItem>().FirstOrDefault(i => string.Equals(i.Tag?.ToString(), topicId, StringComparison.OrdinalIgnoreCase));
            }
            if (match != null)
            {
                // Selecting the item raises TopicList_SelectionChanged, which renders it.
                // BringIntoView then scrolls the list to it. If the id is still not found, the
                // reset filters remain and no link target is selected.
                TopicList.SelectedItem = match;
                match.BringIntoView();
            }
        }

        // Keyboard shortcut: Ctrl+F focuses search box
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The modifiers must equal exactly Control, so Ctrl+Shift+F is not handled here and is
            // passed on.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                // Marking the event handled stops the key from reaching the focused control.
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Builds one UI element per content line, chosen by its runtime type. A null or
        /// unrecognized line falls through to plain rich text, and a null line becomes empty text.
        /// </summary>
        private UIElement CreateContentLine(ContentLine line)
        {
            switch (line)
            {
                case CodeContentLine codeLine:
                    var codePanel = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
                    if (!string.IsNullOrEmpty(codeLine.Caption))
                        codePanel.Children.Add(CreateRichText(codeLine.Caption, isCaption: true));
                    // The caption appears above the code block, and the code is reindented by
                    // NormalizeCodeSampleToIndentation before display.
                    codePanel.Children.Add(CreateCodeBlock(NormalizeCodeSampleToIndentation(codeLine.Code)));
                    return codePanel;

                case ParagraphContentLine paraLine:
                    return CreateRichText(paraLine.Text ?? "");

                case BulletContentLine bulletLine:
                    var bulletContainer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 4, 0, 4) };
                    // The bullet glyph uses the same blue as highlighted keywords, with a 12-unit
                    // gap before the text.
                    bulletContainer.Children.Add(new TextBlock { Text = "\u2022", Foreground = new SolidColorBrush(Color.FromRgb(77, 144, 254)), FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top });
                    bulletContainer.Children.Add(CreateRichText(bulletLine.Text ?? ""));
                    return bulletContainer;

                default:
                    return CreateRichText(line?.Text ?? "");
            }
        }

        /// <summary>
        /// The text must not be null, because Split would throw on it. Callers substitute "" for
        /// null or check the caption first.
        /// </summary>
        private TextBlock CreateRichText(string text, bool isCaption = false)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                Margin = new Thickness(0, 4, 0, 4),
                Foreground = new SolidColorBrush(isCaption
                    ? Color.FromRgb(158, 162, 168)
                    : Color.FromRgb(226, 228, 231))
            };

            if (isCaption)
            {
                textBlock.FontSize = 12;
                textBlock.FontStyle = FontStyles.Italic;
            }

            // Splits on single spaces. Consecutive spaces give empty words that each add a
            // lone-space run, so spacing is kept, and every word, including the last, gets one
            // trailing space.
            var words = text.Split(' ');
            foreach (var word in words)
            {
                // Strip out punctuation to check if it's a language keyword
                var cleanWord = new string(word.Where(c => !char.IsPunctuation(c)).ToArray());
                if (IsLanguageKeyword(cleanWord))
                {
                    textBlock.Inlines.Add(new Run(word + " ") { Foreground = new SolidColorBrush(Color.FromRgb(77, 144, 254)), FontWeight = FontWeights.SemiBold });
                }
                else
                {
                    textBlock.Inlines.Add(new Run(word + " "));
                }
            }
            return textBlock;
        }

        private bool IsLanguageKeyword(string word)
        {
            // The set is rebuilt on every call and ignores case, so "Proc" and "LIST" are
            // highlighted too.
            var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "var", "proc", "verb", "topic", "global", "local", "tmp", "static", "const", "if", "else", 
                "while", "for", "switch", "case", "default", "return", "break", "continue", "goto", "spawn", 
                "del", "try", "catch", "throw", "mob", "obj", "turf", "datum", "area", "world", "list", "client"
            };
            return keywords.Contains(word);
        }

        private Border CreateCodeBlock(string code)
        {
            var codeBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 8, 0, 8),
                Padding = new Thickness(16, 12, 16, 12)
            };
            // A read-only TextBox rather than a TextBlock, so readers can place a caret, select
            // and copy code. Disabling both scrollbars with wrapping on lets long lines wrap
            // within the block instead of scrolling inside it.
            var codeText = new TextBox
            {
                Text = code,
                Foreground = new SolidColorBrush(Color.FromRgb(206, 145, 120)),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                BorderThickness = new Thickness(0),
                IsReadOnly = true,
                IsReadOnlyCaretVisible = true,
                Background = Brushes.Transparent,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                CaretBrush = Brushes.White,
                ContextMenu = new ContextMenu
                {
                    Items =
                    {
                        new MenuItem { Header = "Copy", Command = ApplicationCommands.Copy },
                        new MenuItem { Header = "Select All", Command = ApplicationCommands.SelectAll }
                    }
                }
            };
            codeBorder.Child = codeText;
            return codeBorder;
        }

        /// <summary>
        /// Discards the sample's own indentation and reindents with tabs from brace depth. Only a
        /// leading "}" and a trailing "{" count, and both are removed from the output. For example,
        /// "proc f() {", "x = 1", "}" becomes "proc f()" and "\tx = 1", and the brace-only line
        /// disappears.
        /// </summary>
        private static string NormalizeCodeSampleToIndentation(string code)
        {
            // Null, empty and whitespace-only samples are returned unchanged.
            if (string.IsNullOrWhiteSpace(code))
                return code;

            // CRLF and lone CR are folded to LF so every line ending splits the same way.
            var rawLines = code
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n');

            var output = new List<string>(rawLines.Length);
            int depth = 0;

            foreach (var raw in rawLines)
            {
                string line = raw.TrimEnd().TrimStart();
                if (line.Length == 0)
                {
                    // Blank lines are kept as empty lines and do not change the depth.
                    output.Add(string.Empty);
                    continue;
                }

                int closingBraces = 0;
                // Several leading braces each close one level, so "} }" lowers the depth by two.
                while (line.StartsWith("}"))
                {
                    closingBraces++;
                    line = line.Substring(1).TrimStart();
                }

                if (closingBraces > 0)
                    depth = Math.Max(0, depth - closingBraces);

                // "} else {" first drops a level, is written as "else" at that depth, then raises
                // the depth for the lines that follow.
                bool opensBlock = line.EndsWith("{");
                if (opensBlock)
                    line = line.Substring(0, line.Length - 1).TrimEnd();

                // Lines made only of braces are empty after stripping and are not written.
                if (line.Length > 0)
                    output.Add(new string('\t', depth) + line);

                if (opensBlock)
                    depth++;
            }

            return string.Join("\n", output);
        }
    }
}
