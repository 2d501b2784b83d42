/*
 * Shows card holders in a grid, narrowed by category and search text, and runs the add, edit,
 * delete, enable and issue-card dialogs. It also pushes card lists to door and elevator
 * controllers. LoadUsers and LoadUsersByCategory rebind the grid from the cached lists in
 * AccessControlStoredVariables, refreshing them from the database on request, and ApplyFilter
 * installs a view filter on the bound view. SyncCardsToPickedControllers reconnects sockets and
 * builds one card list per controller. It records each pending upload as a null entry in
 * SuccessAccessUpload or SuccessElevatorUpload, then starts QueueSomeWork on a pool thread.
 * Completion handlers and SyncElevators fill those entries with true or false, while the sync
 * method polls until none is null and then reports or retries. Only one sync runs at a time,
 * guarded by the global IsSyncing flag.
 */
using AccessControlLibrary.AccessController;
using static AccessControlLibrary.LiftController.LiftControlDatabaseManager;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxviLio;
using VelraVia;
using VelraVia.MessageBox;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity.Infrastructure;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AccessControlUI
{
    public partial class CardAccessUserControl : UserControl
    {       
        /// <summary>
        /// Unit names indexed by the power of 1024 that SizeSuffix computes: index 0 is bytes, 1 is
        /// KB, and so on up to YB at index 8.
        /// </summary>
        static readonly string[] SizeSuffixes = {"bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"};

        /// <summary>
        /// Comparer used as the view's CustomSort for the Address and FobCount columns, which have
        /// no plain property to sort on. It sorts by the text each value converter produces from a
        /// row's UserID.
        /// </summary>
        public class ResultSort : IComparer
        {
            private ListSortDirection _direction;
            private string _sortMember;

            public ResultSort(ListSortDirection direction, string sortMember)
            {
                _direction = direction;
                _sortMember = sortMember;
            }

            /// <summary>
            /// Both strings start empty, so for any other sort member CompareTo returns 0 and the
            /// rows keep their relative order. Descending swaps the operands instead of negating
            /// the result. The comparison is string.CompareTo on the converted text, not a numeric
            /// comparison.
            /// </summary>
            public int Compare(object x, object y)
            {
                string leftItem = string.Empty, rightItem = string.Empty;

                switch (_sortMember)
                {
                    case "Address":
                        // The converter is called directly with null target type, parameter and
                        // culture, outside any binding.
                        leftItem = new AddressValueConverter().Convert((x as UserAccess).UserID, null, null, null).ToString();
                        rightItem = new AddressValueConverter().Convert((y as UserAccess).UserID, null, null, null).ToString();
                        break;

                    case "FobCount":
                        leftItem = new FobCountValueConverter().Convert((x as UserAccess).UserID, null, null, null).ToString();
                        rightItem = new FobCountValueConverter().Convert((y as UserAccess).UserID, null, null, null).ToString();
                        break;
                }

                return _direction == ListSortDirection.Ascending ? leftItem.CompareTo(rightItem) : rightItem.CompareTo(leftItem);

            }
        }

        /// <summary>
        /// Takes over sorting only for the Address and FobCount columns. For any other column the
        /// handler returns before setting e.Handled, so the DataGrid applies its own
        /// SortDescriptions as usual.
        /// </summary>
        private void SearchResults_Sorting(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                DataGridColumn column = e.Column;
                if (column.SortMemberPath != "Address" && column.SortMemberPath != "FobCount")
                    return;
                IComparer comparer = null;

                // Marking the event handled stops the DataGrid from applying its default sort for
                // this column, which would otherwise run on top of the custom comparer.
                e.Handled = true;

                //get the current sort direction
                ListSortDirection sortDirection = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                // Set by hand because a handled Sorting event leaves the column's sort arrow
                // unchanged.
                column.SortDirection = sortDirection;

                // CustomSort exists only on ListCollectionView, so the default view must be one.
                // If it is another view type, this cast throws and the catch below only logs the
                // error.
                ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(dgUsers.ItemsSource);

                //set the sort order
                comparer = new ResultSort(sortDirection, column.SortMemberPath);
                // In WPF, assigning CustomSort clears the view's SortDescriptions, including the
                // Firstname and Surname ones from ApplyDefaultSort, and re-sorts using the
                // comparer.
                lcv.CustomSort = comparer;
            }
            catch (Exception ex)
            {
                // Errors here are only written to the console; the grid keeps whatever sort it
                // already had.
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sorts the bound view by first name, then surname. The descriptions are cleared first so
        /// repeated calls after each reload do not stack duplicate keys.
        /// </summary>
        public void ApplyDefaultSort()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(dgUsers.ItemsSource);

            if (view != null && view.CanSort)
            {
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription("Firstname", ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription("Surname", ListSortDirection.Ascending));
            }
        }

        /// <summary>
        /// A blank or whitespace search installs a filter that accepts every row. Otherwise a
        /// predicate matches rows by card number when the text is an integer, and by full name when
        /// it is not. The filter is always assigned through the Dispatcher, so it is set on the UI
        /// thread even when wrapped in Task.Run. The predicate runs for every row each time the
        /// view refreshes.
        /// </summary>
        public async Task ApplyFilter(string searchName)
        {
            //Check if the search parameter contains anything to search, if not then show all data
            if (string.IsNullOrWhiteSpace(searchName))
            {
                this.Dispatcher.Invoke(() =>
                {
                    var view = CollectionViewSource.GetDefaultView(dgUsers.ItemsSource);
                    if (view != null)
                        view.Filter = (e) => true;
                });
                
            }
            else
            {                               
                await Task.Run(() =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        var view = CollectionViewSource.GetDefaultView(dgUsers.ItemsSource);
                        if (view != null)
                            view.Filter = (e) =>
                            {
                                UserAccess _item = e as UserAccess;
                                
                                // The captured searchName is overwritten with its trimmed
                                // lower-case form on the first row, so later rows reuse the
                                // already normalised text.
                                searchName = searchName.Trim().ToLower();

                                // A non-null result means the search text parsed as a number, and
                                // the row then matches only if this user holds that card number.
                                // For example, "1234" never matches by name. A null result falls
                                // through to the name check.
                                bool? cardNumFound = IsCardUsed(_item.UserID, searchName);

                                if (cardNumFound != null)
                                    return cardNumFound.Value;

                                // Builds "firstname surname" in lower case so a search that spans
                                // the space matches. For example, "hn sm" matches John Smith.
                                var _uName = $"{_item.Firstname.Trim().ToLower()} {_item.Surname.Trim().ToLower()}";
                                if (_uName.Contains(searchName))
                                    return true;
                                else
                                    return false;
                            };
                    });
                });               
            }

            //hide loading again once filter has been added in the thread
            AccessControlMain.Current.HideLoading();
        }

        /// <summary>
        /// Returns null when the text is not an Int32, such as "abc" or a number too large for int,
        /// which signals the caller to match by name instead. Otherwise it checks the cached Cards
        /// list for that number paired with this user. Leading zeros are ignored, so "00123" looks
        /// for card 123.
        /// </summary>
        private bool? IsCardUsed(int userId, string cardNumber)
        {
            if (Int32.TryParse(cardNumber, out int _card))
                return AccessControlStoredVariables.Cards.Exists(c => c.CardNumber == _card && c.UserID == userId);
            return null;
        }

        /// <summary>
        /// With update true, both cached lists are re-read from the database before binding; with
        /// false, the cached lists are reused. It is async void, so callers continue before any
        /// search filter has been re-applied.
        /// </summary>
        public async void LoadUsers(bool update = false)
        {
            if (update)
            {                                              
                AccessControlStoredVariables.CardHolders = AccessControlManager.ListUserAccess();
                AccessControlStoredVariables.Cards = AccessControlManager.ListCards();
            }                        
            // The list is pre-ordered by name, and ApplyDefaultSort then places the same order on
            // the view, so header sorts can later be cleared back to it.
            dgUsers.DataContext = AccessControlStoredVariables.CardHolders.OrderBy(x => x.Firstname).ThenBy(x => x.Surname).ToList();

            ApplyDefaultSort();

            // Re-applies the current search after the list is replaced, because the new items get
            // a fresh default view without the old filter. IsNullOrWhiteSpace alone already covers
            // the empty case.
            if (!string.IsNullOrEmpty(txtSearchName.SearchText) && !string.IsNullOrWhiteSpace(txtSearchName.SearchText))
                await ApplyFilter(txtSearchName.SearchText);
        }

        /// <summary>
        /// Same as LoadUsers but binds only the cached holders whose UserCategoryID equals
        /// categoryId, so an unknown id gives an empty grid.
        /// </summary>
        public async void LoadUsersByCategory(int categoryId, bool update = false)
        {
            if (update)
            {
                AccessControlStoredVariables.CardHolders = AccessControlManager.ListUserAccess();
                AccessControlStoredVariables.Cards = AccessControlManager.ListCards();
            }
            dgUsers.DataContext = AccessControlStoredVariables.CardHolders.Where(x => x.UserCategoryID == categoryId).OrderBy(x => x.Firstname).ThenBy(x => x.Surname).ToList();

            ApplyDefaultSort();

            if (!string.IsNullOrEmpty(txtSearchName.SearchText) && !string.IsNullOrWhiteSpace(txtSearchName.SearchText))
                await ApplyFilter(txtSearchName.SearchText);
        }

        /// <summary>
        /// Debounce clock for the search box: it runs while the user is typing and is reset once
        /// the filter is applied.
        /// </summary>
        private Stopwatch searchTimer = new Stopwatch();
        /// <summary>
        /// Cancellation source for the current card sync. It is replaced at the start of each sync,
        /// handed to the loading overlay and the status panel so the user can cancel, checked by
        /// SyncElevators and the polling loop, and disposed when the sync method ends.
        /// </summary>
        private CancellationTokenSource ctsCardSync = new CancellationTokenSource();

        //Dict of controlller id and cards
        private Dictionary<int, List<CardDetails>> CardsToUploadDoors = new Dictionary<int, List<CardDetails>>();
        /// <summary>
        /// Elevator counterpart of CardsToUploadDoors, keyed by the socket ControllerID, which is
        /// matched against LiftControllerID.
        /// </summary>
        private Dictionary<int, List<CardDetails>> CardsToUploadElevators = new Dictionary<int, List<CardDetails>>();

        //Dict of controller ids and success results
        private Dictionary<int, bool?> SuccessAccessUpload = new Dictionary<int, bool?>();
        /// <summary>
        /// Elevator counterpart of SuccessAccessUpload, filled by SyncElevators and
        /// Elevator_BatchCardUploadComplete.
        /// </summary>
        private Dictionary<int, bool?> SuccessElevatorUpload = new Dictionary<int, bool?>();

        /// <summary>
        /// Current is set before anything else so other windows can reach this instance.
        /// LoadCategory must fill the list before SelectedIndex is set to 0, because that raises
        /// SelectionChanged, which loads the "All" view of users.
        /// </summary>
        public CardAccessUserControl()
        {
            InitializeComponent();
            CardAccessUserControl.Current = this;
            dgUsers.Sorting += SearchResults_Sorting;
            Loaded += CardAccessUserControl_Loaded;
            LoadCategory();
            lbUserCategory.SelectedIndex = 0;
            // Outside design time, the card upload status panel starts hidden; a sync shows it
            // once a pending upload is added.
            if (!AccessControlStoredVariables.DesignTime)
                AccessControlMain.Current.cardStatus.Hide();
        }

        private void CardAccessUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lbUserCategory.SelectedIndex = 0;
            // Caps the category list to the panel's height less a fixed offset. The check keeps
            // the resulting MaxHeight positive on a short panel.
            if (spLeftDockPanel.ActualHeight > 57.94)
                lbUserCategory.MaxHeight = spLeftDockPanel.ActualHeight - 57.94;
            // Applies the saved column visibility once the control is loaded and its columns
            // exist.
            UserGridDisplayMenu_LayoutChanged(null, displayUserMenu.DisplayOptions);
        }

        /// <summary>
        /// Changing category clears the search text and grid selection, then rebinds from the cache
        /// without a database refresh. An index of -1, which occurs after LoadCategory clears the
        /// items, is ignored.
        /// </summary>
        private void lbUserCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbUserCategory.SelectedIndex > -1)
            {
                txtSearchName.SearchText = string.Empty;
                dgUsers.SelectedIndex = -1;
                // The cast holds because LoadCategory adds ListBoxItems directly. The "All" item
                // has no Tag, so selectedCategory becomes null for it, and only index 0 then loads
                // every user.
                selectedCategory = ((ListBoxItem)lbUserCategory.SelectedItem).Tag as UserCategory;
                if (selectedCategory != null)
                {
                    lblCardTitle.Content = "Card Holders - [" + selectedCategory.Category + "]";
                    LoadUsersByCategory(selectedCategory.UserCategoryID, false);
                }
                else
                {
                    if (lbUserCategory.SelectedIndex == 0)
                    {
                        lblCardTitle.Content = "Card Holders - [All]";
                        LoadUsers(false);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the edit dialog for the row's user. ShowDialog returns bool?, and the cast throws
        /// if that is null, which the catch turns into a hidden overlay and a console message. On
        /// OK, the grid reloads with update true so the cached lists reflect the saved edit, and
        /// the user is offered a sync.
        /// </summary>
        private void EditRow(DataGridRow row)
        {
            AccessControlMain.Current.ShowLoading();
            try
            {
                if ((bool)new UserAccessWindow(WindowTypeEnum.Edit, (UserAccess)row.Item).ShowDialog())
                {
                    // An index above 0 means a real category is selected; index 0 is "All".
                    if (lbUserCategory.SelectedIndex > 0)
                        LoadUsersByCategory(selectedCategory.UserCategoryID, true);
                    else
                        LoadUsers(true);
                    AccessControlMain.Current.HideLoading();
                    SyncReminder();
                }
                else
                {
                    AccessControlMain.Current.HideLoading();
                }
            }
            catch (Exception ex)
            {
                AccessControlMain.Current.HideLoading();
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the row overload but takes the holder directly. The optional card number is
        /// passed on to UserAccessWindow.
        /// </summary>
        public void EditRow(UserAccess row, int? cardNumber = null)
        {
            AccessControlMain.Current.ShowLoading();
            try
            {
                if ((bool)new UserAccessWindow(WindowTypeEnum.Edit, row, cardNumber).ShowDialog())
                {
                    if (lbUserCategory.SelectedIndex > 0)
                        LoadUsersByCategory(selectedCategory.UserCategoryID, true);
                    else
                        LoadUsers(true);
                    AccessControlMain.Current.HideLoading();
                    SyncReminder();
                }
                else
                {
                    AccessControlMain.Current.HideLoading();
                }
            }
            catch (Exception ex)
            {
                AccessControlMain.Current.HideLoading();
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The row is stored so the context-menu handlers, which act on selectedRow, refer to the
        /// same holder.
        /// </summary>
        private void DataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            selectedRow = sender as DataGridRow;
            EditRow(selectedRow);
        }

        /// <summary>
        /// Row actions are enabled only while a row's context menu is open;
        /// dgUsers_ContextMenuClosing disables them again.
        /// </summary>
        private void DataGridRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            selectedRow = sender as DataGridRow;
            menuDelete.IsEnabled = menuEdit.IsEnabled = menuIssueCard.IsEnabled = menuEnableUser.IsEnabled = true;
            // The check mark shows when the holder is disabled, so a checked item means
            // "disabled".
            menuEnableUser.IsChecked = !((UserAccess)selectedRow.Item).Enabled;
        }

        /// <summary>
        /// Opens the add dialog and reloads with a database refresh only when the dialog returns
        /// true.
        /// </summary>
        private void AddUser_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)new UserAccessWindow(WindowTypeEnum.Add).ShowDialog())
            {
                if (lbUserCategory.SelectedIndex > 0)
                    LoadUsersByCategory(selectedCategory.UserCategoryID, true);
                else
                    LoadUsers(true);
            }
            AccessControlMain.Current.HideLoading();
        }

        private void EditUser_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            EditRow(selectedRow);
            // Cleared after the edit so a later menu action cannot reuse this row by accident.
            selectedRow = null;
        }

        /// <summary>
        /// Deletes the holder only after a Yes answer. The reload with update true, HideLoading and
        /// the sync reminder run whether the answer was Yes or No.
        /// </summary>
        private async void DeleteUser_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (await AccessControlMain.Current.ShowDialogMessageBox("Delete Card Holder", "Are you sure that you want to remove this card holder [" + (selectedRow.Item as UserAccess).Firstname + " " + (selectedRow.Item as UserAccess).Surname + "]?", MessageBoxButton.YesNo))
            {
                AccessControlMain.Current.ShowLoading();
                AccessControlManager.DeleteUserAccess((selectedRow.Item as UserAccess).UserID);
            }
            if (lbUserCategory.SelectedIndex > 0)
                LoadUsersByCategory(selectedCategory.UserCategoryID, true);
            else
                LoadUsers(true);
            AccessControlMain.Current.HideLoading();
            SyncReminder();
        }

        #region CATEGORY

        /// <summary>
        /// The category currently selected in the list, or null when "All" is selected.
        /// </summary>
        private UserCategory selectedCategory = null;
        /// <summary>
        /// The last constructed instance, set in the constructor.
        /// </summary>
        public static CardAccessUserControl Current;
        /// <summary>
        /// Last grid row targeted by a double-click or a row context menu; the row menu handlers
        /// read its Item as a UserAccess.
        /// </summary>
        private DataGridRow selectedRow = null;

        /// <summary>
        /// Set true once every entry in SuccessAccessUpload has a value. WaitForDoorCardCompletion
        /// polls it before elevator uploads begin.
        /// </summary>
        private bool canContinueDoorSuccess = false;
        /// <summary>
        /// Elevator counterpart of canContinueDoorSuccess, set by Elevator_BatchCardUploadComplete.
        /// </summary>
        private bool canContinueElevatorSuccess = false;

        /// <summary>
        /// Accounts logged in as AuthUser.User get no category menu: handling the event stops it
        /// opening. The "All" entry at index 0 cannot be edited or deleted.
        /// </summary>
        private void lbUserCategory_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
            {
                e.Handled = true;
                return;
            }
            if (lbUserCategory.SelectedIndex != 0)
                menuEditCategory.IsEnabled = menuDeleteCategory.IsEnabled = true;
            else
                menuEditCategory.IsEnabled = menuDeleteCategory.IsEnabled = false;
        }

        /// <summary>
        /// Re-reads categories from the database into the shared store and rebuilds the list. It
        /// places a fixed "All" item first, with no Tag, then one item per category with the
        /// UserCategory in its Tag. Clearing the items resets the selection to -1.
        /// </summary>
        public void LoadCategory()
        {
            AccessControlStoredVariables.UserCategories = AccessControlManager.ListUserCategory();
            lbUserCategory.Items.Clear();
            lbUserCategory.Items.Add(new ListBoxItem() { Content = "All", Foreground = (SolidColorBrush)TryFindResource("Soltedex White"), Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style, HorizontalContentAlignment = HorizontalAlignment.Center, Height = 40 });
            // The TextBlock wraps long category names inside the fixed 40-unit item height. It is
            // not hit-testable, so clicks land on the ListBoxItem.
            for (int i = 0; i < AccessControlStoredVariables.UserCategories.Count; i++)
                lbUserCategory.Items.Add(new ListBoxItem() { Tag = AccessControlStoredVariables.UserCategories[i], Content = new TextBlock() { Text = AccessControlStoredVariables.UserCategories[i].Category, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5), TextAlignment = TextAlignment.Center, IsHitTestVisible = false }, Foreground = (SolidColorBrush)TryFindResource("Soltedex White"), Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style, HorizontalContentAlignment = HorizontalAlignment.Center, Height = 40 });
        }

        /// <summary>
        /// Edits the selected category and rebuilds the list only if the dialog returns true.
        /// </summary>
        private void menuEditCategory_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)new UserCategoryWindow(WindowTypeEnum.Edit, selectedCategory).ShowDialog())
                LoadCategory();
        }

        private void menuAddCategory_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)new UserCategoryWindow(WindowTypeEnum.Add).ShowDialog())
                LoadCategory();
        }

        /// <summary>
        /// Guarded so only a real category, never "All", can be deleted. Because of &amp;&amp;,
        /// DeleteUserCategory runs only after a Yes answer, and the list is rebuilt only when the
        /// delete returns true.
        /// </summary>
        private async void menuDeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            if (selectedCategory != null && lbUserCategory.SelectedIndex > 0)
            {
                if (await AccessControlMain.Current.ShowDialogMessageBox("Delete Category", "Are you sure you want to delete the category '" + selectedCategory.Category + "'? Doing so may affect user access linked to this category.", MessageBoxButton.YesNo) && AccessControlLibrary.AccessController.AccessControlManager.DeleteUserCategory(selectedCategory))
                    LoadCategory();
            }
        }

        #endregion

        #region ACCESS CARD

        /// <summary>
        /// Issues a new card to the selected holder after checking the per-holder limit. The card
        /// is saved with type 1 and the holder's access group, then the user is offered a sync.
        /// </summary>
        private void menuIssueCard_Click(object sender, RoutedEventArgs e)
        {
            //Check the number of cards this user holder has
            //If 3 or more cards, then cancel
            var _cards = AccessControlManager.ListCardsByUser((selectedRow.Item as UserAccess).UserID).Where(c => c.CardType <= 1);

            // The limit counts only cards with CardType 0 or 1. For example, a holder with two
            // type-1 cards and one type-2 card counts as 2 and may be issued another.
            if (_cards != null && _cards.Count() >= 3)
            {
                var msgWindow = new SoltedexMessageBoxV2("Soltedex Access Control - Add Card/Fob", "Maximum Issue Reached", "The maximum limit for card/fobs to be issued for this user has been reached.", MessageBoxOption.OK, 0.8);
                msgWindow.ShowDialog();
                return;
            }

            AddCardWindow _win = new AddCardWindow(WindowTypeEnum.Add, selectedRow.Item as UserAccess);
            if ((bool)_win.ShowDialog())
            {
                AccessControlMain.Current.ShowLoading();
                // A null result from AddCard is treated as the number already belonging to another
                // holder; the overlay is closed before the message so it does not cover the box.
                if (AccessControlManager.AddCard(_win.CardNumber, _win.CardExpiry, (selectedRow.Item as UserAccess).UserID, 1, (selectedRow.Item as UserAccess).AccessGroupID) == null)
                {
                    AccessControlMain.Current.HideLoading();
                    var msgWindow = new SoltedexMessageBoxV2("Soltedex Access Control - Add Card/Fob", "Duplicate Card", "This card entered is associated with another card holder.", MessageBoxOption.OK, 0.8);
                    msgWindow.ShowDialog();
                    return;
                }
                AccessControlMain.Current.HideLoading();
                SyncReminder();
            }
        }

        #endregion

        /// <summary>
        /// Sets Enabled to the inverse of the menu item's IsChecked as read at click time, saves it
        /// to the database, then reloads from the database so the grid and cache match.
        /// </summary>
        private void menuEnableUser_Click(object sender, RoutedEventArgs e)
        {
            AccessControlMain.Current.ShowLoading();
            var _item = selectedRow.Item as UserAccess;
            _item.Enabled = !(sender as MenuItem).IsChecked;
            AccessControlManager.UpdateUserAccess(_item);
            if (lbUserCategory.SelectedIndex > 0)
                LoadUsersByCategory(selectedCategory.UserCategoryID, true);
            else
                LoadUsers(true);
            AccessControlMain.Current.HideLoading();
            SyncReminder();
        }

        /// <summary>
        /// Offers a full sync after a change, but only when the sync reminder setting is on. A Yes
        /// answer syncs every door and elevator socket, not just those the change affects.
        /// </summary>
        private async void SyncReminder()
        {
            if (AccessControlUI.Settings.AppSettings.Config.Layout.IsSyncReminder)
            {
                if (await AccessControlMain.Current.ShowDialogMessageBox("Sync Cards To Controllers", "Changes have been made to user details and access permissions but have not yet been synced to the system.\rWould you like to update these details now?", MessageBoxButton.YesNo))
                {
                    SyncCardsToPickedControllers(AccessControlStoredVariables.DoorControllerSockets, AccessControlStoredVariables.ElevatorControllerSockets);
                }
            }
        }

        #region UPLOAD CARDS EVENTS

        private void dgUsers_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            // Row actions stay disabled while no row menu is open, so the menu opened from an
            // empty grid area cannot act on a stale row.
            menuDelete.IsEnabled = menuEdit.IsEnabled = menuIssueCard.IsEnabled = menuEnableUser.IsEnabled = false;
        }

        /// <summary>
        /// Event call to sync cards to controllers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void menuUploadAllCardDetails_Click(object sender, RoutedEventArgs e)
        {
            // Starts a sync to every known door and elevator socket.
            SyncCardsToPickedControllers(AccessControlStoredVariables.DoorControllerSockets, AccessControlStoredVariables.ElevatorControllerSockets);               
        }

        /// <summary>
        /// Event listener for when batch counts change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Door_BatchCardUploadStatus(object sender, BatchCountEventResponse e)
        {
            // Marshals onto the UI thread so the status panel is updated there, whatever thread
            // raises the event.
            this.Dispatcher.Invoke(() =>
            {
                AccessControlMain.Current.cardStatus.UpdateCardSyncCount(e.ControllerID, e.Uploaded, CardUploadStatusControlGlobal.Controller.Door);
            });
        }

        /// <summary>
        /// Event listener for when batch counts change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Elevator_BatchCardUploadStatus(object sender, BatchCountEventResponse e)
        {
            // Same as the door handler but updates the elevator entry in the status panel.
            this.Dispatcher.Invoke(() =>
            {
                AccessControlMain.Current.cardStatus.UpdateCardSyncCount(e.ControllerID, e.Uploaded, CardUploadStatusControlGlobal.Controller.Elevator);
            });
        }

        /// <summary>
        /// Upload cards to door controllers
        /// </summary>
        /// <param name="multiple">Is uploading to multiple, if false then it's for a signle controller</param>
        private async void UploadCardsToDoorControllers(bool multiple)
        {
            // Walks the controllers registered for this sync. Entries marked false because they
            // were disconnected have no card list in CardsToUploadDoors, so they are skipped. With
            // a false argument, each batch is awaited before the next controller starts. With
            // true, it waits 2 seconds before each controller and starts the batch without
            // awaiting, so batches overlap. Results arrive through Door_BatchCardUploadComplete.
            for (int i = 0; i < SuccessAccessUpload.Count; i++)
            {
                var upload = SuccessAccessUpload.ElementAt(i);
                try
                {
                    if (AccessControlStoredVariables.DoorControllers.FindIndex(x => x.ControllerID == upload.Key) > -1)
                    {
                        AccessControlSocket controller = AccessControlStoredVariables.DoorControllerSockets.FirstOrDefault(x => x.ControllerID == upload.Key);
                        if (CardsToUploadDoors.ContainsKey(upload.Key))
                        {
                            //Success with register, lets make sure the data pass is also successful
                            List<CardDetails> _listcards = CardsToUploadDoors[upload.Key];
                            // When this setting is on, the controller's stored cards are deleted
                            // first, and that instruction is awaited before any card is sent.
                            if (AccessControlUI.Settings.AppSettings.Config.Controllers.IsDeleteCardsBeforeSync)
                                await controller.SendInstructionWithResponse(Instruction.Card.DeleteAllCards());
                            if (!multiple)
                            {
                                await controller.SendBatchDoorCards(_listcards, ctsCardSync);
                            }
                            else
                            {
                                //If we're syncing all controllers at one, then we need to wait a few seconds before syncing the next one
                                await Task.Delay(2000);
                                // Not awaited, so the loop moves on to the next controller's delay
                                // while this batch is still running.
                                controller.SendBatchDoorCards(_listcards, ctsCardSync);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed send ends this controller's upload as failed, so the sync can finish.
                    Door_BatchCardUploadComplete(AccessControlStoredVariables.DoorControllerSockets.FirstOrDefault(x => x.ControllerID == upload.Key), false);
                }
            }
        }

        /// <summary>
        /// Upload cards to elevator controllers
        /// </summary>
        /// <param name="multiple">Is uploading to multiple, if false then it's for a signle controller</param>
        private async void UploadCardsToElevatorControllers(bool multiple)
        {
            // Same walk as the door version, with a 3-second stagger. The index found in
            // ElevatorControllers is passed to SyncElevators, which uses it to index
            // ElevatorControllerSockets. The two lists must therefore hold the same controllers in
            // the same order.
            for (int i = 0; i < SuccessElevatorUpload.Count; i++)
            {
                var upload = SuccessElevatorUpload.ElementAt(i);
                try
                {
                    int index = AccessControlStoredVariables.ElevatorControllers.FindIndex(x => x.LiftControllerID == upload.Key);
                    if (index > -1)
                    {
                        AccessControlSocket elevatorController = AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(x => x.ControllerID == upload.Key);
                        if (CardsToUploadElevators.ContainsKey(upload.Key))
                        {
                            List<CardDetails> _listcards = CardsToUploadElevators[upload.Key];  
                            if (AccessControlUI.Settings.AppSettings.Config.Controllers.IsDeleteCardsBeforeSync)
                                await elevatorController.SendInstructionWithResponse(Instruction.Card.DeleteAllCards());
                            if (!multiple)
                            {
                                await SyncElevators(index, _listcards, elevatorController);                              
                            }
                            else
                            {
                                //If we're syncing all controllers at one, then we need to wait a few seconds before syncing the next one
                                await Task.Delay(3000);
                                SyncElevators(index, _listcards, elevatorController);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Elevator_BatchCardUploadComplete(AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(x => x.ControllerID == upload.Key), false);
                }
            }
        }

        /// <summary>
        /// Uploads one elevator controller's cards and records the outcome in
        /// SuccessElevatorUpload, either directly or through the batch events.
        /// </summary>
        private async Task SyncElevators(int index, List<CardDetails> cards, AccessControlSocket elevatorController)
        {
            // Counts down once per card the controller answers, so it reaches 0 only if every card
            // got a response.
            int totalLeft = cards.Count;
            List<string> failedUploads = new List<string>();
            // Controllers whose Tag (the batch size of their last heartbeat) is greater than 1 take
            // a batch upload and report back through events. All others, and a controller with no
            // heartbeat yet, are sent one card per instruction in the loop below, with progress
            // counted here.
            if (elevatorController.Tag is int batchSize && batchSize > 1)
            {
                // Elevator event handlers are subscribed here rather than while the sync list is
                // built. Elevator_BatchCardUploadComplete removes them again.
                elevatorController.BatchCardUploadComplete += Elevator_BatchCardUploadComplete;
                elevatorController.BatchCardUploadStatus += Elevator_BatchCardUploadStatus;
                await elevatorController.SendBatchElevatorCards(cards, ctsCardSync);
            }
            else
            {
                try
                {
                    for (int j = 0; j < cards.Count; j++)
                    {
                        // Cancellation is checked before each card. It marks this controller
                        // failed and stops at once, leaving any remaining cards unsent.
                        if (ctsCardSync.IsCancellationRequested)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                AccessControlMain.Current.cardStatus.UpdateStatusIcon(AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID, CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Elevator);
                            });
                            SuccessElevatorUpload[AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID] = false;
                            return;
                        }

                        // Left as 64 false flags if decoding the access bytes throws, so the card
                        // is still sent but with no floors allowed.
                        bool[] AuthDoors = new bool[64];
                        try
                        {
                            List<bool> _authDoors = new List<bool>();
                            // Each access byte becomes eight flags, least significant bit first.
                            // BitArray built from an int starts at bit 0, and Length 8 keeps only
                            // the low byte. For example, byte 0x05 gives true, false, true, false,
                            // false, false, false, false. Eight bytes give the 64 flags the
                            // instruction uses.
                            for (int i = 0; i < cards[j].AuthDoor.Length; i++)
                            {
                                BitArray bits = new BitArray(new int[] { cards[j].AuthDoor[i] })
                                {
                                    Length = 8
                                };
                                bool[] _bits = new bool[bits.Count];   
                                bits.CopyTo(_bits, 0);
                                _authDoors.AddRange(_bits);
                            }
                            AuthDoors = _authDoors.ToArray();
                        }
                        catch { }
                        
                        // Cards are numbered by position from 1. The instruction goes through the
                        // socket at the shared index in ElevatorControllerSockets.
                        Payload cardResponse = await AccessControlStoredVariables.ElevatorControllerSockets[index].SendInstructionWithResponse(
                            Instruction.Card.AddElevatorCard(j + 1, cards[j].CardNumber, AuthDoors, cards[j].Pin)
                            );

                        // A null response counts the card as failed. The card stays in totalLeft,
                        // so the controller ends with an error.
                        if (cardResponse.Response != null)
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                AccessControlMain.Current.cardStatus.UpdateCardSyncCount(AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID, 1, CardUploadStatusControlGlobal.Controller.Elevator);
                            });
                            totalLeft -= 1;
                        }
                        else
                            failedUploads.Add(cards[j].CardNumber.ToString());
                    }

                    // Only a full count of answered cards marks the controller true; any
                    // unanswered card marks it false.
                    if (totalLeft == 0)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            AccessControlMain.Current.cardStatus.UpdateStatusIcon(AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID, CardUploadStatusControlGlobal.IconStatus.Completed, CardUploadStatusControlGlobal.Controller.Elevator);
                        });
                        SuccessElevatorUpload[AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID] = true;
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            AccessControlMain.Current.cardStatus.UpdateStatusIcon(AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID, CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Elevator);
                        });
                        SuccessElevatorUpload[AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID] = false;
                    }
                }
                catch
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        AccessControlMain.Current.cardStatus.UpdateStatusIcon(AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID, CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Elevator);
                    });
                    SuccessElevatorUpload[AccessControlStoredVariables.ElevatorControllerSockets[index].ControllerID] = false;
                }
            }
        }

        /// <summary>
        /// Polls once a second until every door entry has a result; there is no timeout. It returns
        /// at once when the sync registered no pending door uploads, because the flag then stays
        /// true.
        /// </summary>
        public async Task WaitForDoorCardCompletion()
        {
            while (!canContinueDoorSuccess)
            {
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Event on when the door controller finishes batched card uploads
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Door_BatchCardUploadComplete(object sender, bool e)
        {
            Dispatcher.Invoke(() =>
            {
                int index = AccessControlStoredVariables.DoorControllerSockets.ToList().IndexOf(sender as AccessControlSocket);
                if (index > -1)
                {
                    AccessControlStoredVariables.DoorControllerSockets[index].BatchCardUploadComplete -= Door_BatchCardUploadComplete;
                    AccessControlStoredVariables.DoorControllerSockets[index].BatchCardUploadStatus -= Door_BatchCardUploadStatus;
                    if (SuccessAccessUpload.ContainsKey((sender as AccessControlSocket).ControllerID))
                    {
                        Console.WriteLine($"Controller ID {(sender as AccessControlSocket).ControllerID} successful batch upload? = {e}");
                        SuccessAccessUpload[(sender as AccessControlSocket).ControllerID] = e;
                        AccessControlMain.Current.cardStatus.UpdateStatusIcon((sender as AccessControlSocket).ControllerID, e ? CardUploadStatusControlGlobal.IconStatus.Completed : CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Door);
                    }
                }

                if (SuccessAccessUpload.Values.All(x => x.HasValue))
                {
                    canContinueDoorSuccess = true;
                }
            });
        }

        /// <summary>
        /// Event on when the elevator controller finishes batched card uploads
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Elevator_BatchCardUploadComplete(object sender, bool e)
        {
            Dispatcher.Invoke(() =>
            {
                int index = AccessControlStoredVariables.ElevatorControllerSockets.ToList().IndexOf(sender as AccessControlSocket);
                if (index > -1)
                {
                    AccessControlStoredVariables.ElevatorControllerSockets[index].BatchCardUploadComplete -= Elevator_BatchCardUploadComplete;
                    AccessControlStoredVariables.ElevatorControllerSockets[index].BatchCardUploadStatus -= Elevator_BatchCardUploadStatus;
                    if (SuccessElevatorUpload.ContainsKey((sender as AccessControlSocket).ControllerID))
                    {
                        Console.WriteLine($"Controller ID {(sender as AccessControlSocket).ControllerID} successful batch upload? = {e}");
                        SuccessElevatorUpload[(sender as AccessControlSocket).ControllerID] = e;
                        AccessControlMain.Current.cardStatus.UpdateStatusIcon((sender as AccessControlSocket).ControllerID, e ? CardUploadStatusControlGlobal.IconStatus.Completed : CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Elevator);
                    }
                }

                if (SuccessElevatorUpload.Values.All(x => x.HasValue))
                {
                    canContinueElevatorSuccess = true;
                }
            });
        }

        /// <summary>
        /// Groups the rows by ControllerID in ascending key order, one list per controller, on a
        /// pool thread. For example, rows for controllers 3, 1, 3 give [[1], [3, 3]]. An empty
        /// source gives an empty list.
        /// </summary>
        public async Task<List<List<AccessControlManager.CardsToProgram>>> OrganiseCards(List<AccessControlManager.CardsToProgram> source)
        {
            List<List<AccessControlManager.CardsToProgram>> cards = null;

            await Task.Run(() =>
            {
                cards = source
                    .GroupBy(s => s.ControllerID)
                    .OrderBy(g => g.Key)
                    .Select(g => g.ToList()).ToList();
            });

            return cards;
        }

        #endregion
       
        private void menuFindCard_Click(object sender, RoutedEventArgs e)
        {
            // Opens the card lookup dialog modally, passing this control to it.
            new CardLookUp(this).ShowDialog();
        }

        private void menuUploadCardDetails_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps the category list within the control's height less the docked area, and only when
        /// the result is positive.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var _size = ActualHeight - AccessControlStoredVariables.MaxDockSize;
            if (_size > 0)
                lbUserCategory.MaxHeight = _size;
        }

        /// <summary>
        /// Debounces typing: the filter runs about 500 ms after the last keystroke. The first
        /// keystroke starts the stopwatch and loops every 100 ms. Later keystrokes only restart it,
        /// so their handlers return at once. For example, keys at 0, 300 and 600 ms apply the
        /// filter at about 1100 ms, within 100 ms. Clearing the text removes the filter at once.
        /// </summary>
        private async void TxtSearchName_SearchTextChanged(object sender, string e)
        {
            //If search string is now empty, then have the grid reload all the data
            if (string.IsNullOrEmpty(txtSearchName.SearchText))
            {
                await ApplyFilter(string.Empty);
            }
            else
            {
                //If the watch isn't running, then set it to start, and wait till the elapsed time is above 500ms to apply the command
                //if the watch is active, we cannot stop the thread, therefore we keep restarting it
                //Doing so ensures that the thread is active until the user is finished typing which there after allows us to lock the thread off
                if (!searchTimer.IsRunning)
                {
                    // Only the handler that started the stopwatch loops; Reset below stops it, so
                    // the next keystroke starts a new loop.
                    searchTimer.Start();
                    while (searchTimer.IsRunning)
                    {
                        if (searchTimer.ElapsedMilliseconds > 500)
                        {
                            AccessControlMain.Current.ShowLoading("Searching...");
                            searchTimer.Reset();
                            await ApplyFilter(txtSearchName.SearchText.Trim());
                            break;
                        }
                        await Task.Delay(100);
                    }
                }
                else
                    searchTimer.Restart();
            }
        }

        #region Grid Customisation

        /// <summary>
        /// Maps each display option to a fixed column index: Address to 9, Card Count to 8,
        /// Elevator Access to 6. These indexes depend on the column order in the grid's markup, and
        /// other keys are ignored.
        /// </summary>
        private void UserGridDisplayMenu_LayoutChanged(object sender, Dictionary<string, bool> e)
        {
            foreach (var setting in e)
            {
                switch (setting.Key)
                {
                    case "Address":
                        dgUsers.Columns[9].Visibility = setting.Value ? Visibility.Visible : Visibility.Collapsed;
                        break;

                    case "Card Count":
                        dgUsers.Columns[8].Visibility = setting.Value ? Visibility.Visible : Visibility.Collapsed;
                        break;

                    case "Elevator Access":
                        dgUsers.Columns[6].Visibility = setting.Value ? Visibility.Visible : Visibility.Collapsed;
                        break;
                }
            }
        }

        #endregion

        #region Compressing

        /// <summary>
        /// Formats a byte count with binary units. For example, 1536 gives mag 1 and 1.5, so "1.5
        /// KB". A value of 1,048,000 gives 1023.4375 KB. That rounds to 1000 or more, so it moves
        /// up to 0.99945 MB and prints "1.0 MB". A negative value is formatted by its magnitude
        /// with a leading minus.
        /// </summary>
        static string SizeSuffix(long value, int decimalPlaces = 1)
        {
            if (decimalPlaces < 0) { throw new ArgumentOutOfRangeException("decimalPlaces"); }
            if (value < 0) { return "-" + SizeSuffix(-value); }
            // Zero is handled separately because Math.Log of 0 is negative infinity, which would
            // not give a usable index.
            if (value == 0) { return string.Format("{0:n" + decimalPlaces + "} bytes", 0); }

            // mag is 0 for bytes, 1 for KB, 2, for MB, etc.
            int mag = (int)Math.Log(value, 1024);

            // 1L << (mag * 10) == 2 ^ (10 * mag) 
            // [i.e. the number of bytes in the unit corresponding to mag]
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            // make adjustment when the value is large enough that
            // it would round up to 1000 or more
            if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
            {
                mag += 1;
                adjustedSize /= 1024;
            }

            return string.Format("{0:n" + decimalPlaces + "} {1}",
                adjustedSize,
                SizeSuffixes[mag]);
        }

        /// <summary>
        /// On a pool thread, re-encodes every cached holder's picture as a JPEG at quality 30 and
        /// saves it to the database only when the new bytes are smaller. It returns the totals
        /// before and after as text. The cached holder keeps the re-encoded bytes either way. Any
        /// failure, such as a missing or undecodable picture, skips that holder through the empty
        /// catch.
        /// </summary>
        private async Task<string> CompressImages()
        {
            return await Task.Run(() =>
            {
                long originalTotal = 0, newTotal = 0;
                foreach (var c in AccessControlStoredVariables.CardHolders)
                {
                    try
                    {
                        // Added before the null check, so a null picture ends in the catch and
                        // adds nothing to either total.
                        originalTotal += c.Picture.Length;
                        int originalSize = c.Picture.Length;
                        if (c.Picture == null)
                            continue;
                        else
                        {
                            var arr = c.Picture.ToArray();
                            if (arr.Length == 0)
                                continue;
                        }

                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = new MemoryStream(c.Picture.ToArray());
                        image.EndInit();
                        var bitmapSource = image as BitmapSource;

                        using (var stream = new MemoryStream())
                        {
                            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                            // JpegBitmapEncoder takes quality from 1 to 100; 30 trades image
                            // detail for size.
                            encoder.QualityLevel = 30;
                            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                            encoder.Save(stream);
                            c.Picture = stream.ToArray();
                            newTotal += c.Picture.Length;
                            int newSize = c.Picture.Length;

                            // The database is written only when the new image is smaller than the
                            // original.
                            if (originalSize > newSize)
                                AccessControlManager.UpdateUserAccess(c);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return $"Size of Images before compression = {SizeSuffix(originalTotal, 1)}\r\n" +
                       $"Size of Images after compression = {SizeSuffix(newTotal, 1)}";
            });
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Runs the compression; the summary text it returns is discarded here.
            await CompressDbImages();
        }

        public async Task<string> CompressDbImages()
        {
            return await CompressImages();
        }
        #endregion


        /// <summary>
        /// Syncs cards to the given door and elevator sockets. It reconnects offline controllers
        /// and checks readiness. It then builds each controller's card list and registers pending
        /// results, starts the uploads on a pool thread, and polls until every result is in. It
        /// ends by reporting success, or offering a retry of the failed controllers through
        /// BuildRetryList.
        /// </summary>
        public async void SyncCardsToPickedControllers(List<AccessControlSocket> controllers, List<AccessControlSocket> elevator_controllers)
        {
            // Returns at once if another sync holds the flag, without any message.
            if (AccessControlStoredVariables.IsSyncing)
                return;
            // Set at once, so a second sync started while this one reconnects or builds its list
            // is turned away; each return before the upload clears it.
            AccessControlStoredVariables.IsSyncing = true;

            AccessControlMain.Current.ShowLoading("Confirming Controllers are Online...");
            //Reconnect any enabled door controllers that are offline
            foreach (AccessControlSocket dController in AccessControlStoredVariables.DoorControllerSockets)
            {
                // Every enabled but disconnected socket in the global lists is reconnected, not
                // only the ones passed in. Disconnect is called before Connect so the socket
                // starts fresh.
                if (dController.Enabled && !dController.IsConnected)
                {
                    dController.Disconnect();
                    await dController.Connect();
                }
            }
            //Reconnect any enabled elevator controllers that are offline
            foreach (AccessControlSocket eController in AccessControlStoredVariables.ElevatorControllerSockets)
            {
                if (eController.Enabled && !eController.IsConnected)
                {
                    eController.Disconnect();
                    await eController.Connect();
                }
            }
            AccessControlMain.Current.HideLoading();

            //If none are connected, then end it here by default
            if ((controllers.All(x => !x.IsConnected && x.Enabled) && elevator_controllers.All(x => !x.IsConnected && x.Enabled)))
            {
                AccessControlMain.Current.ShowMessageBox("Could Not Sync", "No controllers have been found that are connected, please confirm there is an active connection and then try again.");
                // The retry button is offered only if the status panel is already showing from an
                // earlier run.
                if (AccessControlMain.Current.cardStatus.Visible)
                    AccessControlMain.Current.cardStatus.ShowRetryButton();
                AccessControlStoredVariables.IsSyncing = false;
                return;
            }

            bool doorNotInitialised = false, elevatorNotInitialised = false;

            //Check if your trying to sync all controllers (and there are elevators) then check if they're initialised
            if (AccessControlUI.Settings.AppSettings.Config.Controllers.SyncToWhichController == Settings.Controllers.WhichDevice.DoorAndElevatorControllers)
            {
                // "Not initialised" uses the stored controller record's isConnected, where null or
                // false counts, not the socket's IsConnected. Only enabled controllers that are
                // among the passed sockets are considered.
                doorNotInitialised = AccessControlStoredVariables.DoorControllers.Any(c => (c.isConnected == null || c.isConnected == false) && c.Enabled && controllers.Exists(ci => ci.ControllerID == c.ControllerID));
                elevatorNotInitialised = AccessControlStoredVariables.ElevatorControllers.Any(c => (c.isConnected == null || c.isConnected == false) && c.Enabled && elevator_controllers.Exists(ci => ci.ControllerID == c.LiftControllerID));
            }
            //Check for all segregated controllers being initialised
            else if (AccessControlUI.Settings.AppSettings.Config.Controllers.SyncToWhichController == Settings.Controllers.WhichDevice.DoorControllers)
            {
                doorNotInitialised = AccessControlStoredVariables.DoorControllers.Any(c => (c.isConnected == null || c.isConnected == false) && c.Enabled && controllers.Exists(ci => ci.ControllerID == c.ControllerID));
            }
            else if (AccessControlUI.Settings.AppSettings.Config.Controllers.SyncToWhichController == Settings.Controllers.WhichDevice.ElevatorControllers)
            {
                elevatorNotInitialised = AccessControlStoredVariables.ElevatorControllers.Any(c => (c.isConnected == null || c.isConnected == false) && c.Enabled && elevator_controllers.Exists(ci => ci.ControllerID == c.LiftControllerID));
            }
            else
            {
                // Any other value of this setting ends the sync silently and releases the flag.
                AccessControlStoredVariables.IsSyncing = false;
                return;
            }

            if (doorNotInitialised || elevatorNotInitialised)
            {
                // Yes continues with the controllers that are online; No offers a retry and
                // releases the flag.
                if (!await AccessControlMain.Current.ShowDialogMessageBox("Sync Not Ready", "Controllers are still initialising, please wait a few minutes before trying again.\r\n" +
                    "Would you like to continue syncing controllers that are online, click 'Yes' to proceed or 'No' to cancel."
                    , MessageBoxButton.YesNo))
                {
                    if (AccessControlMain.Current.cardStatus.Visible)
                        AccessControlMain.Current.cardStatus.ShowRetryButton();
                    AccessControlStoredVariables.IsSyncing = false;
                    return;
                }
                    
            }

            AccessControlMain.Current.ShowLoading("Building List to Sync...");
            // Unless the sync-all setting is on, rows whose access level reads as zero are
            // dropped. Only the first four bytes of AccessLevel are read, as an Int32, so bytes
            // beyond those do not keep a row.
            var source = await AccessControlManager.CardProgramAsync();
            if(!AccessControlUI.Settings.AppSettings.Config.Controllers.IsSyncAllCardsToControllers)
                source.RemoveAll(r => BitConverter.ToInt32(r.AccessLevel, 0) == 0);
            //Group cards by controller ID
            List<List<AccessControlManager.CardsToProgram>> cards = await OrganiseCards(source);
            AccessControlMain.Current.HideLoading();
            // A fresh source for each run, because the previous one was disposed when its run
            // ended.
            ctsCardSync = new CancellationTokenSource();
            // In wait mode, a blocking overlay with a cancel option is shown and the main window
            // is disabled until the polling loop re-enables it.
            if (AccessControlUI.Settings.AppSettings.Config.Layout.IsWaitWhileSyncing)
            {
                AccessControlMain.Current.ShowLoading("Cards/Fobs are currently being synced, this may take a few minutes...", ctsCardSync);
                AccessControlMain.Current.Disable();
            }

            // Fresh dictionaries, so results and card lists from a previous run cannot count
            // toward this one.
            CardsToUploadDoors = new Dictionary<int, List<CardDetails>>();
            CardsToUploadElevators = new Dictionary<int, List<CardDetails>>();
            SuccessAccessUpload = new Dictionary<int, bool?>();
            SuccessElevatorUpload = new Dictionary<int, bool?>();

            // Both flags start true, so waiting ends at once if no controller ends up with a
            // pending upload.
            canContinueDoorSuccess = true;
            canContinueElevatorSuccess = true;

            // The status panel is emptied and hidden; it reappears when the first pending upload
            // is added.
            AccessControlMain.Current.cardStatus.Hide();
            AccessControlMain.Current.cardStatus.ClearList();

            //Begin uploading cards to door controllers
            if (AccessControlUI.Settings.AppSettings.Config.Controllers.SyncToWhichController != Settings.Controllers.WhichDevice.ElevatorControllers && controllers != null)
            {
                foreach (var doorController in controllers)
                {
                    try
                    {
                        int total = 0;
                        if (doorController != null)
                        {
                            List<CardDetails> cardDs = new List<CardDetails>();

                            await Task.Run(() =>
                            {
                                // Flattens the grouped lists and keeps this controller's rows. The
                                // work runs on a pool thread so the UI stays responsive for large
                                // lists.
                                var cardsList = cards.SelectMany(card => card, (card, c) => new { card, c }).Where(a => a.c.ControllerID == doorController.ControllerID).Select(a => a.c).ToList();

                                for (int j = 0; j < cardsList.Count; j++)
                                    cardDs.Add(new CardDetails()
                                    {
                                        Name = cardsList[j].Name,
                                        CardNumber = cardsList[j].CardNumber,
                                        Pin = cardsList[j].PIN,
                                        ValidUntil = cardsList[j].ExpiryDate,
                                        AuthDoor = cardsList[j].AccessLevel
                                    });
                            });
                            total = cardDs.Count;
                            // A connected socket with cards gets a pending null entry. A connected
                            // socket with no cards gets no entry and does not affect completion. A
                            // disconnected but enabled controller is listed as Disconnected with
                            // false, so BuildRetryList includes it.
                            if (doorController.IsConnected)
                            {
                                if (total > 0)
                                {
                                    AccessControlMain.Current.cardStatus.AddList(new CardUploadStatusControlGlobal.UploadStatus()
                                    {
                                        ControllerID = doorController.ControllerID,
                                        CardCount = total,
                                        Description = AccessControlStoredVariables.DoorControllers.Find(cc => cc.ControllerID == doorController.ControllerID).Description,
                                        Icon = CardUploadStatusControlGlobal.IconStatus.InProgress,
                                        Type = CardUploadStatusControlGlobal.Controller.Door,
                                    });
                                    // The door flag goes false as soon as one upload is pending,
                                    // so elevator uploads wait for it unless single-controller
                                    // mode is set.
                                    canContinueDoorSuccess = false;
                                    SuccessAccessUpload.Add(doorController.ControllerID, null);
                                    CardsToUploadDoors.Add(doorController.ControllerID, cardDs);
                                    // Door handlers are attached here before the upload starts.
                                    // Each handler detaches itself when its batch completes.
                                    doorController.BatchCardUploadComplete += Door_BatchCardUploadComplete;
                                    doorController.BatchCardUploadStatus += Door_BatchCardUploadStatus;
                                    if (!AccessControlMain.Current.cardStatus.Visible)
                                        AccessControlMain.Current.cardStatus.Show(ctsCardSync);
                                }
                            }
                            else
                            {           
                                if (!doorController.IsConnected && AccessControlStoredVariables.DoorControllers.Find(cc => cc.ControllerID == doorController.ControllerID).Enabled)
                                {
                                    AccessControlMain.Current.cardStatus.AddList(new CardUploadStatusControlGlobal.UploadStatus()
                                    {
                                        ControllerID = doorController.ControllerID,
                                        CardCount = total,
                                        Description = AccessControlStoredVariables.DoorControllers.Find(cc => cc.ControllerID == doorController.ControllerID).Description,
                                        Icon = CardUploadStatusControlGlobal.IconStatus.Disconnected,
                                        Type = CardUploadStatusControlGlobal.Controller.Door,
                                    });
                                    SuccessAccessUpload.Add(doorController.ControllerID, false);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failure while preparing marks the controller failed only if its entry
                        // was already registered.
                        if (doorController != null && SuccessAccessUpload.ContainsKey(doorController.ControllerID))
                        {
                            SuccessAccessUpload[doorController.ControllerID] = false;
                            AccessControlMain.Current.cardStatus.UpdateStatusIcon(doorController.ControllerID, CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Door);
                        }
                    }
                }
            }

            //Now begin uploading cards to elevator controllers
            if (AccessControlUI.Settings.AppSettings.Config.Controllers.SyncToWhichController != Settings.Controllers.WhichDevice.DoorControllers && elevator_controllers != null)
            {
                foreach (var elevatorController in elevator_controllers)
                {
                    try
                    {
                        int total = 0;
                        if (elevatorController != null)
                        {
                            // The elevator list is built from the lift database and the access
                            // database rather than from the grouped card rows. Lift access groups
                            // are joined to users by LiftAccessGroupID, then to their cards by
                            // UserID. Only enabled users and enabled cards for this lift
                            // controller are kept.
                            List<AccessControlLibrary.LiftController.LiftAccess> elevatorAccess = new List<AccessControlLibrary.LiftController.LiftAccess>();
                            List<CardDetails> elevatorCards = new List<CardDetails>();
                            await Task.Run(() =>
                            {
                                using (AccessControlLibrary.LiftController.LiftControllerEntities liftDbController = new DynamicLiftControllerEntities())
                                    elevatorAccess = liftDbController.LiftAccesses.ToList();

                                using (AccessControlDataClassesDataContext db = new AccessControlManager.DynamicAccessControlDataClassesDataContext())
                                {
                                    // elevatorAccess is an in-memory list, so both joins run in
                                    // memory over the enumerated UserAccesses and Cards tables.
                                    var data = elevatorAccess.Join(
                                        db.UserAccesses,
                                        lAccess => (int?)lAccess.LiftAccessGroupID,
                                        uAccess => uAccess.LiftAccessGroupID,
                                        (lAccess, uAccess) => new { lAccess, uAccess })
                                        .Join(
                                        db.Cards, 
                                        a => a.uAccess.UserID,
                                        card => card.UserID,
                                        (a, card) => new { a, card }
                                        ).Where(a => a.a.uAccess.Enabled && a.card.Enabled && a.a.lAccess.LiftControllerID == elevatorController.ControllerID)
                            .Select(a => new
                            {
                                a.a.uAccess.Firstname,
                                a.a.uAccess.Surname,
                                a.a.lAccess.AccessLevel,
                                a.a.lAccess.LiftControllerID,
                                a.a.uAccess.PIN,
                                a.card.CardNumber,
                                a.card.ExpiryDate
                            }).ToList();

                                    // Drops elevator entries whose eight access bytes are all
                                    // zero. This filter is applied whatever the sync-all setting
                                    // is.
                                    data.RemoveAll(r => r.AccessLevel.All(b => b == 0));

                                    for (int j = 0; j < data.Count(); j++)
                                        elevatorCards.Add(new CardDetails()
                                        {
                                            Name = $"{data[j].Firstname} {data[j].Surname}",
                                            AuthDoor = data[j].AccessLevel.ToArray(),
                                            CardNumber = data[j].CardNumber,
                                            ValidUntil = data[j].ExpiryDate,
                                            Pin = data[j].PIN
                                        });
                                }
                            });
                            total = elevatorCards.Count;
                            if (elevatorController.IsConnected)
                            {
                                if (total > 0)
                                {
                                    AccessControlMain.Current.cardStatus.AddList(new CardUploadStatusControlGlobal.UploadStatus()
                                    {
                                        ControllerID = elevatorController.ControllerID,
                                        CardCount = total,
                                        Description = AccessControlStoredVariables.ElevatorControllers.Find(ll => ll.LiftControllerID == elevatorController.ControllerID).Description,
                                        Icon = CardUploadStatusControlGlobal.IconStatus.InProgress,
                                        Type = CardUploadStatusControlGlobal.Controller.Elevator,
                                    });
                                    // Marks a pending elevator upload. No event handlers are
                                    // attached here, because SyncElevators attaches them when a
                                    // batch upload is used.
                                    canContinueElevatorSuccess = false;
                                    SuccessElevatorUpload.Add(elevatorController.ControllerID, null);
                                    CardsToUploadElevators.Add(elevatorController.ControllerID, elevatorCards);
                                    if (!AccessControlMain.Current.cardStatus.Visible)
                                        AccessControlMain.Current.cardStatus.Show(ctsCardSync);
                                }
                            }
                            else
                            {
                                if (!elevatorController.IsConnected && AccessControlStoredVariables.ElevatorControllers.Find(cc => cc.LiftControllerID == elevatorController.ControllerID).Enabled)
                                {
                                    AccessControlMain.Current.cardStatus.AddList(new CardUploadStatusControlGlobal.UploadStatus()
                                    {
                                        ControllerID = elevatorController.ControllerID,
                                        CardCount = total,
                                        Description = AccessControlStoredVariables.ElevatorControllers.Find(ll => ll.LiftControllerID == elevatorController.ControllerID).Description,
                                        Icon = CardUploadStatusControlGlobal.IconStatus.Disconnected,
                                        Type = CardUploadStatusControlGlobal.Controller.Elevator
                                    });
                                    SuccessElevatorUpload.Add(elevatorController.ControllerID, false);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (elevatorController != null && SuccessElevatorUpload.ContainsKey(elevatorController.ControllerID))
                        {
                            SuccessElevatorUpload[elevatorController.ControllerID] = false;
                            AccessControlMain.Current.cardStatus.UpdateStatusIcon(elevatorController.ControllerID, CardUploadStatusControlGlobal.IconStatus.Error, CardUploadStatusControlGlobal.Controller.Elevator);
                        }                       
                    }
                }
            }

            // In wait mode the status panel is minimised so the loading overlay is what the user
            // sees.
            if (AccessControlUI.Settings.AppSettings.Config.Layout.IsWaitWhileSyncing)
                AccessControlMain.Current.cardStatus.Minimise();

            //This boolean is used elseware to prevent this code from running at the same time
            AccessControlStoredVariables.IsSyncing = true;

            //This delay is to make sure that the above sections complete their work before initating the below
            await Task.Delay(1000);

            // The uploads start on a pool thread while this method keeps polling on the UI thread.
            // The token is passed as the work item's state.
            ThreadPool.QueueUserWorkItem(QueueSomeWork, ctsCardSync.Token);

            // Polls once a second. With both dictionaries empty, every All check is true, so "Sync
            // Complete" shows on the first pass.
            bool waitingForCompletion = true, retryStarted = false;
            while (waitingForCompletion)
            {
                await Task.Delay(1000);

                // A cancel restores the UI and releases the flag. The retry list then includes
                // controllers still pending (null) as well as failed ones.
                if (ctsCardSync.IsCancellationRequested)
                {
                    AccessControlMain.Current.Enable();
                    AccessControlMain.Current.HideLoading();
                    AccessControlStoredVariables.IsSyncing = false;
                    waitingForCompletion = false;

                    if (!await AccessControlMain.Current.ShowDialogMessageBox("Sync Cancelled", "The syncing of cards/fobs has been cancelled.\r\nWould you like to retry?", MessageBoxButton.YesNo))
                        break;

                    retryStarted = true;
                    BuildRetryList();
                    break;                   
                }

                //If the controller finished registering all the cards before it's completion delegate finishes off, then do the following check
                if (SuccessAccessUpload.Values.All(x => x.HasValue))
                {
                    // Both kinds of upload must have finished before any result is reported.
                    if(SuccessElevatorUpload.Values.All(x => x.HasValue))
                    {
                        AccessControlStoredVariables.IsSyncing = false;
                        AccessControlMain.Current.Enable();
                        AccessControlMain.Current.HideLoading();

                        // Success requires every entry in both dictionaries to be true; otherwise
                        // at least one is false and a retry is offered.
                        if (SuccessAccessUpload.Values.All(x => x == true) && SuccessElevatorUpload.Values.All(x => x == true))
                        {
                            waitingForCompletion = false;
                            await AccessControlMain.Current.ShowDialogMessageBox("Sync Complete", "All cards/fobs have been successfully uploaded.", MessageBoxButton.OK);
                            break;
                        }
                        else if (SuccessAccessUpload.Values.Contains(false) || SuccessElevatorUpload.Values.Contains(false))
                        {
                            waitingForCompletion = false;
                            if (!await AccessControlMain.Current.ShowDialogMessageBox("Sync Failed", "Failed to upload all cards/fobs, would you like to try again?", MessageBoxButton.YesNo))
                                break;

                            retryStarted = true;
                            BuildRetryList();                           
                            break;
                        }
                    }                   
                }
            }
            // A retry has already set the flag for its own run, so it is left to that run to clear.
            if (!retryStarted)
                AccessControlStoredVariables.IsSyncing = false;
            // Disposed here, and the next sync replaces it with a new source.
            ctsCardSync.Dispose();
        }

        /// <summary>
        /// Starts the door uploads and, unless single-controller mode is set, waits until every
        /// door entry has a result before starting the elevators. UploadCardsToDoorControllers is
        /// async void, so the call returns at its first await. In single-controller mode the
        /// elevator uploads therefore begin alongside the doors.
        /// </summary>
        private async void QueueSomeWork(object obj)
        {
            UploadCardsToDoorControllers(AccessControlUI.Settings.AppSettings.Config.Controllers.IsSyncSingleController);
            if (!AccessControlUI.Settings.AppSettings.Config.Controllers.IsSyncSingleController)
            {
                await WaitForDoorCardCompletion();
            }
            UploadCardsToElevatorControllers(AccessControlUI.Settings.AppSettings.Config.Controllers.IsSyncSingleElevatorController);
        }

        /// <summary>
        /// Collects the sockets whose result is false or still null, including disconnected
        /// controllers. It then starts a new sync limited to them, which reconnects them if
        /// possible. A socket no longer in the global lists becomes null, and the sync's
        /// preparation loops skip null entries.
        /// </summary>
        public void BuildRetryList()
        {
            var _doors = new List<AccessControlSocket>();
            var _elevators = new List<AccessControlSocket>();

            //Tell the dictionary to start upload again
            foreach (var failedDoor in SuccessAccessUpload.Where(b => b.Value == false || b.Value == null))
                _doors.Add(AccessControlStoredVariables.DoorControllerSockets.FirstOrDefault(x => x.ControllerID == failedDoor.Key));


            foreach (var failedElevator in SuccessElevatorUpload.Where(b => b.Value == false || b.Value == null))
                _elevators.Add(AccessControlStoredVariables.ElevatorControllerSockets.FirstOrDefault(x => x.ControllerID == failedElevator.Key));

            // Starts a new sync limited to the failed controllers. By the time this runs,
            // IsSyncing has already been cleared, and the new sync sets it again at its start.
            SyncCardsToPickedControllers(_doors, _elevators);
        }
    }
}
