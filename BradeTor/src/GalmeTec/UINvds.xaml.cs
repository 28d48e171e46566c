/*
 * Loads DataGridInfo rows from a chosen .cfg file into a grid, lets the user add or remove rows,
 * and writes them back to a chosen file. The grid is bound once, in the constructor, to a single
 * observable collection, so each handler changes only that collection and the grid follows.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WriteLineTest;

namespace GalmeTec
{
    /// <summary>
    /// Value types of NVDS entries.
    /// </summary>
    public enum TYPE
    {
        BD_ADDR = 0,
        STRING = 1,
        NUMBER = 2,
        ARRAY = 3, 
        BOOL = 4,
    }

    /// <summary>
    /// NVDS Setting dialog: the Cfg entries (DataGridInfo rows) of a .cfg file, read, edited and
    /// saved as plain JSON, which BradeTor and WriteLineTest's -cfgfile both read.
    /// </summary>
    public partial class ucNVDS : UserControl
    {
        /// <summary>
        /// Readonly, so the collection bound to the grid is never swapped out; loads refill it
        /// instead.
        /// </summary>
        readonly ObservableCollection<DataGridInfo> rows = new ObservableCollection<DataGridInfo>();

        public ucNVDS()
        {
            InitializeComponent();
            dgvNVDS.ItemsSource = rows;
        }

        private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = "Cfg Files|*.cfg", InitialDirectory = AppDomain.CurrentDomain.BaseDirectory };
            if (dlg.ShowDialog() != true) return;
            List<DataGridInfo>? list = AppSettings.Read<List<DataGridInfo>>(dlg.FileName);
            // A null result leaves the current rows as they are; otherwise they are replaced, not
            // merged.
            if (list == null) return;
            rows.Clear();
            list.ForEach(rows.Add);
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // New rows start with IsSelected true and every other field at its default.
            rows.Add(new DataGridInfo { IsSelected = true });
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Removes only the single selected row, and does nothing when no row is selected.
            if (dgvNVDS.SelectedItem is DataGridInfo row) rows.Remove(row);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog { Filter = "Cfg Files|*.cfg", InitialDirectory = AppDomain.CurrentDomain.BaseDirectory };
            if (dlg.ShowDialog() != true) return;
            AppSettings.Save(dlg.FileName, rows.ToList(), false);
        }
    }
}
