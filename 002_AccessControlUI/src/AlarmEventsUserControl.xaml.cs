/*
 * Shows alarm events from a search in a data grid and exports them as CSV. When the search control
 * raises SearchResults, the handler runs the query. GrabDescriptions then turns each AlarmEvent
 * into a display row, using AccessControlStoredVariables to look up the door, controller and
 * event-type text, and the row list becomes the grid's DataContext. Setting the DataContext
 * refreshes the title and the export button. ChangeRowColour then tints the rows that exist, and
 * runs again on every scroll. BuildCsv reads the grid's current rows and the search control's
 * fields, so an export reflects the last search shown.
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
    /// Interaction logic for AlarmEventsUserControl.xaml
    /// </summary>
    public partial class AlarmEventsUserControl
    {
        /// <summary>
        /// One display row of the grid; ChangeRowColour reads indexes 1 to 3 of Color as red, green
        /// and blue.
        /// </summary>
        public class AlarmEventDescription
        {
            public DateTime Time { get; set; }
            public string Event { get; set; }
            public string Controller { get; set; }
            public string Door { get; set; }
            public byte[] Color { get; set; } 
        }

        /// <summary>
        /// Raw results of the last search, reordered newest first by GrabDescriptions.
        /// </summary>
        private List<AlarmEvent> AlarmEvents;
        /// <summary>
        /// Rows bound to the grid; null until the first search, then a new list on each search,
        /// empty rather than null when nothing was found.
        /// </summary>
        private List<AlarmEventDescription> AlarmEventsDesc;

        public AlarmEventsUserControl()
        {
            InitializeComponent();

            AlarmEvents = new List<AlarmEvent>();

            dgAlarmEvents.DataContextChanged += DgAlarmEvents_DataContextChanged;

            Loaded += AlarmEventsUserControl_Loaded;

            // Every search, including a cleared one whose Item is null, comes through this
            // handler.
            searchControl.SearchResults += SearchControl_BeginSearch;              

        }

        private void DgAlarmEvents_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            dgAlarmEvents.UpdateLayout();

            // A null or non-matching DataContext counts as zero, so after a cleared search the
            // title reads "Alarm Events - [0 Events Found]".
            lblTitle.Content = $"Alarm Events - [{ (dgAlarmEvents.DataContext is IEnumerable<AlarmEventDescription> ? (dgAlarmEvents.DataContext as IEnumerable<AlarmEventDescription>).Count() : 0) } Events Found]";

            // Export is only enabled while the grid holds a row list, which BuildCsv relies on
            // because it reads that list back.
            btnExportEvents.IsEnabled = dgAlarmEvents.DataContext is IEnumerable<AlarmEventDescription>;

        }

        private async void SearchControl_BeginSearch(object sender, SoltedexEventArgs<SearchCriteria> e)
        {

            // A null criteria object clears the grid; the DataContext change then resets the title
            // and disables export.
            if (e.Item == null)
            {
                dgAlarmEvents.DataContext = null;               
                return;
            }

            // The loading indicator is shown by marshalling back to the UI thread from a worker,
            // and this is awaited so it is in place before the query below runs.
            await Task.Run(() => { Dispatcher.Invoke(() => { AccessControlMain.Current.ShowLoading(); }); });

            // BuildQuery's result is cast to the type of table requested, so this cast depends on
            // passing SearchTable.AlarmEvents.
            List<AlarmEvent> list = (List<AlarmEvent>)SqlSearch.BuildQuery(SqlSearch.SearchTable.AlarmEvents, e.Item);

            // An empty result still falls through, so the grid is rebound to an empty list and the
            // title shows zero.
            if (list == null || list.Count == 0)
            {
                AccessControlMain.Current.ShowMessageBox("No Event Found", "The search did not return any results.");               
            }

            GrabDescriptions(list);

            dgAlarmEvents.DataContext = AlarmEventsDesc;

            // Guarded because an empty result has no first row; the list is newest first, so this
            // brings the latest event into view.
            if (AlarmEventsDesc.Count > 0)
                dgAlarmEvents.ScrollIntoView(AlarmEventsDesc[0]);

            // Only rows whose containers exist now are coloured here; the rest are coloured as
            // they scroll into view.
            ChangeRowColour();         

            await Task.Run(() => { Dispatcher.Invoke(() => { AccessControlMain.Current.HideLoading();  }); });
        }

        private void AlarmEventsUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            searchControl.HideSearchFields(new[] { HiddenElement.CardName });
        }

        private void GrabDescriptions(List<AlarmEvent> list)
        {
            AlarmEvents = list;
            AlarmEventsDesc = new List<AlarmEventDescription>();

            if (AlarmEvents == null)
                return;

            // Ascending sort then Reverse gives newest first; because OrderBy is stable, events
            // with equal Time end up in the reverse of their query order.
            AlarmEvents = AlarmEvents.OrderBy(o => o.Time).ToList();
            AlarmEvents.Reverse();

            // Build the descriptive texts

            AlarmEventsDesc = new List<AlarmEventDescription>();

            for (int i = 0; i < AlarmEvents.Count; i++)
            {
                // When a lookup finds nothing, the fallbacks are these: the controller shows its
                // ID, the event shows empty text, the door shows its ID or empty text when the
                // event has no door, and the colour becomes an all-zero array, which
                // ChangeRowColour renders transparent.
                Door door = AccessControlStoredVariables.Doors.Find(x => x.DoorID == AlarmEvents[i].DoorID);
                Controller cont = AccessControlStoredVariables.DoorControllers.Find(x => x.ControllerID == AlarmEvents[i].ControllerID);
                EventType evt = AccessControlStoredVariables.EventsLookup.Find(x => x.EventID == AlarmEvents[i].EventID);

                AlarmEventsDesc.Add(new AlarmEventDescription
                {
                    Controller = cont == null ? AlarmEvents[i].ControllerID.ToString() : cont.Description,
                    Event = evt != null ? evt.Description : "",
                    Door = door == null ? (AlarmEvents[i].DoorID == null ? "" : AlarmEvents[i].DoorID.Value.ToString()) : door.Description,
                    Time = AlarmEvents[i].Time,
                    Color = evt?.Colour != null ? evt.Colour.ToArray() : new byte[4]
                });
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the search panel 20 units shorter than this control so it stays within it.
            searchControl.MaxHeight = ActualHeight - 20;
        }        
        
        private string BuildCsv()
        {
            // Reads rows back from the grid rather than from AlarmEventsDesc; only reached while
            // export is enabled, that is, while the DataContext is a row list.
            List<AlarmEventDescription> listToExport = (dgAlarmEvents.DataContext as IEnumerable<AlarmEventDescription>).ToList();

            System.Text.StringBuilder stringCSV = new System.Text.StringBuilder();

            stringCSV.AppendLine();
            stringCSV.AppendLine("------=============------");
            stringCSV.AppendLine("SEARCH PARAMETERS");
            stringCSV.AppendLine("------=============------");
            stringCSV.AppendLine();

            // Each parameter line is a "label,value" pair taken from the search control's visible
            // combo-box text.
            stringCSV.AppendLine($"By Event Type,{searchControl.cbEventTypes.Text}");
            stringCSV.AppendLine($"By Area,{searchControl.cbAreas.Text}");
            stringCSV.AppendLine($"By Door,{searchControl.cbDoors.Text}");
            stringCSV.AppendLine($"By Person,{searchControl.cbName.Text}");
            stringCSV.AppendLine($"By Cards,{searchControl.cbCard.Text}");
            // An unset end of the date range is written as "Not Set".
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
            stringCSV.Append("Door");
            stringCSV.AppendLine();

            // Rows are written oldest first, the opposite of the grid's newest-first order.
            foreach (AlarmEventDescription item in listToExport.OrderBy(a => a.Time))
            {
                stringCSV.AppendFormat("{0},", item.Time.ToString("dddd dd MMMM yyyy h:mm tt"));
                stringCSV.AppendFormat("{0},", item.Event);
                stringCSV.AppendFormat("{0},", item.Controller);
                stringCSV.AppendFormat("{0},", item.Door);
                stringCSV.AppendLine();
            }

            return stringCSV.ToString();
        }

        private void btnExportEvents_Click(object sender, RoutedEventArgs e)
        {
            searchControl.ExportEvents(BuildCsv());
        }

        /// <summary>
        /// ContainerFromItem returns a row only for items whose container has been generated, so
        /// with a virtualising grid this yields just the realised rows.
        /// </summary>
        public IEnumerable<DataGridRow> GetDataGridRows(DataGrid grid)
        {
            System.Collections.IEnumerable itemsSource = grid.DataContext as System.Collections.IEnumerable;
            if (null == itemsSource) yield return null;
            foreach (var item in itemsSource)
            {
                if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row) yield return row;
            }
        }

        /// <summary>
        /// Set while ChangeRowColour runs so that a nested call returns at once instead of
        /// recolouring the same rows.
        /// </summary>
        bool isLoadingColours = false;

        private void ChangeRowColour()
        {
            if (isLoadingColours)
                return;

            isLoadingColours = true;

            try
            {

                List<DataGridRow> rows = GetDataGridRows(dgAlarmEvents).ToList();

                if (rows == null || rows.Count == 0)
                    return;

                foreach (DataGridRow row in rows)
                {
                    if (row != null && row is DataGridRow)
                    {
                        DataGridRow r = (DataGridRow)row;
                        // Indexing color[1] to color[3] needs at least four bytes; a shorter array
                        // throws, and the empty catch ends the pass, leaving the remaining rows
                        // uncoloured.
                        byte[] color = (r.DataContext as AlarmEventDescription).Color;

                        r.Background = new SolidColorBrush(Color.FromArgb(128, color[1], color[2], color[3]));                        

                        // Example: {0, 200, 0, 0} is not all zero, so the row gets alpha 128 with
                        // red 200, a half-transparent red; an all-zero array gives FromArgb(0, 0,
                        // 0, 0), fully transparent, so byte 0 never sets a visible alpha.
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
                // Cleared in finally so that the early return and any swallowed exception both
                // leave the guard open for the next call.
                isLoadingColours = false;
            }
        }
    

        private void dgAlarmEvents_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Rows realised by scrolling get their colour here, since the pass at search time only
            // reached the rows that existed then.
            ChangeRowColour();
        }
    }
}
