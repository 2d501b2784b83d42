/*
 * Shows elevator events found by the embedded search control in a data grid, newest first, with
 * readable names and a row colour per event, and exports them as CSV. A search arrives through the
 * SearchResults event and is fetched with SqlSearch. GrabDescriptions then turns the records into
 * ElevatorEventDescription rows, using the shared lookup lists in AccessControlStoredVariables.
 * Setting the grid's DataContext updates the title count and the export button. Row colours are
 * applied after each search and on scrolling, because only rows with generated containers can be
 * painted.
 */
using AccessControlLibrary.AccessController;
using AccessControlLibrary.Common.Events;
using AccessControlLibrary.LiftController;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AccessControlUI
{
    public partial class ElevatorEventsUserControl : UserControl
    {
        /// <summary>
        /// Raw records of the last search, which GrabDescriptions sorts newest first.
        /// ElevatorEventsDesc holds the matching display rows in the same order.
        /// </summary>
        List<EventRecord> ElevatorEvents;

        List<ElevatorEventDescription> ElevatorEventsDesc;

        public ElevatorEventsUserControl()
        {
            InitializeComponent();
            ElevatorEvents = new List<EventRecord>();

            dgElevatorEvents.DataContextChanged += new DependencyPropertyChangedEventHandler(dgElevatorEvents_DataContextChanged);

            this.Loaded += new RoutedEventHandler(ElevatorEventsUserControl_Loaded);

            // subscribe to any search events..
            searchControl.SearchResults += new EventHandler<SoltedexEventArgs<SearchEvents.SearchCriteria>>(SearchControl_SearchResults);
        }

        void ElevatorEventsUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Area and door search fields are hidden for this view. The export accordingly lists
            // only event type, person, card and time range.
            searchControl.HideSearchFields(new SearchEvents.HiddenElement[] { SearchEvents.HiddenElement.Area, SearchEvents.HiddenElement.Door });
        }

        /// <summary>
        /// Handle the changed elevator events datacontext
        /// </summary>
        void dgElevatorEvents_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // update the screen
            dgElevatorEvents.UpdateLayout();

            // The count comes from the new DataContext, so a search with no criteria, which sets
            // it to null, shows 0 Events Found.
            lblTitle.Content = string.Format("Elevator Events - [{0} Events Found]",
                (dgElevatorEvents.DataContext is IEnumerable<ElevatorEventDescription>) ? (dgElevatorEvents.DataContext as IEnumerable<ElevatorEventDescription>).Count() : 0);

            // Export is enabled only while the grid holds description rows. BuildCsv relies on
            // this when it reads the DataContext back.
            btnExportEvents.IsEnabled = dgElevatorEvents.DataContext is IEnumerable<ElevatorEventDescription>;
        }

        /// <summary>
        /// Handle the search results found
        /// </summary>
        async void SearchControl_SearchResults(object sender, SoltedexEventArgs<SearchEvents.SearchCriteria> e)
        {
            if (e.Item == null)
            {
                // A search with no criteria clears the grid, which also resets the title count and
                // disables export through the DataContext handler.
                dgElevatorEvents.DataContext = null;
                return;
            }

            // The loading overlay is requested on the UI thread through the Dispatcher and awaited
            // before the query runs.
            await Task.Run(() => 
            { 
                Dispatcher.Invoke(() => 
                { 
                    AccessControlMain.Current.ShowLoading("", null);
                });
            });

            // grab the result set
            List<EventRecord> list = (List<EventRecord>)SqlSearch.BuildQuery(SqlSearch.SearchTable.ElevatorEvents, e.Item);
                
            // do we have anything?
            if (list == null || list.Count == 0)
            {
                // An empty result still carries on below, so the grid ends up empty with a count
                // of 0 instead of keeping the previous results.
                AccessControlMain.Current.ShowMessageBox("No Event Found", "The search did not return any results.", null);
            }

            // work with the results..
            GrabDescriptions(list);

            // pass in the results to be displayed on the screen
            dgElevatorEvents.DataContext = ElevatorEventsDesc;

            // make sure we can see the FIRST entry
            if (ElevatorEventsDesc.Count > 0)
            {
                dgElevatorEvents.ScrollIntoView(ElevatorEventsDesc[0]);
            }

            // change the row colours
            ChangeRowColour();

            await Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The overlay is hidden the same way once the grid rows and their colours are
                    // in place.
                    AccessControlMain.Current.HideLoading();
                });
            });
        }

        /// <summary>
        /// Work out the event type and text, floor, controller and holder name
        /// </summary>
        private void GrabDescriptions(List<EventRecord> list)
        {
            // grab the passed result
            ElevatorEvents = list;

            // clear the EventsDesc objects
            ElevatorEventsDesc = new List<ElevatorEventDescription>();

            // do we have anything?
            if (ElevatorEvents == null)
            {
                // A null result leaves an empty description list, so the caller can still bind it
                // and count it.
                return;
            }
            //reverse the order to show the newest ones at the top.
            ElevatorEvents = ElevatorEvents.OrderBy(o => o.Time).ToList();
            // Sorting ascending by Time and then reversing puts the newest event first; times
            // 9:00, 10:00 and 8:00 become 10:00, 9:00, 8:00.
            ElevatorEvents.Reverse();
            // clear the EventsDesc objects
            ElevatorEventsDesc = new List<ElevatorEventDescription>();

            // loop through the EventsLookup to work out what each event type means
            // also, loop through the events found in the search, and match where necessary
            for (int i = 0; i < ElevatorEvents.Count; i++)
            {
                // A floor is matched on its lift controller and floor number together. If no floor
                // matches, the Floor column is left blank.
                var floor = AccessControlStoredVariables.Floors.Find(x => x.LiftControllerID == ElevatorEvents[i].LiftControllerID && x.FloorNumber == ElevatorEvents[i].FloorID);
                // Each lookup has a fallback so that unknown IDs still show. The controller falls
                // back to its numeric ID, and an event ID of 7 with no lookup entry shows as
                // "event 7". An event with no colour gets four zero bytes.
                var liftController = AccessControlStoredVariables.ElevatorControllers.Find(x => x.LiftControllerID == ElevatorEvents[i].LiftControllerID);

                // grab the current event stipulated in the event entry
                EventType evt = AccessControlStoredVariables.EventsLookup.Find(x => x.EventID == ElevatorEvents[i].EventID);

                // grab the user holder name
                UserAccess holder = null;
                // The holder's name is reached through the card: the card number finds the card,
                // and the card's UserID finds the cardholder. An unknown card leaves both name
                // fields blank.
                Card card = AccessControlStoredVariables.Cards.FirstOrDefault(x => x.CardNumber == ElevatorEvents[i].CardNumber);
                if (card != null)
                {
                    holder = AccessControlStoredVariables.CardHolders.FirstOrDefault(u => u.UserID == card.UserID);
                }

                // create a new object
                ElevatorEventsDesc.Add(new ElevatorEventDescription
                {
                    Controller = liftController != null ? liftController.Description : ElevatorEvents[i].LiftControllerID.ToString(),
                    Event = evt != null ? evt.Description : string.Format("event {0}", ElevatorEvents[i].EventID),
                    Floor = floor != null ? floor.Description : "",
                    Time = ElevatorEvents[i].Time,
                    CardNumber = ElevatorEvents[i].CardNumber <= 0 ? "" : ElevatorEvents[i].CardNumber.ToString(),
                    FirstName = holder != null ? holder.Firstname : "",
                    Surname = holder != null ? holder.Surname : "",
                    Color = evt?.Colour != null ? evt.Colour.ToArray() : new byte[4],
                });
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // set the height of the search area
            searchControl.MaxHeight = ActualHeight - 20;
        }

        /// <summary>
        /// Builds the export text in two parts. First comes a block of search parameters read from
        /// the search control's fields. Then comes a header row and one comma-separated line per
        /// displayed event. Rows are written oldest first, the reverse of the grid order, with
        /// times in the long day, date and 12-hour clock format.
        /// </summary>
        private string BuildCsv()
        {
            // grab from the screen what we need for the list
            List<ElevatorEventDescription> elevatorEvents = (dgElevatorEvents.DataContext as IEnumerable<ElevatorEventDescription>).ToList();
            // create a stringbuilder for the csv
            StringBuilder sb = new StringBuilder();

            // build the search parameters
            sb.AppendLine(); // empty line to make it look cleaner
            sb.AppendLine("------=============------");
            sb.AppendLine("SEARCH PARAMETERS");
            sb.AppendLine("------=============------");
            sb.AppendLine();
            sb.AppendLine(string.Format("By Event Type,{0}", searchControl.cbEventTypes.Text));
            sb.AppendLine(string.Format("By Person,{0}", searchControl.cbName.Text));
            sb.AppendLine(string.Format("By Cards,{0}", searchControl.cbCard.Text));
            // A time bound that is not set is written as Not Set rather than as an empty cell.
            sb.AppendLine(string.Format("Start Range,{0}", searchControl.CurrentSearchParameters.StartDateTimeSearch.HasValue ? searchControl.CurrentSearchParameters.StartDateTimeSearch.Value.ToString("dddd dd MMMM yyyy h:mm tt") : "Not Set"));
            sb.AppendLine(string.Format("End Range,{0}", searchControl.CurrentSearchParameters.EndDateTimeSearch.HasValue ? searchControl.CurrentSearchParameters.EndDateTimeSearch.Value.ToString("dddd dd MMMM yyyy h:mm tt") : "Not Set"));
            sb.AppendLine();

            // create the headers for the csv
            sb.AppendLine("------=============------");
            sb.AppendLine("SEARCH RESULTS");
            sb.AppendLine("------=============------");
            sb.AppendLine();
            sb.Append("Time,");
            sb.Append("Event,");
            sb.Append("Controller,");
            sb.Append("Floor,");
            sb.Append("Card Number,");
            sb.Append("First Name,");
            sb.Append("Surname");
            sb.AppendLine();

            // build the csv
            foreach (ElevatorEventDescription e in elevatorEvents.OrderBy(a => a.Time))
            {
                sb.AppendFormat("{0},", e.Time.ToString("dddd dd MMMM yyyy h:mm tt"));
                sb.AppendFormat("{0},", e.Event);
                sb.AppendFormat("{0},", e.Controller);
                sb.AppendFormat("{0},", e.Floor);
                sb.AppendFormat("{0},", e.CardNumber);
                sb.AppendFormat("{0},", e.FirstName);
                sb.AppendFormat("{0}", e.Surname);
                sb.AppendLine();
            }

            // return the string
            return sb.ToString();
        }

        private void btnExportEvents_Click(object sender, RoutedEventArgs e)
        {
            searchControl.ExportEvents(BuildCsv());
        }

        /// <summary>
        /// One display row in the grid. Every field is preformatted text except two: Time is kept
        /// as a DateTime for sorting and formatting, and Color holds four bytes that
        /// ChangeRowColour reads as alpha, red, green and blue.
        /// </summary>
        public class ElevatorEventDescription
        {
            public DateTime Time { get; set; }
            public string Event { get; set; }
            public string Controller { get; set; }
            public string Floor { get; set; }
            public string CardNumber { get; set; }
            public string FirstName { get; set; }
            public string Surname { get; set; }
            public byte[] Color { get; set; }
        }

        /// <summary>
        /// Yields the generated DataGridRow for each item in the grid's DataContext. Items with no
        /// container yet, such as rows not realised on screen, are skipped. A null DataContext
        /// yields a single null.
        /// </summary>
        public IEnumerable<DataGridRow> GetDataGridRows(DataGrid grid)
        {
            var itemsSource = grid.DataContext as System.Collections.IEnumerable;
            if(itemsSource == null) { yield return null; }
            else
            {
                foreach (var item in itemsSource) 
                {
                    var row = grid.ItemContainerGenerator.
                              ContainerFromItem(item) as DataGridRow;

                    if(row != null) 
                    {
                        yield return row;
                    }
                }
            }
        }
        /// <summary>
        /// Stops a call made while colouring is in progress from starting a second pass.
        /// </summary>
        private bool isLoadingColours = false;
        private void ChangeRowColour()
        {
            if (isLoadingColours)
            {
                return;
            }
            isLoadingColours = true;
            try
            {

                List<DataGridRow> rows = GetDataGridRows(dgElevatorEvents).ToList();
                if (rows != null && rows.Count > 0)
                {
                    foreach (DataGridRow row in rows)
                    {
                        // This check also covers the single null that GetDataGridRows yields when
                        // there is no DataContext.
                        if (row != null)
                        {
                            byte[] color = (row.DataContext as ElevatorEventDescription).Color;
                            row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, color[1], color[2], color[3]));
                            // An all-zero colour, the default for events without one, keeps its
                            // zero alpha and leaves the row transparent. Any other colour uses
                            // bytes 1 to 3 at alpha 128; for example, {255, 200, 0, 0} gives a
                            // half-transparent red.
                            if (color.All(c => c == 0))
                            {
                                row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(color[0], color[1], color[2], color[3]));
                            }
                            else
                            {
                                row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, color[1], color[2], color[3]));
                            }
                        }
                    }
                }

            }
            catch
            {
            }
            finally
            {
                // Resetting the flag in finally means an exception while painting cannot block
                // later recolouring.
                isLoadingColours = false;
            }
        }

        /// <summary>
        /// Scrolling can bring rows into view that have no colour yet, so the visible rows are
        /// repainted on every scroll change.
        /// </summary>
        private void dgElevatorEvents_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ChangeRowColour();
        }
    }
}
