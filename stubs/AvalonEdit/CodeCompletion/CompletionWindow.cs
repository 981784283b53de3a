// Stand-in for the AvalonEdit package, written for Craft++ (only the members Craft++ calls).

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    /// <summary>The entries offered by a <see cref="CompletionWindow"/>.</summary>
    public sealed class CompletionList
    {
        /// <summary>
        /// Internal here, so only CompletionWindow creates one; in AvalonEdit, CompletionList is a
        /// public control with a public constructor.
        /// </summary>
        internal CompletionList()
        {
        }

        public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();
    }

    /// <summary>
    /// A borderless, non-activating window below the caret with a ListBox over
    /// <see cref="CompletionList"/>. Up/Down/PageUp/PageDown move the selection, Enter/Tab or a
    /// double-click call <see cref="ICompletionData.Complete"/> on the chosen entry for the range
    /// StartOffset..EndOffset, Escape closes. Any document edit or leaving the editor closes it.
    /// </summary>
    public class CompletionWindow : Window
    {
        private readonly TextArea _textArea;
        private readonly ListBox _listBox;

        public CompletionWindow(TextArea textArea)
        {
            _textArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
            CompletionList = new CompletionList();
            StartOffset = EndOffset = textArea.Caret.Offset;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 180;
            MaxHeight = 260;
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
            WindowStartupLocation = WindowStartupLocation.Manual;
            if (GetWindow(textArea) is { IsLoaded: true } owner)
                Owner = owner;

            _listBox = new ListBox
            {
                ItemsSource = CompletionList.CompletionData,
                ItemTemplate = CreateItemTemplate(),
                ItemContainerStyle = CreateItemStyle(),
                BorderThickness = new Thickness(0),
            };
            _listBox.MouseDoubleClick += (_, e) => CompleteSelected(e);
            Content = _listBox;

            PreviewKeyDown += (_, e) =>
            {
                if (HandleKey(e.Key, e))
                    e.Handled = true;
            };
            Loaded += (_, _) => SelectInitialItem();
            Closed += (_, _) => _textArea.ClearCompletionWindow(this);

            PlaceBelowCaret();
            textArea.SetCompletionWindow(this);
        }

        /// <summary>Start of the text the chosen entry replaces.</summary>
        public int StartOffset { get; set; }

        /// <summary>End of the text the chosen entry replaces.</summary>
        public int EndOffset { get; set; }

        public CompletionList CompletionList { get; }

        /// <summary>Keys forwarded from the text area (and pressed in this window).</summary>
        internal bool HandleKey(Key key, EventArgs e)
        {
            int count = _listBox.Items.Count;
            switch (key)
            {
                case Key.Escape:
                    Close();
                    return true;
                case Key.Enter:
                case Key.Tab:
                    return CompleteSelected(e);
                case Key.Up:
                case Key.Down:
                case Key.PageUp:
                case Key.PageDown:
                    if (count == 0)
                        return false;
                    // Page keys move a fixed 8 entries in this stub; AvalonEdit moves by the
                    // number of visible items.
                    int step = key switch { Key.Up => -1, Key.Down => 1, Key.PageUp => -8, _ => 8 };
                    int index = _listBox.SelectedIndex < 0 ? 0 : Math.Clamp(_listBox.SelectedIndex + step, 0, count - 1);
                    _listBox.SelectedIndex = index;
                    _listBox.ScrollIntoView(_listBox.SelectedItem);
                    return true;
                default:
                    return false;
            }
        }

        private bool CompleteSelected(EventArgs e)
        {
            if (_listBox.SelectedItem is not ICompletionData item)
                return false;
            int length = _textArea.Document.Text.Length;
            int start = Math.Clamp(StartOffset, 0, length);
            int end = Math.Clamp(EndOffset, start, length);
            Close();
            // Passes a fixed SimpleSegment of the clamped offsets, where AvalonEdit passes an
            // anchor segment that follows document edits.
            item.Complete(_textArea, new SimpleSegment(start, end - start), e);
            _textArea.Focus();
            return true;
        }

        /// <summary>
        /// Selects the highest Priority entry, the first one on ties, and filters nothing;
        /// AvalonEdit also filters and selects by the text typed since StartOffset.
        /// </summary>
        private void SelectInitialItem()
        {
            ICompletionData? best = null;
            foreach (var item in CompletionList.CompletionData)
            {
                if (best == null || item.Priority > best.Priority)
                    best = item;
            }
            if (best != null)
            {
                _listBox.SelectedItem = best;
                _listBox.ScrollIntoView(best);
            }
        }

        private void PlaceBelowCaret()
        {
            var textBox = _textArea.TextBox;
            if (!textBox.IsLoaded || PresentationSource.FromVisual(textBox)?.CompositionTarget is not { } target)
                return;
            Rect caret = textBox.GetRectFromCharacterIndex(Math.Clamp(_textArea.Caret.Offset, 0, textBox.Text.Length));
            if (caret.IsEmpty)
                return;
            Point screen = target.TransformFromDevice.Transform(textBox.PointToScreen(caret.BottomLeft));
            Left = screen.X;
            Top = screen.Y;
        }

        private static DataTemplate CreateItemTemplate()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding(nameof(ICompletionData.Image)));
            image.SetValue(WidthProperty, 12.0);
            image.SetValue(HeightProperty, 12.0);
            image.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            panel.AppendChild(image);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(ICompletionData.Content)));
            panel.AppendChild(content);

            return new DataTemplate { VisualTree = panel };
        }

        private static Style CreateItemStyle()
        {
            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(ICompletionData.Description))));
            return style;
        }
    }
}
