/*
 * Keeps a code editor and an output editor in step with the view model. Typed code is pushed to it
 * on every change, and its output is pulled every 100 ms by a timer on the UI thread. A button
 * opens a modal designer dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace codelanguage
{
    /// <summary>
    /// Interaction logic for EditorWindow.xaml
    /// </summary>
    public partial class EditorWindow
    {
        private MainViewModel _vm;

        public EditorWindow()
        {
            // This must run first, because DataContext and both editors are read right after it.
            InitializeComponent();

            // 1. Setup ViewModel and Editors
            _vm = (MainViewModel)DataContext;
            CodeEditor.TextChanged += (s, e) => _vm.SourceText = CodeEditor.Text;

            // 2. Timer for Output
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (s, e) =>
            {
                // The comparison skips assigning the same text on every tick.
                if (OutputEditor.Text != _vm.OutputText)
                {
                    OutputEditor.Text = _vm.OutputText;
                }
            };
            timer.Start();

            // Reset Editors
            CodeEditor.Text = string.Empty;
            OutputEditor.Text = string.Empty;
        }

        private void OpenInterfaceDesigner_Click(object sender, RoutedEventArgs e)
        {
            var designer = new InterfaceEditorPopup { Owner = this };
            // ShowDialog blocks this handler until the designer closes.
            designer.ShowDialog();
        }
    }
}
