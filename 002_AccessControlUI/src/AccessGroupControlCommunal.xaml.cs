/*
 * Lets an operator choose, per communal access group, which time zones open each door, and writes
 * each choice back to the door controllers. On load it caches every door with its time zones and
 * lists the groups whose UserCategoryID is -99 as toggle buttons. Clicking a group rebuilds a tree
 * of areas, doors and time-zone checkboxes, ticked from the bits of that group's DoorAccess
 * record. Once PreviewTicks has finished and set OnInitialise, each zone tick or untick is saved
 * through SaveTimeZones, while the door and area checkboxes cascade states down to zones and up to
 * their parents. A context menu adds, edits or deletes groups and then reloads the list.
 */
using AccessControlLibrary.AccessController;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TimeZone = AccessControlLibrary.AccessController.TimeZone;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for AccessGroupControlCommunal.xaml
    /// </summary>
    public partial class AccessGroupControlCommunal : UserControl
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static AccessGroupControlCommunal Current;

        /// <summary>
        /// Group whose toggle button was last clicked; LoadAreasAndDoors and SaveTimeZones read its
        /// AccessGroupID, so it must be set before either runs.
        /// </summary>
        AccessGroup selectedAccessGroup;

        /// <summary>
        /// Group under the pointer when the context menu last opened over a toggle button; edit and
        /// delete act on it, separately from selectedAccessGroup.
        /// </summary>
        AccessGroup tempSelectedAccessGroup;
        /// <summary>
        /// Built once per LoadOnPage with one entry per door in AccessControlStoredVariables.Doors,
        /// each holding only the time zones whose DoorID matches that door.
        /// </summary>
        private List<AllDoorsAndTimeZones> DoorAndZones;
        /// <summary>
        /// Reloaded on every LoadAreasAndDoors; SaveTimeZones fetches its own record and does not
        /// update this list.
        /// </summary>
        private List<DoorAccess> DoorAccess;
        /// <summary>
        /// Receives every time-zone checkbox created by the latest LoadAreasAndDoors.
        /// </summary>
        private List<CheckBox> AllTimeZones;
        /// <summary>
        /// Door tree items from the latest rebuild; stays null until a group has been clicked once.
        /// </summary>
        private List<TreeViewItem> DoorItems;

        /// <summary>
        /// While false, zone checkbox events only adjust the door and area checkboxes; once true,
        /// they also persist the change through SaveTimeZones.
        /// </summary>
        private bool OnInitialise = false;

        public AccessGroupControlCommunal()
        {
            // Assigned before InitializeComponent, so Current is set before any XAML-wired handler
            // can run.
            Current = this;
            InitializeComponent();

            Loaded += AccessGroupControl_Loaded;
        }

        private void AccessGroupControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Skips all database and UI loading while the control is shown in the designer.
            if (!AccessControlStoredVariables.DesignTime)
            {
                LoadOnPage();
            }
        }

        /// <summary>
        /// Shows the loading overlay, reloads the groups, then builds DoorAndZones before hiding
        /// the overlay.
        /// </summary>
        private async void LoadOnPage()
        {
            toolTipGrid.Visibility = Visibility.Visible;
            AccessControlMain.Current.ShowLoading();

            // Plain user logins can see the tree but cannot click any of its checkboxes.
            tvDoorsZones.IsHitTestVisible = AccessControlStoredVariables.UserLogin != AuthUser.User;

            LoadGroups();

            tvDoorsZones.Items.Clear();
            DoorAndZones = new List<AllDoorsAndTimeZones>();
            // The zone list is fetched on the UI thread, and only the per-door filtering is moved
            // to a pool thread.
            var zones = AccessControlManager.ListTimeZones();

            await Task.Run(() =>
            {
                // If Doors is null, comparing i with a null Count yields false, so the loop body
                // never runs and DoorAndZones stays empty.
                for (int i = 0; i < AccessControlStoredVariables.Doors?.Count; i++)
                {
                    var _zones = zones.Where(x => x.DoorID == AccessControlStoredVariables.Doors[i].DoorID).ToList();
                    DoorAndZones.Add(new AllDoorsAndTimeZones { Door = AccessControlStoredVariables.Doors[i], TimeZone = _zones });
                }
            });

            // Caps the group list height at the panel height minus a fixed 57.94 offset, and only
            // when the result would be positive.
            if(spLeftDockPanel.ActualHeight > 57.940d)
            {
                lbAccessGroup.MaxHeight = spLeftDockPanel.ActualHeight - 57.940d;
            }

            AccessControlMain.Current.HideLoading();
        }

        private void lbUserCategory_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

        }

        /// <summary>
        /// Refreshes the shared DoorAccessGroups list, keeps the groups with UserCategoryID -99,
        /// and rebuilds one toggle button per group, sorted by name.
        /// </summary>
        public void LoadGroups()
        {
            // Clears the door tree and the selection label as well, so no group appears selected
            // after a reload, though selectedAccessGroup keeps its value.
            tvDoorsZones.Items.Clear();
            var _accessgroups = new List<AccessGroup>();
            AccessControlStoredVariables.DoorAccessGroups = AccessControlManager.ListAccessGroups();

            _accessgroups = AccessControlStoredVariables.DoorAccessGroups.FindAll(ag => ag.UserCategoryID == -99);
            if (_accessgroups != null && _accessgroups.Count > 1)
                _accessgroups = _accessgroups.OrderBy(a => a.Group).ToList();

            lbAccessGroup.Items.Clear();
            lblAccessGroupSelection.Content = string.Empty;
            foreach (AccessGroup ag in _accessgroups)
            {
                // Tag carries the AccessGroup itself, which TgBtn_Click and the context-menu
                // handler read back.
                ToggleButton tgbtn = new ToggleButton() // create toggle button
                {
                    Tag = ag,
                    // content is the group name that the user sees on the button
                    Content = new TextBlock
                    {
                        Text = ag.Group,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(5, 5, 5, 5),
                        TextAlignment = TextAlignment.Center,
                        IsHitTestVisible = false
                    },
                    Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                    Style = TryFindResource("ToggleButtonStyleSoltedexBlank") as Style,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    MinHeight = 40,
                    Width = 200,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                tgbtn.Click += new RoutedEventHandler(TgBtn_Click);
                lbAccessGroup.Items.Add(tgbtn);  // add to list of groups
            }
        }

        /// <summary>
        /// Makes the group buttons behave like radio buttons, records the selection, and rebuilds
        /// the door tree for it.
        /// </summary>
        private async void TgBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unchecks every button in the parent's Items, casting that parent to TreeView, so
            // this relies on lbAccessGroup being a TreeView.
            foreach (var x in (((sender as ToggleButton).Parent as TreeView)).Items)
            {
                (x as ToggleButton).IsChecked = false;
            }

            lblAccessGroupSelection.Content = ((sender as ToggleButton).Content as TextBlock).Text;
            (sender as ToggleButton).IsChecked = true;
            selectedAccessGroup = (sender as ToggleButton).Tag as AccessGroup;

            AccessControlMain.Current.ShowLoading("Please Wait...");
            // The 500 ms wait runs on a pool thread while the overlay is shown; the rebuild is
            // sent back through Dispatcher.Invoke because it creates WPF elements.
            await Task.Run(async () =>
            {
                await Task.Delay(500);
                Dispatcher.Invoke(() =>
                {
                    LoadAreasAndDoors();
                });
            });
            AccessControlMain.Current.HideLoading();

            // PreviewTicks expanded every item, so the doors are collapsed again and only the
            // areas stay open.
            foreach (TreeViewItem item in DoorItems)
            {
                item.IsExpanded = false;
            }
        }

        /// <summary>
        /// Toggles the expansion of the TreeViewItem that directly contains the clicked button.
        /// </summary>
        private void Preview_TreeView_Click(object sender, RoutedEventArgs e)
        {
            ((((sender as Button).Parent) as TreeViewItem)).IsExpanded = !((((sender as Button).Parent) as TreeViewItem)).IsExpanded;
        }

        /// <summary>
        /// Rebuilds the tree for selectedAccessGroup: one three-state checkbox per area, one per
        /// door beneath it, and one per time zone beneath each door.
        /// </summary>
        private void LoadAreasAndDoors()
        {
            DoorAccess = AccessControlManager.ListDoorAccess();

            tvDoorsZones.Items.Clear();
            DoorItems = new List<TreeViewItem>();
            AllTimeZones = new List<CheckBox>();
            for (int i = 0; i < AccessControlStoredVariables.Areas.Count; i++)
            {

                // When a checkbox is ticked or unticked an event is triggered
                CheckBox myCheckBox = new CheckBox() // create checkbox
                {
                    // content is the area name that the user sees to the right of the checkbox
                    Content = new ListBoxItem()
                    {
                        Content = new TextBlock { Text = AccessControlStoredVariables.Areas[i].Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5), TextAlignment = TextAlignment.Center, IsHitTestVisible = false },
                        Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style,
                        Height = 40,
                        Width = 200,
                        Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        FontSize = 12,
                    },
                    IsThreeState = true,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                myCheckBox.Checked += CbArea_Checked;
                myCheckBox.Unchecked += CbArea_Unchecked;

                // create a treeviewitem
                TreeViewItem myTreeViewItem = new TreeViewItem()
                {
                    Header = myCheckBox,
                    FontSize = 16,
                    Margin = new Thickness(10),
                    Style = TryFindResource("TreeViewHorizontal") as Style
                };

                // Doors are matched to the current area by AreaID from the DoorAndZones cache, not
                // from a new query.
                var doors = DoorAndZones.Where(x => x.Door.AreaID == AccessControlStoredVariables.Areas[i].AreaID);
                if (doors != null && doors.Count() > 0)
                {
                    List<AllDoorsAndTimeZones> _doorZonelist = doors.ToList();
                    for (int doorIndex = 0; doorIndex < _doorZonelist.Count; doorIndex++)
                    {

                        // When a checkbox is ticked or unticked an event is triggered
                        CheckBox myDoorCheckBox = new CheckBox() // create checkbox
                        {
                            // content is the door name that the user sees to the right of the checkbox
                            Content = new ListBoxItem()
                            {
                                Content = new TextBlock { Text = _doorZonelist[doorIndex].Door.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5), IsHitTestVisible = false },
                                Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style,
                                MinHeight = 40,
                                Width = 200,
                                Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                                HorizontalContentAlignment = HorizontalAlignment.Left,
                                FontSize = 12,
                            },
                            IsThreeState = true,
                            VerticalContentAlignment = VerticalAlignment.Center,
                        };
                        myDoorCheckBox.Checked += Cb_Checked;
                        myDoorCheckBox.Unchecked += Cb_Unchecked;

                        TreeViewItem myDoorTreeViewItem = new TreeViewItem()
                        {
                            Header = myDoorCheckBox,
                            Margin = new Thickness(5)
                        };

                        var _controller = AccessControlStoredVariables.DoorControllers.FirstOrDefault(c => c.ControllerID == _doorZonelist[doorIndex].Door.ControllerID);
                        // AccessLevel belongs to the controller as a whole and is shared by all of
                        // its doors, so the record is looked up by controller and group, not by
                        // door.
                        var _doorAccess = DoorAccess.Find(x => x.ControllerID == _doorZonelist[doorIndex].Door.ControllerID && x.AccessGroupID == selectedAccessGroup.AccessGroupID);

                        bool[] bits = new bool[0];

                        // A four-door controller stores one byte of eight zone bits per door, so
                        // door 3 reads byte 2; other controllers store two bytes per door, so door
                        // 3 reads bytes 4 and 5.
                        if (_controller.NumberOfDoors == 4)
                        {
                            // With no record or a null AccessLevel, a zero byte is used, so every
                            // zone starts unticked.
                            var bitArraySource = new BitArray(_doorAccess != null && _doorAccess.AccessLevel != null ? new byte[] { _doorAccess.AccessLevel.ToArray()[((_doorZonelist[doorIndex].Door).DoorNumber - 1)] } : new byte[] { 0 })
                            {
                                Length = ((8) / (1))
                            };
                            bits = new bool[bitArraySource.Count];
                            bitArraySource.CopyTo(bits, 0);
                        }
                        else
                        {
                            // BitArray numbers the bits from the low bit of the first byte, so
                            // zones 0 to 7 come from the first byte and zones 8 to 15 from the
                            // second.
                            var bitArraySource = new BitArray(_doorAccess != null && _doorAccess.AccessLevel != null ? new byte[] { _doorAccess.AccessLevel.ToArray()[((_doorZonelist[doorIndex].Door).DoorNumber - 1) * 2], _doorAccess.AccessLevel.ToArray()[((_doorZonelist[doorIndex].Door).DoorNumber - 1) * 2 + 1] } : new byte[] { 0, 0 })
                            {
                                Length = ((16) / (1))
                            };
                            bits = new bool[bitArraySource.Count];
                            bitArraySource.CopyTo(bits, 0);
                        }

                        // The availability of this door is determined by time categories
                        // It is up to the user to define time catergories for a door
                        for (int y = 0; y < _doorZonelist[doorIndex].TimeZone.Count; y++)
                        {
                            // create checkbox
                            CheckBox cbZone = new CheckBox()
                            {
                                // this is the name that the user see to the right of the checkbox
                                Content = _doorZonelist[doorIndex].TimeZone[y].Description,
                                IsEnabled = _doorZonelist[doorIndex].TimeZone[y].Enabled,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Tag = _doorZonelist[doorIndex].TimeZone[y],
                                IsChecked = bits[y]
                            };
                            AllTimeZones.Add(cbZone);
                            cbZone.Checked += new RoutedEventHandler(Zone_Checked);
                            cbZone.Unchecked += new RoutedEventHandler(Zone_Unchecked);
                            myDoorTreeViewItem.Items.Add(cbZone); // add to the door an option to be available during this zone
                        }
                        // All returns true on an empty list, so a door with no time zones is
                        // disabled as well as one whose zones are all disabled.
                        if (_doorZonelist[doorIndex].TimeZone.All(x => x.Enabled == false))
                        {
                            myDoorTreeViewItem.IsEnabled = false;
                        }
                        DoorItems.Add(myDoorTreeViewItem);
                        myTreeViewItem.Items.Add(myDoorTreeViewItem); // Adding the Door with it's Zone tick boxes to the current 'area' tickbox
                    }
                }

                tvDoorsZones.Items.Add(myTreeViewItem); // add current 'area' tickbox to the tickbox list
            }
            // Derives the door and area checkbox states from the zone ticks that were just loaded.
            PreviewTicks();
            toolTipGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Flips each door's first zone checkbox twice, so the zone ends unchanged but the zone
        /// handlers run and set the door and area three-state boxes.
        /// </summary>
        private void PreviewTicks()
        {
            // Cleared first so the double flip does not write anything back to the controllers.
            OnInitialise = false;

            try
            {
                foreach (TreeViewItem _areaItem in tvDoorsZones.Items) {
                    try
                    {
                        _areaItem.IsExpanded = true;
                        foreach (TreeViewItem _doorItem in _areaItem.Items)
                        {
                            try
                            {
                                // A door with no zones makes Items[0] throw, and the inner catch
                                // absorbs it so the loop continues with the next door.
                                _doorItem.IsExpanded = true;
                                (_doorItem.Items[0] as CheckBox).IsChecked = !(_doorItem.Items[0] as CheckBox).IsChecked;
                                (_doorItem.Items[0] as CheckBox).IsChecked = !(_doorItem.Items[0] as CheckBox).IsChecked;
                            }
                            catch (Exception ex) { }

                        }
                    }
                    catch (Exception ex) { }
                }
            }
            catch (Exception ex) { }

            // From here on, every zone change made by the user or by a door or area cascade is
            // saved.
            OnInitialise = true;
        }

        /// <summary>
        /// Saves the cleared zone, then sets the door box to false if all its zones are now off, or
        /// to indeterminate otherwise.
        /// </summary>
        private void Zone_Unchecked(object sender, RoutedEventArgs e)
        {
            if (OnInitialise)
            {
                SaveTimeZones(sender as CheckBox);
            }

            List<bool> boolList = new List<bool>();
            // The zone's logical parent is its door item, whose Header is the door checkbox and
            // whose Parent is the area item.
            TreeViewItem parent1 = (sender as CheckBox).Parent as TreeViewItem;

            // Unchecking one Zone and ensuring that Door, Area and All areas CheckBoxes are unticked

            foreach (CheckBox _checkBoxItem in parent1.Items)
            {
                boolList.Add(_checkBoxItem.IsChecked.Value);
            }

            if (boolList.All(x => x == false))
            {
                var _doorCheckbox = (parent1.Header as CheckBox);
                _doorCheckbox.IsChecked = false;

                boolList = new List<bool>();
                foreach (TreeViewItem _doorItem in (parent1.Parent as TreeViewItem).Items)
                {// DOOR Item
                    // An indeterminate door counts as ticked, so the area is cleared only when
                    // every door in it is fully unticked.
                    if ((_doorItem.Header as CheckBox).IsChecked == null || (_doorItem.Header as CheckBox).IsChecked == true)
                    {
                        boolList.Add(true);
                        continue;
                    }
                    boolList.Add(false);
                }

                if (boolList.All(x => x == false)) // Checks if no more doors are ticked in that area
                    (((parent1.Parent as TreeViewItem).Header as CheckBox)).IsChecked = false;


            }
            else
            {
                var _doorCheckbox = parent1.Header as CheckBox;
                // When some zones remain ticked, both the door and the area become indeterminate,
                // whatever state the other doors are in.
                _doorCheckbox.IsChecked = null;
                var _areaCheckbox = (parent1.Parent as TreeViewItem).Header as CheckBox;
                _areaCheckbox.IsChecked = null;
            }
        }

        /// <summary>
        /// Saves the ticked zone, then marks the door fully ticked only when all its zones are
        /// ticked, and otherwise sets the door and area to indeterminate.
        /// </summary>
        private void Zone_Checked(object sender, RoutedEventArgs e)
        {
            List<bool> boolList = new List<bool>();

            if (OnInitialise)
            {
                SaveTimeZones(sender as CheckBox);
            }

            TreeViewItem parent1 = (sender as CheckBox).Parent as TreeViewItem;
            foreach (CheckBox _checkBoxItem in parent1.Items)
            {
                boolList.Add(_checkBoxItem.IsChecked.Value);
            }

            if (boolList.All(x => x == true))
            {
                (parent1.Header as CheckBox).IsChecked = true;

                // This part checks the other Doors in the Area to see if they too are ticked
                // and will stablise the AreaCheckBox in the right state
                foreach (TreeViewItem _doorItem in (parent1.Parent as TreeViewItem).Items)
                {
                    // Door states are appended to the zone list, which is already all true here;
                    // since indeterminate counts as true, an area whose doors are all partly or
                    // fully ticked becomes fully ticked.
                    if ((_doorItem.Header as CheckBox).IsChecked == null || (_doorItem.Header as CheckBox).IsChecked == true)
                    {
                        boolList.Add(true);
                        continue;
                    }
                    boolList.Add(false);
                }
                if (boolList.All(x => x == true))// This update the Area checkbox if needed
                {
                    ((((parent1.Parent as TreeViewItem).Header as CheckBox))).IsChecked = true;
                    return;
                }
                else { (((parent1.Parent as TreeViewItem).Header as CheckBox)).IsChecked = null; }

            }
            else
            {
                (parent1.Header as CheckBox).IsChecked = null;
                ((parent1.Parent as TreeViewItem).Header as CheckBox).IsChecked = null;
            }

        }

        /// <summary>
        /// Reads the group's current access level for the zone's controller, sets or clears one
        /// bit, and sends the whole byte array back through UpdateDoorAccess.
        /// </summary>
        private void SaveTimeZones(CheckBox sender)
        {
            int _controllerId = ((sender.Tag as TimeZone).ControllerID);

            // Fetched fresh from AccessControlManager rather than from the cached DoorAccess list,
            // so earlier saves made in the same session are included.
            DoorAccess doorAccess = AccessControlManager.ListDoorAccessByGroupAndController(selectedAccessGroup.AccessGroupID, _controllerId);
            var _controller = AccessControlStoredVariables.DoorControllers.FirstOrDefault(c => c.ControllerID == _controllerId);
            List<AllDoorsAndTimeZones> _doorZonelist = DoorAndZones.FindAll(x => x.Door.ControllerID == _controllerId);


            if (doorAccess == null) // Creates a new door access if none exists
            {
                doorAccess = new DoorAccess() { ControllerID = _controllerId, AccessGroupID = selectedAccessGroup.AccessGroupID };
            }

            byte[] bytes;
            if (doorAccess.AccessLevel != null) // retrieves the current accesslevel
            {
                bytes = doorAccess.AccessLevel.ToArray();
            }
            else
            {
                // A new level starts as four zero bytes, which is 32 bits: room for four doors at
                // 8 bits or two doors at 16, and BitArray.Set throws past that length.
                bytes = new byte[4];
            }

            int nextDoorSpot = 0;
            // TimeZoneIndex counts from 1, while bit positions count from 0.
            int timezone = (sender.Tag as TimeZone).TimeZoneIndex - 1;

            if (_controller.NumberOfDoors != 4) // Does the controller have 4 doors?
            {
                nextDoorSpot = (_doorZonelist.Find(x => x.Door.DoorID == (sender.Tag as TimeZone).DoorID).Door.DoorNumber - 1);
                BitArray myBitArray = new BitArray(bytes);
                // With 16 bits per door, door 2 with TimeZoneIndex 5 gives 4 + 16 = 20, which is
                // bit 4 of byte 2.
                myBitArray.Set(timezone + (nextDoorSpot * 16), sender.IsChecked.Value);
                // CopyTo writes the changed bits back into the same array that is then stored as
                // AccessLevel.
                myBitArray.CopyTo(bytes, 0);
                doorAccess.AccessLevel = bytes;
            }
            else
            {
                nextDoorSpot = (_doorZonelist.Find(x => x.Door.DoorID == (sender.Tag as TimeZone).DoorID).Door.DoorNumber - 1);
                BitArray myBitArray = new BitArray(bytes);
                // With 8 bits per door, door 3 with TimeZoneIndex 2 gives 1 + 16 = 17, which is
                // bit 1 of byte 2.
                myBitArray.Set(timezone + (nextDoorSpot * 8), sender.IsChecked.Value);
                myBitArray.CopyTo(bytes, 0);
                doorAccess.AccessLevel = bytes;
            }
            AccessControlManager.UpdateDoorAccess(doorAccess.AccessGroupID, doorAccess.ControllerID, doorAccess.AccessLevel);
        }
        /// <summary>
        /// Sets every door box in the area to false; each door that was ticked or indeterminate
        /// then raises Cb_Unchecked, which clears and saves its zones.
        /// </summary>
        private void CbArea_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewItem v in (((sender as CheckBox).Parent) as TreeViewItem).Items)
            {
                (v.Header as CheckBox).IsChecked = v.IsEnabled == true ? false : false;
            }
        }

        /// <summary>
        /// Ticks every enabled door in the area and sets disabled doors to false, which cascades
        /// into Cb_Checked for each newly ticked door.
        /// </summary>
        private void CbArea_Checked(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewItem v in (((sender as CheckBox).Parent) as TreeViewItem).Items)
            {
                (v.Header as CheckBox).IsChecked = v.IsEnabled;
            }
        }

        /// <summary>
        /// Unticks every zone of the door, each one raising Zone_Unchecked and saving, then
        /// recomputes the area box from all of its doors.
        /// </summary>
        private void Cb_Unchecked(object sender, RoutedEventArgs e)
        {
            List<bool> boolList = new List<bool>();
            foreach (CheckBox _checkBoxItem in ((sender as CheckBox).Parent as TreeViewItem).Items)
            {
                // Both branches give false, so enabled and disabled zones are cleared alike.
                _checkBoxItem.IsChecked = (_checkBoxItem.IsEnabled == true ? false : false);
            }
            (sender as CheckBox).IsChecked = false;

            foreach (TreeViewItem _doorItem in (((((sender as CheckBox).Parent as TreeViewItem).Parent) as TreeViewItem)).Items)
            {
                if ((_doorItem.Header as CheckBox).IsChecked == null || (_doorItem.Header as CheckBox).IsChecked == true)
                {
                    boolList.Add(true);
                    continue;
                }
                boolList.Add(false);
            }

            // The area is cleared only when no door in it is ticked or indeterminate, and
            // otherwise becomes indeterminate.
            if (boolList.All(x => x == false))
            {

                (((((((sender as CheckBox).Parent) as TreeViewItem).Parent) as TreeViewItem)).Header as CheckBox).IsChecked = false;
                return;
            }
            var _cb = (((((sender as CheckBox).Parent) as TreeViewItem).Parent) as TreeViewItem).Header as CheckBox;
            _cb.IsChecked = null;
        }

        /// <summary>
        /// Records whether each zone was already ticked, then sets every zone to its IsEnabled
        /// value, so enabled zones are ticked and saved through Zone_Checked.
        /// </summary>
        private void Cb_Checked(object sender, RoutedEventArgs e)
        {
            List<bool> boolList = new List<bool>();
            foreach (CheckBox _checkBoxItem in (((sender as CheckBox).Parent) as TreeViewItem).Items)
            {
                if (_checkBoxItem.IsChecked == null || _checkBoxItem.IsChecked == true)
                {
                    boolList.Add(true);
                }
                else
                {
                    boolList.Add(false);
                }
                _checkBoxItem.IsChecked = _checkBoxItem.IsEnabled;
            }
            // Door and area become fully ticked only if every zone was already ticked before this
            // click; otherwise both are set to indeterminate, overriding what the zone handlers
            // set during the loop.
            if (boolList.All(x => x == true))
            {
                (sender as CheckBox).IsChecked = true;
                ((((((sender as CheckBox).Parent) as TreeViewItem).Parent) as TreeViewItem).Header as CheckBox).IsChecked = true;
                return;
            }
            (sender as CheckBox).IsChecked = null;
            ((((((sender as CheckBox).Parent) as TreeViewItem).Parent) as TreeViewItem).Header as CheckBox).IsChecked = null;
        }

        private void menuAddGroup_Click(object sender, RoutedEventArgs e)
        {
            // Opens a modal dialog, and the group list is reloaded only when the dialog returns
            // true.
            bool? result = new GroupAccessWindow(WindowTypeEnum.Add, true).ShowDialog();

            if (result == true)
            {
                LoadGroups();
            }
        }

        private void menuEditGroup_Click(object sender, RoutedEventArgs e)
        {
            if (tempSelectedAccessGroup != null)
            {
                // Edits the group captured when the context menu opened, which may differ from the
                // group currently shown in the tree.
                bool? result = new GroupAccessWindow(WindowTypeEnum.Edit, true, tempSelectedAccessGroup).ShowDialog();

                if (result == true)
                {
                    LoadGroups();
                }
            }
        }

        private async void menuDeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            if (tempSelectedAccessGroup != null)
            {
                // Deletion goes ahead only after the user confirms, and the list is reloaded only
                // if DeleteAccessGroup reports success.
                var confirmed = await AccessControlMain.Current.ShowDialogMessageBox("Delete Access Group", $"Are you sure you want to delete this access group '{tempSelectedAccessGroup.Group}'? Doing so may affect access to doors for card holders linked to this group.", MessageBoxButton.YesNo);
                if (confirmed)
                {
                    var result = AccessControlManager.DeleteAccessGroup(tempSelectedAccessGroup.AccessGroupID);

                    if (result == true)
                    {
                        LoadGroups();
                    }
                }
            }
        }

        /// <summary>
        /// Suppresses the menu entirely for plain user logins; for others, edit and delete are
        /// enabled only when the right-click landed on a group button.
        /// </summary>
        private void lbAccessGroup_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
            {
                e.Handled = true;
                return;
            }
            bool isItemSelected = e.Source is ToggleButton;
            menuDeleteGroup.IsEnabled = menuEditGroup.IsEnabled = isItemSelected;

            if (isItemSelected)
            {
                tempSelectedAccessGroup = (e.Source as ToggleButton).Tag as AccessGroup;
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Subtracts the stored dock size and applies the result only when it is positive, so
            // MaxHeight never becomes zero or negative.
            var maxHeight = this.ActualHeight - AccessControlStoredVariables.MaxDockSize;
            if (maxHeight > 0)
            {
                lbAccessGroup.MaxHeight = maxHeight;
            }
        }

        private void ContextMenu_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            // Disables edit and delete again when the menu closes, but tempSelectedAccessGroup
            // keeps the last group.
            menuEditGroup.IsEnabled = menuDeleteGroup.IsEnabled = false;
        }

        /// <summary>
        /// Pairs one door with the time zones defined for it; the constructor gives non-null
        /// defaults, and LoadOnPage replaces both properties when it fills the cache.
        /// </summary>
        public class AllDoorsAndTimeZones
        {
            public Door Door { get; set; }
            public List<TimeZone> TimeZone { get; set; }

            public AllDoorsAndTimeZones()
            {
                Door = new Door();
                TimeZone = new List<TimeZone>();   // initializes!
            }
        }
    }
}
