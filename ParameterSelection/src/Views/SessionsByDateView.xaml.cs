using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Common.Models;
namespace ParameterSelection.Views
{
    /// <summary>
    /// Interaction logic for SessionsByDateView.xaml
    /// </summary>
    public partial class SessionsByDateView : UserControl
    {
        //By default every item passes the type filter
        private System.Predicate<object> _typeFilter = o => true;

        public SessionsByDateView()
        {
            InitializeComponent();
            //We cannot select future dates
            start_calendar.DisplayDateEnd = DateTime.Now;
            start_calendar.IsTodayHighlighted = false;

            // Builds 24 zero-padded entries, "00:00" to "23:00", so the list index equals the hour
            // (index 7 is "07:00").
            List<string> hours = new List<string>();
            for (int i = 0; i < 10; i++)
            {
                hours.Add("0" + i.ToString() + ":00");
            }
            for (int i = 10; i < 24; i++)
            {
                hours.Add(i.ToString() + ":00");
            }

            // Both combo boxes share one list instance; it is never changed after this point.
            start_hours.ItemsSource = hours;
            end_hours.ItemsSource = hours;
        }

        private void End_calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // A Calendar keeps mouse capture after a date is picked. Releasing it lets the next
            // click reach other controls.
            System.Windows.Input.Mouse.Capture(null);
        }

        //Clear all elements within the Search input box
        private void ClearSearchChannelNameTxtBox()
        {
            // Setting Text does not raise PreviewKeyUp, so the grid filter is not re-run here.
            // FilterByName reads the text live on the next refresh.
            SearchNameText.Text = string.Empty;
        }

        private void Start_calendar_SelectedDatesChanged_1(object sender, SelectionChangedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            //This method is invoked whenever a selection in the calendar changes, which triggers filtering
            ClearSearchChannelNameTxtBox();
            System.Windows.Input.Mouse.Capture(null);
        }

        private void End_calendar_SelectedDatesChanged_1(object sender, SelectionChangedEventArgs e)
        {
            System.Windows.Input.Mouse.Capture(null);
        }

        private void SessionsByDate_Sorting(object sender, DataGridSortingEventArgs e)
        {

        }

        /// <summary>
        /// A click on a row (not on a header or the scroll bar) asks the view model to load that
        /// session. The row is already selected by then, so SelectedSession is set.
        /// </summary>
        private void SessionsByDate_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(SessionsByDate, source) is DataGridRow)
            {
                (DataContext as ViewModels.SessionsByDateViewModel)?.OnSessionClickCommand.Execute();
            }
        }

        //Only show results where the name contains the search text
        //This become a problem with unique IDs, so an OR condition is set so as to only look at IDs
        //if the session name does not contain the search string, but the ID does
        private bool FilterByName(object item)
        {
            // With no search text, only the type filter decides, even for items that are not
            // BasicSessionInfo.
            if (string.IsNullOrEmpty(SearchNameText.Text))
            {
                return _typeFilter(item);
            }
            else
            {
                // Once search text is present, any item that is not a BasicSessionInfo is
                // rejected.
                var session = item as BasicSessionInfo;
                if (session != null)
                {
                    // The name match ignores case. The ID match is a plain substring test, so "12"
                    // matches session 3120. A null name falls through to the ID test.
                    var name = session.session_name;
                    //This basically means that if a name CONTAINS it, it's fine. We don't care about starting with.
                    bool result = (((name != null) && (name.ToLower().Contains(SearchNameText.Text.ToLower()))) || session.session_id.ToString().Contains(SearchNameText.Text));
                    return result && _typeFilter(session);
                }
                else
                    return false;
            }
        }

        private void SearchNameText_OnTyping(object sender, KeyEventArgs e)
        {
            //We need to cast from the item source of the grid, as this one is generic
            ICollectionView view = SessionsByDate?.ItemsSource as System.ComponentModel.ICollectionView;
            if (view != null)
            {
                // Assigning Filter re-runs it over the whole view on every key-up. If ItemsSource
                // is not an ICollectionView, nothing is filtered.
                view.Filter = (o => FilterByName(o));
            }

        }

        private void SearchRangeInSessionsBtn_Click(object sender, RoutedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            ClearSearchChannelNameTxtBox();
        }

        private void last3hoursButton_Click(object sender, RoutedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            ClearSearchChannelNameTxtBox();
        }

        private void last8hoursButton_Click(object sender, RoutedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            ClearSearchChannelNameTxtBox();
        }

        private void PriorityComboBoxName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            ClearSearchChannelNameTxtBox();
        }

        private void TypeComboBoxName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            ClearSearchChannelNameTxtBox();
        }

        private void UserComboBoxName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// The typing handler is called with null sender and args, which it never reads.
        /// </summary>
        private void ClearButton_OnClick(object sender, RoutedEventArgs e)
        {
            //Clearing previous keyword input on textbox
            ClearSearchChannelNameTxtBox();

            //Filtering...
            SearchNameText_OnTyping(null, null); //Re-applies the filter with an empty search text so as to show all channel names
        }

        private void users_DropDownClosed(object sender, EventArgs e)
        {
            Console.WriteLine(">> In DROP DOWN CLOSED");
        }
    }
}
