using Newtonsoft.Json;
using VelraVia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using AccessControlLibrary.AccessController;
using AccessControlLibrary.Common.Events;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for SearchEvents.xaml
    /// </summary>
    public partial class SearchEvents : UserControl
    {
        #region Events
        /// <summary>
        /// Event used to fire when a search result is on occurence
        /// </summary>
        public event EventHandler<SoltedexEventArgs<SearchCriteria>> SearchResults;

        /// <summary>
        /// Method called to fire the search result event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnSearchResults(SoltedexEventArgs<SearchCriteria> e)
        {
            // Copy the delegate first so a handler removed on another thread between the null
            // check and the call cannot cause a null reference.
            EventHandler<SoltedexEventArgs<SearchCriteria>> handler = SearchResults;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Variables
        /// <summary>
        /// Each list is rebuilt from the manager or stored variables on load or on a parent
        /// selection change; combo box items hold references to these objects in their Tag.
        /// </summary>
        private List<EventType> EventTypeList;      // list of all event types available
        private List<Area> AreaList;                // list of all areas available
        private List<Door> DoorList;                // list of all doors available
        private List<Card> CardList;                // list of all cards available
        #endregion

        #region Properties
        /// <summary>
        /// The search parameters last used
        /// </summary>
        public SearchCriteria CurrentSearchParameters { get; set; }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public SearchEvents()
        {
            InitializeComponent();          // initialise components
            this.Loaded += SearchEvents_Loaded;

            // AreaList and DoorList start null and are only filled once the Loaded handler and the
            // area selection handler run, so PopulateArea or PopulateDoors called before that
            // would throw.
            EventTypeList = new List<EventType>();
            CardList = new List<Card>();

            // The combo boxes are still empty here, so index 0 selects nothing; this call mainly
            // disables the date pickers and clears their values before the control is shown.
            ResetSearch();                  // reset the search parameters
        }

        /// <summary>
        /// Method allows the hiding of search parameters
        /// </summary>
        /// <param name="visibility"></param>
        public void HideSearchFields(HiddenElement[] visibility)
        {
            foreach (HiddenElement element in visibility)
            {
                switch (element)
                {
                    case HiddenElement.EventType:
                        this.spEventType.Visibility = Visibility.Collapsed;
                        break;
                    case HiddenElement.Area:
                        this.spArea.Visibility = Visibility.Collapsed;
                        break;
                    case HiddenElement.Door:
                        this.spDoor.Visibility = Visibility.Collapsed;
                        break;
                    case HiddenElement.CardName:
                        this.spCard.Visibility = Visibility.Collapsed;
                        break;
                    case HiddenElement.StartTime:
                        this.gbStartTime.Visibility = Visibility.Collapsed;
                        break;
                    case HiddenElement.EndTime:
                        this.gbEndTime.Visibility = Visibility.Collapsed;
                        break;
                    default:
                        break;
                }
            }
        }

        // Loaded event of the UserControl
        private async void SearchEvents_Loaded(object sender, RoutedEventArgs e)
        {
            // Names and cards are filled before event types and areas, so selecting index 0 below
            // triggers the area handler, which loads and lists the doors.
            ResetSearch();
            LoadEventType();   // populate event types
            LoadAreas();
            await PopulateNames();      // populate name
            await PopulateCards();      // populate
            PopulateEventType();
            PopulateArea();
            // Select the first index
            int firstIndex;
            // Setting cbAreas to 0 fires cbAreas_SelectionChanged, which fills DoorList and
            // cbDoors before cbDoors is set to index 0.
            this.cbEventTypes.SelectedIndex = firstIndex = this.cbAreas.SelectedIndex = this.cbDoors.SelectedIndex = 0;
        }

        /// <summary>
        /// Method resets the search parameters in the page
        /// </summary>
        private void ResetSearch()
        {
            // Select the first index
            int firstIndex;
            this.cbEventTypes.SelectedIndex = firstIndex = this.cbAreas.SelectedIndex = this.cbDoors.SelectedIndex = 0;
            // firstIndex holds the value of the chained assignment, 0, so every combo box lands on
            // its first entry, the "All" item where one exists.
            this.cbName.SelectedIndex = this.cbCard.SelectedIndex = firstIndex;
            this.chkEndDateTime.IsChecked = this.chkStartDateTime.IsChecked = false;
            // The handlers are called directly with a null event argument because changing
            // IsChecked from false to false raises no event.
            chkStartDateTime_CheckState(this.chkStartDateTime, null);
            chkEndDateTime_CheckState(this.chkEndDateTime, null);
        }

        #region Populating Functions

        /// <summary>
        /// Retrieve data from database for event types
        /// </summary>
        private void LoadEventType()
        {
            EventTypeList = AccessControlManager.ListEvents();
        }

        /// <summary>
        /// Populate the Event Types combo box
        /// </summary>
        private void PopulateEventType()
        {
            this.cbEventTypes.Items.Clear();
            this.cbEventTypes.Items.Add(new ComboBoxItem()
            {
                Content = "All",
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
            });
            // Items with empty descriptions are skipped; index 0 is always "All", with no Tag,
            // which the search reads as no event type filter.
            foreach (EventType tempType in EventTypeList.OrderBy(_event => _event.Description).ToList())
            {
                if (!string.IsNullOrEmpty(tempType.Description))
                {
                    this.cbEventTypes.Items.Add(new ComboBoxItem()
                    {
                        Content = tempType.Description,
                        Tag = tempType,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Center,
                    });
                }
            }
        }

        /// <summary>
        /// Retrieve data from database for area
        /// </summary>
        private void LoadAreas()
        {
            AreaList = AccessControlManager.ListAreas();
        }

        /// <summary>
        /// Populate the Area combo box
        /// </summary>
        private void PopulateArea()
        {
            this.cbAreas.Items.Clear();
            // "All" is added only for more than one area; with a single area, index 0 is that
            // area, and the selection handler then lists only its doors.
            if (AreaList.Count > 1)
            {
                this.cbAreas.Items.Add(new ComboBoxItem()
                {
                    Content = "All",
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                });
            }
            foreach (Area tempArea in AreaList.OrderBy(_area => _area.Description).ToList())
            {
                this.cbAreas.Items.Add(new ComboBoxItem()
                {
                    Content = tempArea.Description,
                    Tag = tempArea,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                });
            }
        }

        /// <summary>
        /// Populate the Doors combo box
        /// </summary>
        private void PopulateDoors()
        {
            this.cbDoors.Items.Clear();
            // Same rule as areas: one door gives no "All" entry, so index 0 is the door itself and
            // a search filters on it.
            if (DoorList.Count > 1)
            {
                this.cbDoors.Items.Add(new ComboBoxItem()
                {
                    Content = "All",
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                });
            }
            foreach (Door tempDoor in DoorList.OrderBy(_area => _area.Description).ToList())
            {
                this.cbDoors.Items.Add(new ComboBoxItem()
                {
                    Content = tempDoor.Description,
                    Tag = tempDoor,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                });
            }
        }

        /// <summary>
        /// Populate the Name combo box
        /// </summary>
        private async Task PopulateNames()
        {
            await Task.Run(() =>
            {
                // The work is sent straight back to the UI thread because the combo box can only
                // be changed there, so Task.Run only moves the wait off the caller.
                this.Dispatcher.Invoke(() =>
                {
                    this.cbName.Items.Clear();
                    this.cbName.Items.Add(new ComboBoxItem()
                    {
                        Content = "All",
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Center,
                    });
                    var cardholders = AccessControlStoredVariables.CardHolders
                        .OrderBy(x => x.Firstname)
                        .ThenBy(x => x.Surname)
                        .ToList();
                    if (cardholders != null)
                    {
                        foreach (UserAccess tempName in cardholders)
                        {
                            this.cbName.Items.Add(new ComboBoxItem()
                            {
                                Content = string.Format("{0} {1}", tempName.Firstname, tempName.Surname),
                                Tag = tempName,
                                HorizontalContentAlignment = HorizontalAlignment.Left,
                                VerticalContentAlignment = VerticalAlignment.Center,
                            });
                        }
                    }
                    // Selecting "All" raises cbName_SelectionChanged, which sets CardList to every
                    // card and fills the card box.
                    this.cbName.SelectedIndex = 0;
                });
            });
        }

        /// <summary>
        /// Populate the Card combo box
        /// </summary>
        private async Task PopulateCards()
        {
            await Task.Run(() =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.cbCard.Items.Clear();
                    // "All" appears only for more than one card, so one card at index 0 is a
                    // filter on that card, and no cards leaves the box empty with no selection.
                    if (CardList.Count > 1)
                    {
                        this.cbCard.Items.Add(new ComboBoxItem()
                        {
                            Content = "All",
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            VerticalContentAlignment = VerticalAlignment.Center,
                        });
                    }
                    if (CardList != null)
                    {
                        foreach (Card tempCard in CardList)
                        {
                            this.cbCard.Items.Add(new ComboBoxItem()
                            {
                                Content = string.Format("{0}", tempCard.CardNumber),
                                Tag = tempCard,
                                HorizontalContentAlignment = HorizontalAlignment.Left,
                                VerticalContentAlignment = VerticalAlignment.Center,
                            });
                        }
                    }
                    this.cbCard.SelectedIndex = 0;
                });
            });
        }

        #endregion

        #region Date and Time Controls

        // Chech the start date check box state
        private void chkStartDateTime_CheckState(object sender, RoutedEventArgs e)
        {
            this.spStartDateTime.IsEnabled = (bool)this.chkStartDateTime.IsChecked;
            // Enabling a picker fills in the current time; disabling it clears the value to null,
            // which the search treats as an open bound.
            this.dtPickerStart.Value = ((bool)this.chkStartDateTime.IsChecked == false) ? null : DateTime.Now as DateTime?;
        }

        // Check the end date check box state
        private void chkEndDateTime_CheckState(object sender, RoutedEventArgs e)
        {
            this.spEndDateTime.IsEnabled = (bool)this.chkEndDateTime.IsChecked;
            this.dtPickerEnd.Value = ((bool)this.chkEndDateTime.IsChecked == false) ? null : DateTime.Now as DateTime?;
        }

        #endregion

        #region Selection Changed
        // Selection changes for Event Types combo box
        private void cbEventTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        // Selcetion changes for Name combo box
        private void cbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection of -1, such as after Items.Clear, leaves CardList as it was and only
            // refreshes the card box.
            if (this.cbName.SelectedIndex == 0)
            {
                // Card holder is "All"
                CardList = AccessControlStoredVariables.Cards.OrderBy(x => x.CardNumber).ToList();
            }
            else if (this.cbName.SelectedIndex > 0)
            {
                // Card holder selected individualy
                ComboBoxItem cbiName = this.cbName.SelectedItem as ComboBoxItem;        // get the combo box item
                if (cbiName != null)                                                    // cast check (guaranteed passed)
                {
                    UserAccess user = cbiName.Tag as UserAccess;
                    // Only this cardholder's cards are kept, matched on UserID, so the card box
                    // lists just their cards.
                    CardList = AccessControlStoredVariables.Cards.FindAll(c => c.UserID == user.UserID);
                }
            }
            // Not awaited, so the next line may run before the card box has been refilled.
            PopulateCards();
            this.cbCard.SelectedIndex = 0;
        }

        // Selection changes for Areas combo box
        private void cbAreas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is "All" only when there is more than one area; with one area it loads every
            // door instead of that area's doors.
            if (this.cbAreas.SelectedIndex == 0)
            {
                // When "All" is selected
                DoorList = AccessControlManager.ListDoors();
            }
            else if (this.cbAreas.SelectedIndex > 0)
            {
                // When any ordinary event type is selected
                ComboBoxItem cbiArea = this.cbAreas.SelectedItem as ComboBoxItem;           // get the combo box item
                if (cbiArea != null)                                                        // cast check (guaranteed passed)
                {
                    Area temp = cbiArea.Tag as Area;
                    DoorList = AccessControlManager.ListDoorsByArea(temp.AreaID);
                }
            }
            PopulateDoors();
            this.cbDoors.SelectedIndex = 0;
        }
        #endregion

        #region Search & Clear Button Click Events
        // Search Events button click event
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Put all the data collected into the SearchCriteria class
            SearchCriteria search = new SearchCriteria();   // create a new search criteria object

            Area selectedArea = null;
            ComboBoxItem cbiEvent = this.cbEventTypes.SelectedItem as ComboBoxItem;
            ComboBoxItem cbiArea = this.cbAreas.SelectedItem as ComboBoxItem;           // get the combo box item
            ComboBoxItem cbiDoor = this.cbDoors.SelectedItem as ComboBoxItem;
            ComboBoxItem cbiName = this.cbName.SelectedItem as ComboBoxItem;            // get the combo box item
            ComboBoxItem cbiCard = this.cbCard.SelectedItem as ComboBoxItem;            // get the combo box item

            // Find the corresponding event type data and indentification in a search criteria
            if (cbiEvent != null)                                                       // cast check (guaranteed passed)
            {
                EventType temp = cbiEvent.Tag as EventType;
                search.EventSearch = temp;
            }
            // Find the corresponding Area
            if (cbiArea != null)                                                        // cast check (guaranteed passed)
            {
                selectedArea = cbiArea.Tag as Area;
            }
            // Find the cards corresponding to the inputted name
            if (cbiCard != null)
            {
                // An "All" card item has no Tag, so its Card is null and the list gets every card
                // of the chosen person, or is not used when the name is "All".
                search.CardSearch = new List<Card>();               // initialise card search list
                Card single = cbiCard.Tag as Card;  // get the combo box item
                if (single != null)                                                     // cast check (guaranteed passed)
                {
                    search.CardSearch.Add(single);
                }
                else if (cbiName != null && cbiName?.Tag != null)
                {
                    try
                    {
                        bool userNotUndefined = (cbiName.Tag is UserAccess) && (cbiName.Tag as UserAccess) != null;
                        // CardList here holds the selected person's cards, set in
                        // cbName_SelectionChanged.
                        if (userNotUndefined) search.CardSearch.AddRange(CardList);
                    }
                    catch (Exception) { }
                }
                else
                {
                    search.CardSearch = null;
                }
            }
            else if (!string.IsNullOrEmpty(cbCard.Text) && !string.IsNullOrWhiteSpace(cbCard.Text))
            {
                int requiredCardNo;
                // Used only when no item is chosen and text was typed; the number is searched as a
                // Card with just CardNumber set. For example " 1234 " is trimmed and searched as
                // 1234.
                if (int.TryParse(cbCard.Text.Trim(), out requiredCardNo))
                {
                    search.CardSearch = new List<Card>()
                    {
                        new Card() { CardNumber = requiredCardNo }
                    };
                }
                else
                {
                    // On an invalid number no search is run.
                    AccessControlMain.Current.ShowMessageBox("Invalid Card Parameter",
                        "You have entered an invalid card number. Please ensure that the card is a number and does not contain any spaces, letters or other special characters.");
                    return;
                }
            }
            else if (cbiName?.Tag is UserAccess)
            {
                // A card holder with no cards: the empty list matches no card.
                search.CardSearch = new List<Card>();
            }
            // Find the doors corresponding to the inputed area
            if (cbiDoor != null)
            {
                search.DoorSearch = new List<Door>();   // initialise door search list
                Door singleDoor = cbiDoor.Tag as Door;
                // An "All" door item has no Tag; if an area is chosen, every door from DoorList,
                // the area's doors, is added. With area "All", DoorSearch is an empty list.
                if (singleDoor != null)                     // cast check (guaranteed passed)
                {
                    // Specific door has been selected
                    search.DoorSearch.Add(singleDoor);
                }
                else if (selectedArea != null)              // cast check (guaranteed passed)
                {
                    // All the doors are selected (Inspect the area id if required)
                    search.DoorSearch.AddRange(DoorList);
                }
            }
            // Find the date timestamp
            search.StartDateTimeSearch = this.dtPickerStart.Value;      
            search.EndDateTimeSearch = this.dtPickerEnd.Value;
            // Stored before firing the event so handlers can read the same criteria from
            // CurrentSearchParameters.
            CurrentSearchParameters = search;
            /* Fire event for the search results */
            OnSearchResults(new SoltedexEventArgs<SearchCriteria>(search));
        }

        // Clear Search button click event
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            ResetSearch();  // reset the search parameters
            // A null payload tells listeners the search was cleared, not that a search was run.
            CurrentSearchParameters = null;
            /* Fire event for the search results */
            OnSearchResults(new SoltedexEventArgs<SearchCriteria>(null));
        }
        #endregion

        #region Inner Types
        /// <summary>
        /// A null property means that filter is not used; the date values come straight from the
        /// pickers and stay null when the checkbox is off.
        /// </summary>
        public class SearchCriteria
        {
            public EventType EventSearch { get; set; } = null;
            public List<Door> DoorSearch { get; set; } = null;
            public List<Card> CardSearch { get; set; } = null;
            public DateTime? StartDateTimeSearch { get; set; } = null;
            public DateTime? EndDateTimeSearch { get; set; } = null;
        }

        public enum HiddenElement
        {
            EventType, Area, Door, CardName, StartTime, EndTime
        }
        #endregion

        /// <summary>
        /// Export Events
        /// </summary>
        /// <param name="csv"></param>
        public async void ExportEvents(string csv)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "CSV (Comma-Separated Values) File|*.csv";
            dlg.Title = "Export CSV";
            bool? result = dlg.ShowDialog();
            if (result == true && dlg.FileName != "")
            {
                try
                {
                    AccessControlMain.Current.ShowLoading("Exporting Events to File");
                    // Disposing the writer flushes and closes the file before the completion
                    // message. The UI stays responsive during the asynchronous write.
                    using (var outputFile = new StreamWriter(dlg.FileName))
                        await outputFile.WriteAsync(csv);
                    AccessControlMain.Current.HideLoading();
                    AccessControlMain.Current.ShowMessageBox("Export File", "Export complete.");
                }
                catch (Exception ex)
                {
                    // The loading overlay is hidden on failure as well so it does not stay up
                    // after an error.
                    AccessControlMain.Current.HideLoading();
                    AccessControlMain.Current.ShowMessageBox("Export File Error", "Could not export.\r" + ex.Message);
                }
            }
        }
    }
}
