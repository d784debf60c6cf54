/*
 * Extends a TextBox with a drop-down of earlier entries that match the typed prefix.
 * OriginalHistory holds the full list, and HistoryList rebuilds the filtered, newest-first view on
 * every read. IsHistoryOpen and Index raise PropertyChanged for bindings in the template, which
 * work because DataContext is the control itself. OnApplyTemplate wires the key, text, list, focus
 * and window events. Typing opens or closes the list depending on matches, arrow keys move Index,
 * and Enter or a click copies the chosen entry into Text.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ViewerApp
{
    /// <summary>
    /// Interaction logic for AutocompleteTextBox.xaml
    /// </summary>
    public partial class AutocompleteTextBox : TextBox, INotifyPropertyChanged
    {
        public static DependencyProperty OriginalHistoryProperty = DependencyProperty.Register("OriginalHistory", typeof(List<string>), typeof(AutocompleteTextBox), new PropertyMetadata(new List<string>()));
        public List<string> OriginalHistory
        {
            get { return (List<string>)GetValue(OriginalHistoryProperty); }
            set
            {
                SetValue(OriginalHistoryProperty, value);
            }
        }
        /// <summary>
        /// -1 means no entry is highlighted. The change notification lets the template's list
        /// selection follow the keyboard.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Index)));
            }
        }

        private int _index = -1;

        /// <summary>
        /// HistoryList is rebuilt on each access, so Index always refers to the current filtered
        /// view. For example, with history [a1, b2, a3] and Text "a", it reverses to [a3, b2, a1]
        /// and then filters to [a3, a1]. The StartsWith match is case-sensitive.
        /// </summary>
        public List<string> HistoryList
        {
            get
            {
                //Show the newest items first
                var result = OriginalHistory.ToList();
                result.Reverse();

                if (Text.Length > 0)
                {
                    result = result.Where(x => x.StartsWith(Text)).ToList();
                }
                return result;
            }
        }

        public bool _isHistoryOpen;

        /// <summary>
        /// Every assignment resets Index to -1, even when the value is unchanged. HistoryList is
        /// re-announced only when opening, so the list refreshes as it appears.
        /// </summary>
        public bool IsHistoryOpen
        {
            get { return _isHistoryOpen; }
            set
            {
                //Reset index
                Index = -1;

                _isHistoryOpen = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHistoryOpen)));
                if (value)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HistoryList)));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public AutocompleteTextBox()
        {
            InitializeComponent();
            DataContext = this;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.PreviewKeyDown += AutoCompleteTextBox_KeyDown;
            this.TextChanged += AutocompleteTextBox_TextChanged;
            // The click, selection and focus behaviours are wired only if the template contains a
            // ListBox named PART_ItemList.
            if (this.Template.FindName("PART_ItemList", this) is ListBox historyListBox)
            {
                // Set when focus moves onto a ListBoxItem, so a mouse click on the list does not
                // close it before the click is handled. The mouse-up handler clears it again.
                bool skip = false;

                //Keep the selected item visible when the selection is changed
                historyListBox.SelectionChanged += (s, e) =>
                {
                    historyListBox.ScrollIntoView(historyListBox.SelectedItem);
                };

                historyListBox.PreviewMouseLeftButtonUp += (s, e) =>
                {
                    // Only a click landing on an item's TextBlock picks that entry. Handled stops
                    // the event from being processed further.
                    if (e.OriginalSource is TextBlock textBlock)
                    {
                        this.Text = textBlock.Text;
                        this.IsHistoryOpen = false;
                        this.SelectAll();
                        e.Handled = true;
                    }

                    skip = false;
                };

                this.LostKeyboardFocus += (s, e) =>
                {
                    if (e.NewFocus?.GetType() == typeof(ListBoxItem))
                    {
                        skip = true;
                    }

                    if (!skip)
                    {
                        this.IsHistoryOpen = false;
                    }
                };
            }

            // The window is null if the control is not yet hosted in one, and then moving or
            // resizing does not close the list.
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.LocationChanged += (s, e) => { this.IsHistoryOpen = false; };
                window.SizeChanged += (s, e) => { this.IsHistoryOpen = false; };
            }
        }

        private void AutocompleteTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The list opens whenever at least one history entry matches the current text.
            if (HistoryList.Count > 0)
            {
                IsHistoryOpen = true;
            }
            else
            {
                IsHistoryOpen = false;
            }
        }

        // Handles up, down, enter, esc
        void AutoCompleteTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.IsHistoryOpen = false;
                this.SelectAll();
                return;
            }

            if (e.Key == Key.Enter)
            {
                // Enter is consumed only when a valid entry is highlighted in an open list.
                // Otherwise it passes on to the normal TextBox handling.
                if (this.IsHistoryOpen && this.Index >= 0 && this.Index < HistoryList.Count)
                {
                    this.Text = HistoryList[Index];
                    this.SelectAll();
                    this.IsHistoryOpen = false;
                    e.Handled = true;
                }
                return;
            }

            // Moves the highlight and ignores moves out of range: Up at Index -1 gives -2, which
            // is ignored, while Down gives 0. If the list was closed, the IsHistoryOpen setter
            // then resets Index to -1, so that first Down only opens the list.
            int newIndex = 0;
            switch (e.Key)
            {
                case Key.PageUp:
                case Key.Up:
                    newIndex = this.Index - 1;
                    break;
                case Key.PageDown:
                case Key.Down:
                    newIndex = this.Index + 1;
                    break;
                default:
                    return;
            }

            if (newIndex >= 0 && newIndex < HistoryList.Count)
            {
                Index = newIndex;
                if (!this.IsHistoryOpen)
                {
                    IsHistoryOpen = true;
                }
            }
        }
    }
}
