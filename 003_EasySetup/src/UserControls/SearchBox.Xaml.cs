/*
 * A WPF search box whose shown icon also serves as its mode: with SearchIcon shown the box is
 * idle, and after a search it shows CancelIcon so the next trigger cancels. DoSearch is the one
 * toggle, reached from the button click and from Enter, and it raises the bubbling Searching or
 * CancelSearch routed event for parent elements to handle. Any other key pressed in cancel mode
 * switches back to search mode and raises CancelSearch but keeps the text, while emptied text
 * resets only the icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EasySetup.UserControls
{
    /// <summary>
    /// Interaction logic for SearchBox.xaml
    /// </summary>
    public partial class SearchBox : UserControl
    {
        public SearchBox()
        {
            InitializeComponent();
            // Starting from the search icon makes the first trigger a search rather than a cancel.
            CurrentIcon = SearchIcon;
        }

        public static readonly DependencyProperty SearchKeyProperty = DependencyProperty.Register("SearchKey", typeof(string), typeof(SearchBox), new PropertyMetadata(string.Empty));

        public string SearchKey
        {
            get { return (string)GetValue(SearchKeyProperty); }
            set { SetValue(SearchKeyProperty, value); }
        }

        public static readonly DependencyProperty SearchPlaceholderProperty = DependencyProperty.Register("SearchPlaceholder", typeof(string), typeof(SearchBox), new PropertyMetadata("Search"));

        public string SearchPlaceholder
        {
            get { return (string)GetValue(SearchPlaceholderProperty); }
            set { SetValue(SearchPlaceholderProperty, value); }
        }

        public static readonly DependencyProperty SearchIconProperty = DependencyProperty.Register("SearchIcon", typeof(string), typeof(SearchBox), new PropertyMetadata("Search"));
        public string SearchIcon
        {
            get { return (string)GetValue(SearchIconProperty); }
            set { SetValue(SearchIconProperty, value); }
        }

        public static readonly DependencyProperty CancelIconProperty = DependencyProperty.Register("CancelIcon", typeof(string), typeof(SearchBox), new PropertyMetadata("CloseCircleOutline")); 
        public string CancelIcon
        {
            get { return (string)GetValue(CancelIconProperty); }
            set { SetValue(CancelIconProperty, value); }
        }

        /// <summary>
        /// The code decides whether the next trigger cancels by comparing this value with
        /// CancelIcon as a string.
        /// </summary>
        public static readonly DependencyProperty CurrentIconProperty = DependencyProperty.Register("CurrentIcon", typeof(string), typeof(SearchBox), new PropertyMetadata("Search"));
        public string CurrentIcon
        {
            get { return (string)GetValue(CurrentIconProperty); }
            set { SetValue(CurrentIconProperty, value); }
        }

        /// <summary>
        /// Because the event bubbles, handlers on any ancestor element receive it, not only
        /// handlers attached to this control.
        /// </summary>
        public static readonly RoutedEvent SearchingEvent = EventManager.RegisterRoutedEvent("Searching", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchBox));
        public event RoutedEventHandler Searching
        {
            add { AddHandler(SearchingEvent, value); }
            remove { RemoveHandler(SearchingEvent, value); }
        }

        private void RaiseSearchEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(SearchingEvent);
            RaiseEvent(newEventArgs);
        }

        public static readonly RoutedEvent CancelSearchEvent = EventManager.RegisterRoutedEvent("CancelSearch", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchBox));
        public event RoutedEventHandler CancelSearch
        {
            add { AddHandler(CancelSearchEvent, value); }
            remove { RemoveHandler(CancelSearchEvent, value); }
        }

        private void RaiseCancelSearchEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(CancelSearchEvent);
            RaiseEvent(newEventArgs);
        }

        private void DoSearch()
        {
            // An empty key neither searches nor cancels, so clicking with no text leaves the mode
            // and both events untouched.
            if (string.IsNullOrEmpty(SearchKey)) return;
            if (CurrentIcon == CancelIcon)
            {
                CurrentIcon = SearchIcon;
                // Cancelling also empties the key, so the next search needs new input.
                SearchKey = string.Empty;
                RaiseCancelSearchEvent();
            } else
            {
                CurrentIcon = CancelIcon;
                RaiseSearchEvent();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            DoSearch();
        }

        private void OnPreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Enter goes through DoSearch, so it toggles exactly as the button does.
            if (e.Key == Key.Enter)
            {
                DoSearch();
            } else
            {
                // Editing after a search drops that search: the first non-Enter key in cancel mode
                // raises CancelSearch once and returns to search mode, keeping SearchKey, so the
                // next Enter searches with the edited key.
                if (CurrentIcon == CancelIcon)
                {
                    CurrentIcon = SearchIcon;
                    RaiseCancelSearchEvent();
                }
            }
        }

        private void SearchKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            var txtSender = sender as TextBox;
            // Only the icon is reset here and no CancelSearch is raised, so listeners learn of a
            // cancel only from DoSearch or the key handler.
            if (txtSender.Text.Length == 0)
            {
                CurrentIcon = SearchIcon;
            }
        }
    }
}
