/*
 * Window that shows a DataGrid of properties; callers fill it through ItemsSource, which reads and
 * writes the grid's own source. Save refreshes the source when it is a collection view, then
 * closes; Close just closes.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace codelanguage
{
    /*
     * Minimal code-behind for the PropertiesPopup.
     */
    public partial class PropertiesPopup : Window
    {
        public DataGrid PropertyGridControl => PropertyGrid;

        public PropertiesPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forwards the property grid's items source.
        /// </summary>
        public IEnumerable? ItemsSource
        {
            get => PropertyGrid.ItemsSource;
            set => PropertyGrid.ItemsSource = value;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only an ICollectionView source is refreshed, re-applying its sort and filter after
            // edits; a plain list is left as is.
            if (PropertyGrid.ItemsSource is ICollectionView view)
            {
                view.Refresh();
            }
            this.Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void PropertyGrid_RowEditEnding(object? sender, DataGridRowEditEndingEventArgs e)
        {
        }
    }
}
