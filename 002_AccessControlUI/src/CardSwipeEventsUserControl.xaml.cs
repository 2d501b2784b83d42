/*
 * Shows card-swipe events from a search in a data grid, with the card holder's name beside each
 * swipe, and exports them as CSV. A SearchResults event from the search control starts the flow:
 * the handler queries the card-event table, and GrabDescriptions builds display rows newest first.
 * To do so it resolves door, controller and event type from AccessControlStoredVariables, and
 * follows the card number to its Card and then to the card holder. Binding those rows as the
 * grid's DataContext updates the title and the export button. ChangeRowColour tints the realised
 * rows after each search and scroll, and BuildCsv writes the search parameters and the grid's rows
 * oldest first.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AccessControlLibrary;
using AccessControlLibrary.AccessController;
using AccessControlLibrary.Common.Events;
using static AccessControlUI.SearchEvents;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for CardSwipeEventsUserControl.xaml
    /// </summary>
    public partial class CardSwipeEventsUserControl
    {
        /// <summary>
        /// Display row for one swipe; FirstName and Surname stay empty when the card or its holder
        /// is not found.
        /// </summary>
        public class SwipeEventDescription
        {
            public DateTime Time { get; set; }
            public string Event { get; set; }
            public string Controller { get; set; }
            public string Door { get; set; }
            public int CardNumber { get; set; }
            public string FirstName { get; set; }
            public string Surname { get; set; }
            public byte[] Color { get; set; }
        }

        /// <summary>
        /// Raw results of the last search, replaced and reordered newest first on every search.
        /// </summary>
        List<CardSwipeEvent> CardSwipeEvents;

        /// <summary>
        /// Grid rows; null before the first search and an empty list after a search that found
        /// nothing.
        /// </summary>
        private List<SwipeEventDescription> SwipeEventsDesc;

        public CardSwipeEventsUserControl()
        {
            InitializeComponent();

            CardSwipeEvents = new List<CardSwipeEvent>();

            dgCardSwipeEvents.DataContextChanged += DgCardSwipeEvents_DataContextChanged;

            // Both cleared searches, with a null Item, and real ones arrive through this handler.
            searchControl.SearchResults += SearchControl_SearchResults;
        }

        private void DgCardSwipeEvents_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            dgCardSwipeEvents.UpdateLayout();

            // The count is zero unless the DataContext is a row list, for example "Card Events -
            // [0 Events Found]" after clearing.
            lblTitle.Content = $"Card Events - [{ (dgCardSwipeEvents.DataContext is IEnumerable<SwipeEventDescription> ? (dgCardSwipeEvents.DataContext as IEnumerable<SwipeEventDescription>).Count() : 0) } Events Found]";

            // BuildCsv reads the DataContext back as a row list, so export stays disabled whenever
            // it is not one.
            btnExportEvents.IsEnabled = dgCardSwipeEvents.DataContext is IEnumerable<SwipeEventDescription>;

        }

        private async void SearchControl_SearchResults(object sender, SoltedexEventArgs<SearchCriteria> e)
        {

            // A null criteria clears the grid, and the DataContext change then resets the title
            // and disables export.
            if (e.Item == null)
            {
                dgCardSwipeEvents.DataContext = null;               
                return;
            }

            // The loading indicator is set through the dispatcher from a worker thread and awaited
            // before the synchronous query starts.
            await Task.Run(() => { Dispatcher.Invoke(() => { AccessControlMain.Current.ShowLoading(); }); });

            // The cast matches the table asked for; requesting SearchTable.CardEvents is what
            // makes the result a List<CardSwipeEvent>.
            List<CardSwipeEvent> list = (List<CardSwipeEvent>)SqlSearch.BuildQuery(SqlSearch.SearchTable.CardEvents, e.Item); 

            // After the message, an empty result still rebinds the grid to an empty list, so stale
            // rows from the previous search disappear.
            if (list == null || list.Count == 0)
            {
                AccessControlMain.Current.ShowMessageBox("No Event Found", "The search did not return any results.");                
            }

            GrabDescriptions(list);

            dgCardSwipeEvents.DataContext = SwipeEventsDesc;

            // The first row is the newest swipe; the check skips scrolling when there are no rows.
            if (SwipeEventsDesc.Count > 0)
                dgCardSwipeEvents.ScrollIntoView(SwipeEventsDesc[0]);

            // Colours only rows already realised; dgCardSwipeEvents_ScrollChanged handles the
            // rest.
            ChangeRowColour();         

            await Task.Run(() => { Dispatcher.Invoke(() => { AccessControlMain.Current.HideLoading();  }); });
        }



        private void GrabDescriptions(List<CardSwipeEvent> list)
        {
            CardSwipeEvents = list;
            SwipeEventsDesc = new List<SwipeEventDescription>();

            if (CardSwipeEvents == null)
                return;

            // Sorted ascending then reversed for newest first; OrderBy is stable, so swipes with
            // equal Time come out in reverse query order.
            CardSwipeEvents = CardSwipeEvents.OrderBy(o => o.Time).ToList();
            CardSwipeEvents.Reverse();

            // Build the descriptive texts

            SwipeEventsDesc = new List<SwipeEventDescription>();            

            for (int i = 0; i < CardSwipeEvents.Count; i++)
            {
                Door door = AccessControlStoredVariables.Doors.Find(x => x.DoorID == CardSwipeEvents[i].DoorID);
                Controller cont = AccessControlStoredVariables.DoorControllers.Find(x => x.ControllerID == CardSwipeEvents[i].ControllerID);
                EventType evt = AccessControlStoredVariables.EventsLookup.Find(x => x.EventID == CardSwipeEvents[i].EventID);
                UserAccess user = null;
                // The holder is found in two steps, card number to Card and then Card.UserID to
                // the holder; if either step finds nothing, the name fields stay empty.
                Card card = AccessControlStoredVariables.Cards.FirstOrDefault(x => x.CardNumber == CardSwipeEvents[i].CardNumber);

                if(card != null)
                    user = AccessControlStoredVariables.CardHolders.FirstOrDefault(u => u.UserID == card.UserID);

                // As in the other fallbacks, a missing controller or door shows its ID, a missing
                // event type shows empty text, and a missing colour becomes four zero bytes that
                // render transparent.
                SwipeEventsDesc.Add(new SwipeEventDescription
                {
                    Controller = cont == null ? CardSwipeEvents[i].ControllerID.ToString() : cont.Description,
                    Event = evt != null ? evt.Description : "",
                    Door = door == null ? CardSwipeEvents[i].DoorID.ToString() : door.Description,
                    Time = CardSwipeEvents[i].Time,
                    CardNumber = CardSwipeEvents[i].CardNumber,
                    FirstName = user != null ? user.Firstname : "",
                    Surname = user != null ? user.Surname : "",
                    Color = evt?.Colour != null ? evt.Colour.ToArray() : new byte[4]
                });
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Caps the search panel at 20 units less than this control's current height.
            searchControl.MaxHeight = ActualHeight - 20;
        }

        private string BuildCsv()
        {
            // Uses whatever list the grid is bound to; the export button is enabled only while
            // that is a row list.
            List<SwipeEventDescription> listToExport = (dgCardSwipeEvents.DataContext as IEnumerable<SwipeEventDescription>).ToList();

            System.Text.StringBuilder stringCSV = new System.Text.StringBuilder();

            stringCSV.AppendLine();
            stringCSV.AppendLine("------=============------");
            stringCSV.AppendLine("SEARCH PARAMETERS");
            stringCSV.AppendLine("------=============------");
            stringCSV.AppendLine();

            // Parameter lines echo the search control's combo-box text as "label,value" pairs.
            stringCSV.AppendLine($"By Event Type,{searchControl.cbEventTypes.Text}");
            stringCSV.AppendLine($"By Area,{searchControl.cbAreas.Text}");
            stringCSV.AppendLine($"By Door,{searchControl.cbDoors.Text}");
            stringCSV.AppendLine($"By Person,{searchControl.cbName.Text}");
            stringCSV.AppendLine($"By Cards,{searchControl.cbCard.Text}");
            // Either end of the date range prints "Not Set" when no value was chosen.
            stringCSV.AppendLine($"Start Range,{(searchControl.CurrentSearchParameters.StartDateTimeSearch.HasValue ? searchControl.CurrentSearchParameters.StartDateTimeSearch.Value.ToString("dddd dd MMMM yyyy h:mm tt") : "Not Set")}");
            stringCSV.AppendLine($"End Range,{(searchControl.CurrentSearchParameters.EndDateTimeSearch.HasValue ? searchControl.CurrentSearchParameters.EndDateTimeSearch.Value.ToString("dddd dd MMMM yyyy h:mm tt") : "Not Set")}");
            stringCSV.AppendLine();

            stringCSV.AppendLine("------=============------");
            stringCSV.AppendLine("SEARCH RESULTS");
            stringCSV.AppendLine("------=============------");
            stringCSV.AppendLine();

            stringCSV.Append("Time,");
            stringCSV.Append("Event,");
            stringCSV.Append("Controller,");
            stringCSV.Append("Door,");
            stringCSV.Append("Card Number,");
            stringCSV.Append("First Name,");
            stringCSV.Append("Surname");
            stringCSV.AppendLine();

            // Export order is oldest first, unlike the grid; each row has seven fields matching
            // the seven header names, with no comma after Surname.
            foreach (SwipeEventDescription item in listToExport.OrderBy(a => a.Time))
            {
                stringCSV.AppendFormat("{0},", item.Time.ToString("dddd dd MMMM yyyy h:mm tt"));
                stringCSV.AppendFormat("{0},", item.Event);
                stringCSV.AppendFormat("{0},", item.Controller);
                stringCSV.AppendFormat("{0},", item.Door);
                stringCSV.AppendFormat("{0},", item.CardNumber);
                stringCSV.AppendFormat("{0},", item.FirstName);
                stringCSV.AppendFormat("{0}", item.Surname);
                stringCSV.AppendLine();
            }

            return stringCSV.ToString();
        }

        private void btnExportEvents_Click(object sender, RoutedEventArgs e)
        {
            searchControl.ExportEvents(BuildCsv());
        }

        /// <summary>
        /// Yields a null entry when the grid, its DataContext or an enumerable source is missing,
        /// which ChangeRowColour's null check skips. Otherwise it returns only rows whose
        /// containers are generated, so with virtualisation only the realised rows are returned.
        /// </summary>
        public IEnumerable<DataGridRow> GetDataGridRows(DataGrid grid)
        {
            if(null == grid)
                yield return null;

            if (null == grid.DataContext)
                yield return null;

            System.Collections.IEnumerable itemsSource = grid.DataContext as System.Collections.IEnumerable;

            if (null == itemsSource) yield return null;

            if (itemsSource != null)
                foreach (var item in itemsSource)
                {
                    if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row) yield return row;
                }
        }

        /// <summary>
        /// Guard flag that makes a call arriving while a colouring pass is running return without
        /// doing anything.
        /// </summary>
        bool isLoadingColours = false;

        private void ChangeRowColour()
        {
            if (isLoadingColours)
                return;

            isLoadingColours = true;

            try
            {

                List<DataGridRow> rows = GetDataGridRows(dgCardSwipeEvents).ToList();

                if (rows == null || rows.Count == 0)
                    return;

                foreach (DataGridRow row in rows)
                {
                    if (row != null && row is DataGridRow)
                    {
                        DataGridRow r = (DataGridRow)row;
                        // The row's DataContext must be a SwipeEventDescription whose Color has at
                        // least four bytes; otherwise an exception ends the pass in the empty
                        // catch.
                        byte[] color = (r.DataContext as SwipeEventDescription).Color;

                        r.Background = new SolidColorBrush(Color.FromArgb(128, color[1], color[2], color[3]));

                        // Example: {0, 0, 120, 255} gives alpha 128 with green 120 and blue 255, a
                        // half-transparent blue; an all-zero array yields FromArgb(0, 0, 0, 0), so
                        // the row is fully transparent.
                        if (color.All(c => c == 0))
                        {
                            r.Background = new SolidColorBrush(Color.FromArgb(color[0], color[1], color[2], color[3]));
                        } else {
                        r.Background = new SolidColorBrush(Color.FromArgb(128, color[1], color[2], color[3]));

                        }
                    }
                }
            }
            catch
            { }
            finally
            {
                // Reset in finally so that an early return or a swallowed exception cannot leave
                // later passes blocked.
                isLoadingColours = false;
            }
        }

        private void dgCardSwipeEvents_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling realises new rows, which have no colour until this pass reaches them.
            ChangeRowColour();
        }
    }
}
