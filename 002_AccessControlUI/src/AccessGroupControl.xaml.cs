/*
 * Lets a user pick an access group, listed under its user category, and edit which time zones on
 * which doors that group may use. On load, the control lists the categories and their groups. On a
 * background task it also pairs each stored door with its time zones in DoorAndZones. Selecting a
 * group rebuilds a tree of area, door and time-zone check boxes, with ticks decoded from the
 * group's AccessLevel bytes for each controller. Check box handlers keep parent boxes in step with
 * their children. After the initial sync, each time-zone change writes one bit back through
 * AccessControlManager. OnInitialise gates saving, and selectedAccessGroup must be set before the
 * tree is built or saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AccessControlLibrary.AccessController;
using TimeZone = AccessControlLibrary.AccessController.TimeZone;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for AccessGroupControl.xaml
    /// </summary>
    public partial class AccessGroupControl : UserControl
    {

        /// <summary>
        /// Pairs one door with the time zones whose DoorID matches it. The constructor gives empty
        /// defaults, so a door with no zones carries an empty list rather than null.
        /// </summary>
        public class AllDoorsAndTimeZones
        {
            public Door Door { get; set; }
            public List<TimeZone> TimeZone { get; set; }

            public AllDoorsAndTimeZones()
            {
                Door = new Door();
                TimeZone = new List<TimeZone>();
            }
        }

        /// <summary>
        /// Set by every constructor call, so it points at the most recently created instance.
        /// </summary>
        public static AccessGroupControl Current;
        /// <summary>
        /// Group whose door tree is shown. SaveTimeZones and LoadAreasAndDoors read its
        /// AccessGroupID, so it must be set by TgBtn_Click before either runs.
        /// </summary>
        AccessGroup selectedAccessGroup;
        /// <summary>
        /// Group under the mouse when the context menu last opened. It is used only by the edit and
        /// delete menu items.
        /// </summary>
        AccessGroup tempSelectedAccessGroup;
        /// <summary>
        /// Every door access record, reloaded each time the tree is rebuilt. It is used only to
        /// decode the initial ticks, while saving fetches a fresh record.
        /// </summary>
        List<DoorAccess> DoorAccess;
        /// <summary>
        /// Filled once per load on a background task. The tree is built from it and SaveTimeZones
        /// reads it.
        /// </summary>
        List<AllDoorsAndTimeZones> DoorAndZones;
        List<CheckBox> AllTimeZones;
        /// <summary>
        /// Door nodes of the current tree, kept so TgBtn_Click can collapse them after PreviewTicks
        /// has expanded them.
        /// </summary>
        List<TreeViewItem> DoorItems;
        /// <summary>
        /// Stays false until PreviewTicks finishes. While false, zone handlers sync parent boxes
        /// but do not save, so building the tree writes nothing back.
        /// </summary>
        bool OnInitialise;

        /// <summary>
        /// The Loaded handler, not the constructor, starts data loading, so nothing is fetched
        /// while the control is shown in a designer.
        /// </summary>
        public AccessGroupControl()
        {
            Current = this;

            InitializeComponent();

            Loaded += AccessGroupControl_Loaded;
        }

        private void AccessGroupControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!AccessControlStoredVariables.DesignTime)
            {
                LoadOnPage();
            }
        }

        /// <summary>
        /// Shows the hint grid and loading overlay, builds the group list, then builds DoorAndZones
        /// off the UI thread before hiding the overlay.
        /// </summary>
        async void LoadOnPage()
        {
            toolTipGrid.Visibility = Visibility.Visible;
            AccessControlMain.Current.ShowLoading();
            // Users with the AuthUser.User role can see the tree but cannot click it.
            tvDoorsZones.IsHitTestVisible = AccessControlStoredVariables.UserLogin != AuthUser.User;
            LoadGroups();
            tvDoorsZones.Items.Clear();
            DoorAndZones = new List<AllDoorsAndTimeZones>();
            List<TimeZone> zones = AccessControlManager.ListTimeZones();
            await System.Threading.Tasks.Task.Run(new Action(() =>
            {
                // With a null Doors list the comparison against null is false, so the loop does
                // not run and DoorAndZones stays empty.
                for (int i = 0; i < AccessControlStoredVariables.Doors?.Count; i++)
                {
                    IEnumerable<TimeZone> tds = zones.Where(x => x.DoorID == AccessControlStoredVariables.Doors[i].DoorID);
                    DoorAndZones.Add(new AllDoorsAndTimeZones { Door = AccessControlStoredVariables.Doors[i], TimeZone = tds != null && tds.Count() > 0 ? tds.ToList() : new List<TimeZone>() });
                }
            }));
            // Keeps the group list inside the left panel, leaving 57.94 units for the panel's
            // other content. For example, a height of 400 gives a MaxHeight of 342.06.
            if (spLeftDockPanel.ActualHeight > 57.94)
            {
                lbAccessGroup.MaxHeight = spLeftDockPanel.ActualHeight - 57.94;
            }
            AccessControlMain.Current.HideLoading();
        }

        private void lbUserCategory_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the group list from scratch and clears the door tree and the selection label.
        /// After any reload, no group is shown as selected until one is clicked again.
        /// </summary>
        public void LoadGroups()
        {
            tvDoorsZones.Items.Clear();
            AccessControlStoredVariables.DoorAccessGroups = AccessControlManager.ListAccessGroups();
            lbAccessGroup.Items.Clear();
            lblAccessGroupSelection.Content = string.Empty;
            // First pass adds one expandable node per user category, whose header button is tagged
            // with the category. A click on it only toggles expansion.
            for (int i = 0; i < AccessControlStoredVariables.UserCategories.Count; i++)
            {
                TreeViewItem tr = new TreeViewItem();

                Button btn = new Button
                {
                    Tag = AccessControlStoredVariables.UserCategories[i],
                    Content = new TextBlock
                    {
                        Text = AccessControlStoredVariables.UserCategories[i].Category,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(5),
                        TextAlignment = TextAlignment.Center,
                        IsHitTestVisible = false
                    },
                    Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                    Style = TryFindResource("ButtonStyleSoltedexBlank") as Style,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    MinHeight = 40,
                    Width = 176,
                    Margin = new Thickness(0, 1, 0, 1)
                };

                btn.Click += Preview_TreeView_Click;

                tr.Header = btn;
                lbAccessGroup.Items.Add(tr);
            }

            // Second pass adds a toggle button for each access group whose UserCategoryID matches
            // the category tag. A category with no groups keeps an empty node.
            foreach (var item in lbAccessGroup.Items)
            {
                if (item is TreeViewItem && (item as TreeViewItem).Header is Button)
                {
                    TreeViewItem _parentTreeViewItem = item as TreeViewItem;

                    Button _button = _parentTreeViewItem.Header as Button;
                    UserCategory _tag = _button.Tag as AccessControlLibrary.AccessController.UserCategory;

                    if (_tag != null)
                    {
                        IEnumerable<AccessControlLibrary.AccessController.AccessGroup> groupsList = AccessControlStoredVariables.DoorAccessGroups.Where(x => x.UserCategoryID == _tag.UserCategoryID);
                        if (groupsList != null && groupsList.Count() > 0)
                        {
                            for (int j = 0; j < groupsList.ToList().Count; j++)
                            {
                                ToggleButton tgBtn = new ToggleButton
                                {
                                    Tag = groupsList.ToList()[j],
                                    Content = new TextBlock
                                    {
                                        Text = groupsList.ToList()[j].Group,
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(5),
                                        TextAlignment = TextAlignment.Center,
                                        IsHitTestVisible = false
                                    },
                                    Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                                    Style = TryFindResource("ToggleButtonStyleSoltedexBlank") as Style,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Height = 40,
                                    Width = 157,
                                    Margin = new Thickness(0, 2, 0, 2)
                                };
                                tgBtn.Click += TgBtn_Click;
                                _parentTreeViewItem.Items.Add(tgBtn);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects one group, then rebuilds the door tree for it. The rebuild runs on the UI thread
        /// after a 500 ms delay behind the loading overlay.
        /// </summary>
        private async void TgBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unticks every group toggle in every category of the parent tree. This assumes all
            // category children are ToggleButtons; the sender is re-ticked afterwards, so exactly
            // one group stays ticked.
            for (int i = 0; i < ((((sender as ToggleButton).Parent as TreeViewItem).Parent as TreeView).Items).Count; i++)
            {
                for (int j = 0; j < ((TreeViewItem)((((sender as ToggleButton).Parent as TreeViewItem).Parent as TreeView).Items)[i]).Items.Count; j++)
                {
                    ((ToggleButton)((TreeViewItem)((((sender as ToggleButton).Parent as TreeViewItem).Parent as TreeView).Items)[i]).Items[j]).IsChecked = false;
                }
            }
            // The label reads "Category / Group", taken from the TextBlock content of both
            // buttons.
            var parentbtn = ((sender as ToggleButton).Parent as TreeViewItem).Header as Button;
            object parentcontent = parentbtn.Content;
            lblAccessGroupSelection.Content = string.Format("{0} / {1}", (parentcontent as TextBlock).Text, ((sender as ToggleButton).Content as TextBlock).Text);
            (sender as ToggleButton).IsChecked = true;
            selectedAccessGroup = (sender as ToggleButton).Tag as AccessGroup;
            AccessControlMain.Current.ShowLoading("Please Wait...");
            // The delay runs on a worker thread, but LoadAreasAndDoors touches controls, so it is
            // marshalled back with Dispatcher.Invoke.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(500);
                Dispatcher.Invoke(new Action(() =>
                {
                    LoadAreasAndDoors();
                }));
            });
            AccessControlMain.Current.HideLoading();

            // PreviewTicks expands every door to reach its zones, so the doors are collapsed again
            // here. Area nodes stay expanded.
            for (int i = 0; i < DoorItems.Count; i++)
            {
                DoorItems[i].IsExpanded = false;
            }
        }

        /// <summary>
        /// The category header button toggles its own node open or closed.
        /// </summary>
        private void Preview_TreeView_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem treeViewItem = (sender as Button).Parent as TreeViewItem;
            treeViewItem.IsExpanded = !treeViewItem.IsExpanded;
        }

        /// <summary>
        /// Builds one node per area, one door node per door in that area, and one check box per
        /// time zone of the door. Each zone's tick is taken from the selected group's AccessLevel
        /// bytes for the door's controller.
        /// </summary>
        void LoadAreasAndDoors()
        {
            DoorAccess = AccessControlManager.ListDoorAccess();
            tvDoorsZones.Items.Clear();
            DoorItems = new List<TreeViewItem>();
            AllTimeZones = new List<CheckBox>();
            for (int areaIndex = 0; areaIndex < AccessControlStoredVariables.Areas.Count; areaIndex++)
            {
                CheckBox cb = new CheckBox
                {
                    Content = new ListBoxItem
                    {
                        Content = new TextBlock
                        {
                            Text = AccessControlStoredVariables.Areas[areaIndex].Description,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(5),
                            TextAlignment = TextAlignment.Center,
                            IsHitTestVisible = false
                        },
                        Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style,
                        Height = 40,
                        Width = 200,
                        Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        FontSize = 12,
                    },
                    IsThreeState = true,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                cb.Checked += CbArea_Checked;
                cb.Unchecked += CbArea_Unchecked;

                TreeViewItem tr = new TreeViewItem
                {
                    Header = cb,
                    FontSize = 16,
                    Margin = new Thickness(10),
                    Style = TryFindResource("TreeViewHorizontal") as Style
                };

                // Doors are matched to areas by AreaID. An area with no doors still gets an empty
                // node.
                IEnumerable<AllDoorsAndTimeZones> doorZoneList = DoorAndZones.Where(x => x.Door.AreaID == AccessControlStoredVariables.Areas[areaIndex].AreaID);
                if (doorZoneList != null && doorZoneList.Count() > 0)
                {
                    List<AllDoorsAndTimeZones> _doorZonelist = doorZoneList.ToList();

                    for (int i = 0; i < _doorZonelist.Count; i++)
                    {
                        CheckBox mcb = new CheckBox
                        {
                            Content = new ListBoxItem
                            {
                                Content = new TextBlock
                                {
                                    Text = _doorZonelist[i].Door.Description,
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(5),
                                    IsHitTestVisible = false
                                },
                                Style = TryFindResource("SoltedexListBoxItemStyleDefault") as Style,
                                MinHeight = 40,
                                Width = 200,
                                Foreground = (SolidColorBrush)TryFindResource("Soltedex White"),
                                HorizontalContentAlignment = HorizontalAlignment.Left,
                                FontSize = 12
                            },
                            IsThreeState = true,
                            VerticalContentAlignment = VerticalAlignment.Center
                        };
                        mcb.Checked += Cb_Checked;
                        mcb.Unchecked += Cb_Unchecked;

                        TreeViewItem mtr = new TreeViewItem
                        {
                            Header = mcb,
                            Margin = new Thickness(5),
                        };

                        var controllerData = AccessControlStoredVariables.DoorControllers.FirstOrDefault(c => c.ControllerID == _doorZonelist[i].Door.ControllerID);
                        // Looks up the group's access record for this door's controller. When
                        // there is none, all ticks below decode as false.
                        var _doorAccess = DoorAccess.Find(x => x.ControllerID == _doorZonelist[i].Door.ControllerID && x.AccessGroupID == selectedAccessGroup.AccessGroupID);

                        bool[] boolArray = new bool[0];
                        // Four-door controllers store one byte per door, so door N uses byte N-1
                        // and 8 bits. Other controllers store two bytes per door, so door N uses
                        // bytes 2(N-1) and 2(N-1)+1 and 16 bits. BitArray reads bits from the
                        // least significant bit of the first byte. For example, a byte of 5 ticks
                        // the first and third listed zones.
                        if (controllerData.NumberOfDoors == 4)
                        {
                            byte[] bar = _doorAccess != null && _doorAccess.AccessLevel != null ? new byte[] { _doorAccess.AccessLevel.ToArray()[(_doorZonelist[i].Door.DoorNumber - 1)] } : new byte[1];
                            BitArray ba = new BitArray(bar) { Length = 8 };
                            boolArray = new bool[ba.Count];
                            ba.CopyTo(boolArray, 0);
                        }
                        else
                        {
                            // Example: door 2 reads bytes 2 and 3. Bits 0 to 7 come from byte 2
                            // and bits 8 to 15 from byte 3.
                            byte[] bar = _doorAccess != null && _doorAccess.AccessLevel != null ? new byte[] { _doorAccess.AccessLevel.ToArray()[(_doorZonelist[i].Door.DoorNumber - 1) * 2], _doorAccess.AccessLevel.ToArray()[(_doorZonelist[i].Door.DoorNumber - 1) * 2 + 1] } : new byte[2];
                            BitArray ba = new BitArray(bar) { Length = 16 };
                            boolArray = new bool[ba.Count];
                            ba.CopyTo(boolArray, 0);
                        }
                        for (int j = 0; j < _doorZonelist[i].TimeZone.Count; j++)
                        {
                            // The j-th listed zone takes bit j. Handlers are attached only after
                            // this initializer has set IsChecked, so the initial ticks raise no
                            // events and save nothing. A disabled zone still shows its stored
                            // tick.
                            CheckBox cbZone = new CheckBox
                            {
                                Content = new TextBlock
                                {
                                    Text = _doorZonelist[i].TimeZone[j].Description,
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(5, 2, 0, 2),
                                    MaxWidth = 190,
                                    FontSize = 12,
                                    IsHitTestVisible = false
                                },
                                IsEnabled = _doorZonelist[i].TimeZone[j].Enabled,
                                VerticalContentAlignment = VerticalAlignment.Center,
                                Tag = _doorZonelist[i].TimeZone[j],
                                IsChecked = boolArray[j]
                            };

                            AllTimeZones.Add(cbZone);
                            cbZone.Checked += Zone_Checked;
                            cbZone.Unchecked += Zone_Unchecked;

                            mtr.Items.Add(cbZone);
                        }

                        // A door whose zones are all disabled is disabled as a whole. Because All
                        // is true on an empty list, a door with no time zones is disabled too.
                        if (_doorZonelist[i].TimeZone.All(x => x.Enabled == false))
                        {
                            mtr.IsEnabled = false;
                        }

                        DoorItems.Add(mtr);
                        tr.Items.Add(mtr);
                    }
                }

                tvDoorsZones.Items.Add(tr);
            }
            // Parent boxes are still unset at this point, because zone ticks were set before any
            // handler was attached. PreviewTicks brings them into line.
            PreviewTicks();
            toolTipGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Syncs door and area boxes with the decoded zone ticks. It flips each door's first zone
        /// twice, which raises the zone handlers but leaves the value unchanged. OnInitialise is
        /// false during this pass, so nothing is saved. It is set to true afterwards, so later
        /// clicks save.
        /// </summary>
        void PreviewTicks()
        {
            OnInitialise = false;
            try
            {
                foreach (TreeViewItem area in tvDoorsZones.Items)
                {
                    try
                    {
                        area.IsExpanded = true;
                        foreach (TreeViewItem zone in area.Items)
                        {
                            // A door with no zones throws on Items[0]. The empty catch skips that
                            // door and moves on to the next.
                            try
                            {
                                zone.IsExpanded = true;
                                (zone.Items[0] as CheckBox).IsChecked = !(zone.Items[0] as CheckBox).IsChecked;
                                (zone.Items[0] as CheckBox).IsChecked = !(zone.Items[0] as CheckBox).IsChecked;
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
            OnInitialise = true;
        }

        /// <summary>
        /// Saves the unticked bit, then updates the parents. The door becomes unticked only when
        /// all of its zones are unticked, otherwise indeterminate. The area is also set to
        /// indeterminate in that case.
        /// </summary>
        private void Zone_Unchecked(object sender, RoutedEventArgs e)
        {
            if (OnInitialise)
            {
                SaveTimeZones(sender as CheckBox);
            }

            // Every zone under the door counts, disabled ones included. A disabled zone with a
            // stored tick therefore keeps the door indeterminate.
            List<bool> recheckIfAllParentsChildrenAreFalse = new List<bool>();
            TreeViewItem parentDoorTree = (sender as CheckBox).Parent as TreeViewItem;
            foreach (CheckBox item in parentDoorTree.Items)
            {
                recheckIfAllParentsChildrenAreFalse.Add(item.IsChecked.Value);
            }

            if (recheckIfAllParentsChildrenAreFalse.All(x => x == false))
            {
                (parentDoorTree.Header as CheckBox).IsChecked = false;

                recheckIfAllParentsChildrenAreFalse = new List<bool>();
                // The area is unticked only if every door in it is unticked. Here an indeterminate
                // door counts as ticked.
                foreach (TreeViewItem item in ((parentDoorTree.Parent as TreeViewItem).Items))
                {
                    if ((item.Header as CheckBox).IsChecked == null)
                    {
                        recheckIfAllParentsChildrenAreFalse.Add(true);
                    }
                    else
                    {
                        if ((item.Header as CheckBox).IsChecked == true)
                        {
                            recheckIfAllParentsChildrenAreFalse.Add(true);
                        }
                        else
                        {
                            recheckIfAllParentsChildrenAreFalse.Add(false);
                        }
                    }
                }

                if (recheckIfAllParentsChildrenAreFalse.All(x => x == false))
                {
                    ((parentDoorTree.Parent as TreeViewItem).Header as CheckBox).IsChecked = false;
                }
            }
            else
            {
                (parentDoorTree.Header as CheckBox).IsChecked = null;
                ((parentDoorTree.Parent as TreeViewItem).Header as CheckBox).IsChecked = null;
            }
        }


        /// <summary>
        /// Mirror of Zone_Unchecked. The door becomes ticked when all of its zones are ticked. The
        /// area becomes ticked when every door is fully ticked, and indeterminate otherwise.
        /// </summary>
        private void Zone_Checked(object sender, RoutedEventArgs e)
        {
            List<bool> recheckIfAllParentsChildrenAreTrue = new List<bool>();
            if (OnInitialise)
            {
                SaveTimeZones(sender as CheckBox);
            }

            TreeViewItem parentDoorTree = (sender as CheckBox).Parent as TreeViewItem;
            foreach (CheckBox item in parentDoorTree.Items)
            {
                recheckIfAllParentsChildrenAreTrue.Add(item.IsChecked.Value);
            }



            // Setting the door header to true raises Cb_Checked. Its all-true check then passes,
            // because every zone is already ticked.
            if (recheckIfAllParentsChildrenAreTrue.All(x => x == true))
            {
                (parentDoorTree.Header as CheckBox).IsChecked = true;

                recheckIfAllParentsChildrenAreTrue = new List<bool>();
                foreach (TreeViewItem item in ((parentDoorTree.Parent as TreeViewItem).Items))
                {
                    // A partly ticked door is not fully ticked.
                    if ((item.Header as CheckBox).IsChecked == null)
                    {
                        recheckIfAllParentsChildrenAreTrue.Add(false);
                    }
                    else
                    {
                        if ((item.Header as CheckBox).IsChecked == true)
                        {
                            recheckIfAllParentsChildrenAreTrue.Add(true);
                        }
                        else
                        {
                            recheckIfAllParentsChildrenAreTrue.Add(false);
                        }
                    }
                }

                if (recheckIfAllParentsChildrenAreTrue.All(x => x == true))
                {
                    ((parentDoorTree.Parent as TreeViewItem).Header as CheckBox).IsChecked = true;
                }
                else
                {
                    ((parentDoorTree.Parent as TreeViewItem).Header as CheckBox).IsChecked = null;
                }
            }
            else
            {
                (parentDoorTree.Header as CheckBox).IsChecked = null;
                ((parentDoorTree.Parent as TreeViewItem).Header as CheckBox).IsChecked = null;
            }
        }

        /// <summary>
        /// Writes one zone's tick into the stored access level of its controller for the selected
        /// group, then updates the database. It fetches the current record rather than using the
        /// cached DoorAccess list, so earlier saves to other zones on the same controller are kept.
        /// </summary>
        void SaveTimeZones(CheckBox sender)
        {
            int controllerId = (sender.Tag as TimeZone).ControllerID;
            var doorAccess = AccessControlManager.ListDoorAccessByGroupAndController(selectedAccessGroup.AccessGroupID, controllerId);

            var controllerData = AccessControlStoredVariables.DoorControllers.FirstOrDefault(x => x.ControllerID == controllerId);
            var doorAndZone = DoorAndZones.FindAll(x => x.Door.ControllerID == controllerId);

            // With no stored record, a new one is built for this controller and group and saved
            // through the same update call.
            if (doorAccess == null)
            {
                doorAccess = new DoorAccess
                {
                    ControllerID = controllerId,
                    AccessGroupID = selectedAccessGroup.AccessGroupID
                };
            }

            byte[] accessLevel;

            if (doorAccess.AccessLevel != null)
            {
                accessLevel = doorAccess.AccessLevel.ToArray();
            }
            else
            {
                // A new four-byte array holds 32 bits. That covers four doors at 8 bits each or
                // two doors at 16 bits each.
                accessLevel = new byte[4];
            }
            int doorMultiplier = 0;
            // TimeZoneIndex is 1-based, while bit positions are 0-based.
            int timezone = (sender.Tag as TimeZone).TimeZoneIndex - 1;

            // The bit layout matches the decode in LoadAreasAndDoors: 16 bits per door for other
            // controllers, 8 bits for four-door ones. Example: door 2 with TimeZoneIndex 5 sets
            // bit 4 + 16 = 20, which is bit 4 of byte 2.
            if (controllerData.NumberOfDoors != 4)
            {
                doorMultiplier = doorAndZone.Find(x => x.Door.DoorID == (sender.Tag as TimeZone).DoorID).Door.DoorNumber - 1;
                BitArray ba = new BitArray(accessLevel);
                ba.Set(timezone + (doorMultiplier * 16), sender.IsChecked.Value);
                ba.CopyTo(accessLevel, 0);
                doorAccess.AccessLevel = accessLevel;
            }
            else
            {
                doorMultiplier = doorAndZone.Find(x => x.Door.DoorID == (sender.Tag as TimeZone).DoorID).Door.DoorNumber - 1;
                BitArray ba = new BitArray(accessLevel);
                // Example: door 3 with TimeZoneIndex 2 sets bit 1 + 16 = 17, which is bit 1 of
                // byte 2.
                ba.Set(timezone + (doorMultiplier * 8), sender.IsChecked.Value);
                ba.CopyTo(accessLevel, 0);
                doorAccess.AccessLevel = accessLevel;
            }

            // The whole byte array for the controller is written, not just the changed bit.
            AccessControlManager.UpdateDoorAccess(doorAccess.AccessGroupID, doorAccess.ControllerID, doorAccess.AccessLevel);
        }

        /// <summary>
        /// Unticks every door header in the area. Each change raises Cb_Unchecked, which unticks
        /// that door's zones.
        /// </summary>
        private void CbArea_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewItem tr in ((sender as CheckBox).Parent as TreeViewItem).Items)
            {
                CheckBox cb = tr.Header as CheckBox;
                cb.IsChecked = tr.IsEnabled ? false : false;
            }
        }

        /// <summary>
        /// Ticks enabled doors and unticks disabled ones. The ticks cascade through Cb_Checked to
        /// the zones.
        /// </summary>
        private void CbArea_Checked(object sender, RoutedEventArgs e)
        {
            foreach (TreeViewItem tr in ((sender as CheckBox).Parent as TreeViewItem).Items)
            {
                CheckBox cb = tr.Header as CheckBox;
                cb.IsChecked = tr.IsEnabled;
            }
        }

        /// <summary>
        /// Unticks every zone of the door whether it is enabled or not. Each zone that changes
        /// raises Zone_Unchecked and, after initial sync, saves.
        /// </summary>
        private void Cb_Unchecked(object sender, RoutedEventArgs e)
        {
            List<bool> recheckIfAllParentsChildrenAreFalse = new List<bool>();
            foreach (CheckBox item in ((sender as CheckBox).Parent as TreeViewItem).Items)
            {
                item.IsChecked = item.IsEnabled ? false : false;
            }
            (sender as CheckBox).IsChecked = false;


            // The area is unticked only if every door is unticked, and becomes indeterminate
            // otherwise. Indeterminate doors count as ticked.
            foreach (TreeViewItem item in (((sender as CheckBox).Parent as TreeViewItem).Parent as TreeViewItem).Items)
            {
                if ((item.Header as CheckBox).IsChecked == null)
                {
                    recheckIfAllParentsChildrenAreFalse.Add(true);
                }
                else
                {
                    if ((item.Header as CheckBox).IsChecked == true)
                    {
                        recheckIfAllParentsChildrenAreFalse.Add(true);
                    }
                    else
                    {
                        recheckIfAllParentsChildrenAreFalse.Add(false);
                    }
                }
            }

            if (recheckIfAllParentsChildrenAreFalse.All(x => x == false))
            {
                ((((sender as CheckBox).Parent as TreeViewItem).Parent as TreeViewItem).Header as CheckBox).IsChecked = false;
            }
            else
            {
                ((((sender as CheckBox).Parent as TreeViewItem).Parent as TreeViewItem).Header as CheckBox).IsChecked = null;
            }
        }

        /// <summary>
        /// Ticks every enabled zone and unticks disabled ones. Each change raises the zone handlers
        /// and, after initial sync, saves.
        /// </summary>
        private void Cb_Checked(object sender, RoutedEventArgs e)
        {
            List<bool> recheckIfAllParentsChildrenAreTrue = new List<bool>();
            // Each zone's state is recorded before it is overwritten. The door ends fully ticked
            // only if every zone was already ticked on entry, as when Zone_Checked ticks the door.
            // Otherwise the door and its area are set to indeterminate.
            foreach (CheckBox item in ((sender as CheckBox).Parent as TreeViewItem).Items)
            {
                if (item.IsChecked == true)
                {
                    recheckIfAllParentsChildrenAreTrue.Add(true);
                }
                else
                {
                    recheckIfAllParentsChildrenAreTrue.Add(false);
                }
                item.IsChecked = item.IsEnabled;
            }

            if (recheckIfAllParentsChildrenAreTrue.All(x => x == true))
            {
                (sender as CheckBox).IsChecked = true;
                // The area box is ticked only when every door in the area is fully ticked.
                TreeViewItem areaTree = ((sender as CheckBox).Parent as TreeViewItem).Parent as TreeViewItem;
                (areaTree.Header as CheckBox).IsChecked = areaTree.Items.Cast<TreeViewItem>().All(x => (x.Header as CheckBox).IsChecked == true) ? true : (bool?)null;
            }
            else
            {
                (sender as CheckBox).IsChecked = null;
                ((((sender as CheckBox).Parent as TreeViewItem).Parent as TreeViewItem).Header as CheckBox).IsChecked = null;
            }
        }

        /// <summary>
        /// The group list is reloaded only when the dialog returns true. Reloading also clears the
        /// door tree and the current selection.
        /// </summary>
        private void menuAddGroup_Click(object sender, RoutedEventArgs e)
        {
            bool? isClosed = new GroupAccessWindow(WindowTypeEnum.Add, false).ShowDialog();
            if (isClosed == true)
            {
                LoadGroups();
            }
        }

        /// <summary>
        /// Does nothing unless the context menu opened over a group toggle.
        /// </summary>
        private void menuEditGroup_Click(object sender, RoutedEventArgs e)
        {
            if (tempSelectedAccessGroup != null)
            {
                bool? isClosed = new GroupAccessWindow(WindowTypeEnum.Edit, false, tempSelectedAccessGroup).ShowDialog();
                if (isClosed == true)
                {
                    LoadGroups();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the group and reloads the list. Lift access groups
        /// linked to the deleted group are removed only after the deletion succeeds.
        /// </summary>
        private async void menuDeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            if (tempSelectedAccessGroup != null)
            {
                bool? _isResult = await AccessControlMain.Current.ShowDialogMessageBox("Delete Access Group", $"Are you sure you want to delete this access group '{tempSelectedAccessGroup.Group}'? Doing so may affect access to doors for card holders linked to this group.", MessageBoxButton.YesNo);
                
                if (_isResult == true)
                {
                    if (AccessControlManager.DeleteAccessGroup(tempSelectedAccessGroup.AccessGroupID))
                    {
                        LoadGroups();
                        // tempSelectedAccessGroup is not cleared by LoadGroups, so its ID is still
                        // available here.
                        var liftAccessGroupList = await AccessControlLibrary.LiftController.LiftControlDatabaseManager.GetLiftAccessGroupsByAccessGroup(tempSelectedAccessGroup.AccessGroupID);
                        foreach(var item in liftAccessGroupList)
                        {
                            await AccessControlLibrary.LiftController.LiftControlDatabaseManager.DeleteLiftAccessGroup(item.LiftAccessGroupID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Users with the AuthUser.User role get no context menu. For other users, edit and delete
        /// are enabled only when the right-click lands on a group toggle, and only then is
        /// tempSelectedAccessGroup replaced.
        /// </summary>
        private void lbAccessGroup_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
            {
                e.Handled = true;
                return;
            }

            bool _state = menuEditGroup.IsEnabled = menuDeleteGroup.IsEnabled = e.Source is ToggleButton;

            if (e.Source is ToggleButton)
            {
                tempSelectedAccessGroup = (e.Source as ToggleButton).Tag as AccessGroup;
            }
        }

        /// <summary>
        /// Caps the group list at the control's height minus MaxDockSize. When that difference is
        /// zero or negative, the cap is left unchanged.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double _maxHeight = ActualHeight - AccessControlStoredVariables.MaxDockSize;
            if (_maxHeight > 0)
            {
                lbAccessGroup.MaxHeight = _maxHeight;
            }
        }
    }
}
