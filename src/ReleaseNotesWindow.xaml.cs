/*
 * Dialog that lists release-note items by binding to its own Items property and returns a positive
 * result when OK is pressed. The window is its own DataContext and raises PropertyChanged only
 * when Items is replaced, so bindings refresh on reassignment but not on changes made inside the
 * list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using PrireRex.Client.Services;

namespace PrireRex.Client
{
    public partial class ReleaseNotesWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private List<ReleaseNoteItem> _items = new();
        public List<ReleaseNoteItem> Items
        {
            get => _items;
            set { _items = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Passes an empty version, which leaves the title defined in the markup unchanged.
        /// </summary>
        public ReleaseNotesWindow(List<ReleaseNoteItem> items)
            : this(items, "")
        {
        }

        public ReleaseNotesWindow(List<ReleaseNoteItem> items, string currentVersion)
        {
            InitializeComponent();
            DataContext = this; // binding a Items
            Items = items;
            // A blank version keeps the default title; otherwise, e.g. "2.1" gives "Novedades de
            // PrireRex — v2.1".
            if (!string.IsNullOrWhiteSpace(currentVersion))
            {
                Title = $"Novedades de PrireRex — v{currentVersion}";
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns true to the caller once the dialog closes.
            DialogResult = true;
            Close();
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
