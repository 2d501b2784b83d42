/*
 * Builds a three-level tree of user categories, door access groups and elevator access groups, and
 * edits which floors each elevator access group may reach on each lift controller. On load it
 * fetches both group lists into AccessControlStoredVariables. It then nests a button per category,
 * a button per door access group under it, and a toggle button per lift access group under that,
 * matched by UserCategoryID and AccessGroupID. Choosing a toggle stores its group in
 * selectedElevatorAccessGroup and rebuilds one ElevatorAuthorityControl per elevator controller
 * from stored lift access rows. A floor click writes the packed floor flags back to the database,
 * and context-menu actions open the group window or delete a group, then reload the tree.
 */
using AccessControlLibrary;
using AccessControlLibrary.AccessController;
using AccessControlLibrary.LiftController;
using static IxviLio.Instruction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorAccessGroupControl.xaml
    /// </summary>
    public partial class ElevatorAccessGroupControl : UserControl
    {
        /// <summary>
        /// Static handle set to the most recently constructed instance, so other code can reach
        /// this control without holding a reference.
        /// </summary>
        public static ElevatorAccessGroupControl Current;
        /// <summary>
        /// Lift access group chosen by a toggle click; LoadControllersAndFloors and the floor-click
        /// handler both read its LiftAccessGroupID, so a toggle must have been clicked before
        /// either runs.
        /// </summary>
        private LiftAccessGroup selectedElevatorAccessGroup;
        /// <summary>
        /// Group under the last right-click, captured when the context menu opens; the edit and
        /// delete handlers act on this value rather than on selectedElevatorAccessGroup.
        /// </summary>
        private LiftAccessGroup tempSelectedAccessGroup;

        public ElevatorAccessGroupControl()
        {
            Current = this;
            InitializeComponent();
            // Data loading waits for Loaded so the named XAML elements and their layout sizes
            // exist first.
            Loaded += AccessGroupControl_Loaded;
        }

        private void AccessGroupControl_Loaded(object sender, RoutedEventArgs e)
        {
            // When the design-time flag is set, no data is fetched.
            if (!AccessControlStoredVariables.DesignTime)
            {
                LoadOnPage();
            }
        }

        /// <summary>
        /// Shows the loading overlay and hides it after the Task.Run completes. The task that
        /// Dispatcher.Invoke returns for the async lambda is awaited, so HideLoading runs once
        /// LoadGroups has finished.
        /// </summary>
        private async void LoadOnPage()
        {
            // Shows the hint grid until a group is picked; LoadControllersAndFloors collapses it
            // again.
            toolTipGrid.Visibility = Visibility.Visible;

            AccessControlMain.Current.ShowLoading();

            await Task.Run(() =>
            {
                // Dispatcher.Invoke returns the Task of the async lambda, and Task.Run unwraps it,
                // so the outer await completes only after LoadGroups has finished; the lambda runs
                // on the UI thread because it touches controls.
                return Dispatcher.Invoke(async () =>
                {
                    // Logins with the plain User role cannot click inside the floor panel area.
                    spElevators.IsHitTestVisible = AccessControlStoredVariables.UserLogin != AuthUser.User;

                    await LoadGroups();

                    // Floor panels are cleared again after the reload, so no controller view
                    // remains until a new group is chosen.
                    spElevators.Children.Clear();

                    // Caps the tree height at the dock panel height minus a fixed 57.94; for
                    // example, a panel 500 high gives 442.06, and the guard keeps MaxHeight from
                    // going zero or negative.
                    if (spLeftDockPanel.ActualHeight > 57.94)
                    {
                        lbAccessGroup.MaxHeight = spLeftDockPanel.ActualHeight - 57.94;
                    }
                });
            });

            AccessControlMain.Current.HideLoading();
        }

        private void lbUserCategory_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        /// <summary>
        /// **********************************************
        /// Groups Panel
        /// **********************************************
        /// </summary>
        #region GroupsPanel
        public async Task LoadGroups()
        {
            // Any floor panels shown belong to the old selection, so they are removed before the
            // lists are fetched again.
            if (spElevators.Children.Count > 0)
            {
                spElevators.Children.Clear();
            }

            // Door groups are fetched synchronously, then lift access groups are awaited; both
            // lists are replaced wholesale in shared storage.
            AccessControlStoredVariables.DoorAccessGroups = AccessControlManager.ListAccessGroups();
            AccessControlStoredVariables.ElevatorAccessGroups = await LiftControlDatabaseManager.GetLiftAccessGroups();

            if (lbAccessGroup.Items.Count > 0)
            {
                lbAccessGroup.Items.Clear();
            }

            // The label is blanked because the rebuilt tree has nothing checked, though
            // selectedElevatorAccessGroup itself keeps its old value.
            lblAccessGroupSelection.Content = String.Empty;

            // One top-level node per user category, in stored order; a category with no matching
            // door access groups still gets an empty node.
            for (int userCatIndex = 0; userCatIndex < AccessControlStoredVariables.UserCategories.Count; userCatIndex++)
            {
                TreeViewItem item = new TreeViewItem();

                Button button = new Button()
                {
                    Tag = AccessControlStoredVariables.UserCategories[userCatIndex],
                    Content = new TextBlock()
                    {
                        Text = AccessControlStoredVariables.UserCategories[userCatIndex].Category,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(5),
                        TextAlignment = TextAlignment.Center,
                        IsHitTestVisible = false,
                    },
                    Foreground = (Brush)TryFindResource("Soltedex White"),
                    Style = TryFindResource("ButtonStyleSoltedexBlank") as Style,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Height = 40,
                    Width = 176,
                    Margin = new Thickness(0, 1, 0, 1)
                };

                //Button click event handler, expands/contracts child items when clicked.
                button.Click += Preview_TreeView_Click;

                //Set the parent button as the header of item
                item.Header = button;

                //Query all AccessGroups that have the same UserCategoryID
                var accessGroupCatQuery = AccessControlStoredVariables.DoorAccessGroups.Where(x => x.UserCategoryID == AccessControlStoredVariables.UserCategories[userCatIndex].UserCategoryID);

                // Where never returns null, so only the Count test decides; Count() runs the
                // filter once and ToList runs it again.
                if (accessGroupCatQuery != null && accessGroupCatQuery.Count() > 0)
                {
                    //Convert query to list
                    List<AccessGroup> accessGroups = accessGroupCatQuery.ToList();

                    for (int accessGroupsIndex = 0; accessGroupsIndex < accessGroups.Count; accessGroupsIndex++)
                    {
                        TreeViewItem accessGroupItem = new TreeViewItem();

                        Button accessGroupsButton = new Button()
                        {
                            Tag = accessGroups[accessGroupsIndex],
                            Content = new TextBlock()
                            {
                                Text = accessGroups[accessGroupsIndex].Group,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(5),
                                TextAlignment = TextAlignment.Center,
                                IsHitTestVisible = false,
                            },
                            Foreground = (Brush)TryFindResource("Soltedex White"),
                            Style = TryFindResource("ButtonStyleSoltedexBlank") as Style,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            Height = 40,
                            Width = 157,
                            Margin = new Thickness(0, 2, 0, 2)
                        };

                        //Query all LiftAccessGroups that have the same AccessGroupID
                        var liftAccessGroupQuery = AccessControlStoredVariables.ElevatorAccessGroups.Where(x => x.AccessGroupID == accessGroups[accessGroupsIndex].AccessGroupID);

                        // A door access group with no lift access groups still gets a node, just
                        // without toggle children.
                        if (liftAccessGroupQuery != null && liftAccessGroupQuery.Count() > 0)
                        {
                            List<LiftAccessGroup> liftAccessGroups = liftAccessGroupQuery.ToList();

                            for (int i = 0; i < liftAccessGroups.Count; i++)
                            {
                                ToggleButton toggleButton = new ToggleButton()
                                {
                                    Tag = liftAccessGroups[i],
                                    Content = new TextBlock()
                                    {
                                        Text = liftAccessGroups[i].Group,
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(5),
                                        TextAlignment = TextAlignment.Center,
                                        IsHitTestVisible = false,
                                    },
                                    Foreground = (Brush)TryFindResource("Soltedex White"),
                                    Style = TryFindResource("ToggleButtonStyleSoltedexBlank") as Style,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Height = 40,
                                    Width = 157,
                                    Margin = new Thickness(0, 2, 0, 2)
                                };

                                // Toggles are added straight to the access group node's Items,
                                // which makes that TreeViewItem their Parent; TgBtn_Click climbs
                                // the tree through these Parent links.
                                accessGroupItem.Items.Add(toggleButton);
                                toggleButton.Click += TgBtn_Click;

                            }
                        }

                        accessGroupsButton.Click += Preview_TreeView_Click;
                        accessGroupItem.Header = accessGroupsButton;

                        item.Items.Add(accessGroupItem);
                    }
                }

                lbAccessGroup.Items.Add(item);

            }
        }

        /// <summary>
        /// Makes the clicked toggle the only checked one in the whole tree, shows its path in the
        /// label and loads its floor panels. It walks three Parent links from toggle to TreeView,
        /// so it relies on the exact nesting LoadGroups builds.
        /// </summary>
        private void TgBtn_Click(object sender, RoutedEventArgs e)
        {
            //Accesses each treeview subitem and sets ToggleButtons to false
            foreach (var catNode in ((((((sender as ToggleButton).Parent as TreeViewItem).Parent as TreeViewItem).Parent) as TreeView).Items))
            {
                // Each level is cast directly to TreeViewItem or ToggleButton, matching the node
                // shapes LoadGroups creates.
                foreach (var subHeaderNode in ((TreeViewItem)catNode).Items)
                {
                    foreach (var subNode in ((TreeViewItem)subHeaderNode).Items)
                    {
                        ((ToggleButton)subNode).IsChecked = false;
                    }
                }
            }

            // Header buttons hold TextBlock content, so the label text comes from their Text; for
            // example, category A, group B and lift group C show as "A / B / C".
            var userCatName = ((((sender as ToggleButton).Parent as TreeViewItem).Parent as TreeViewItem).Header as Button).Content;
            var accessGroupName = (((sender as ToggleButton).Parent as TreeViewItem).Header as Button).Content;

            lblAccessGroupSelection.Content = $"{(userCatName as TextBlock).Text} / {(accessGroupName as TextBlock).Text} / {((sender as ToggleButton).Content as TextBlock).Text}";

            (sender as ToggleButton).IsChecked = true;

            // Tag holds the LiftAccessGroup attached in LoadGroups.
            selectedElevatorAccessGroup = (sender as ToggleButton).Tag as LiftAccessGroup;

            LoadControllersAndFloors();
        }

        //Handles expand animation for treeview items
        private void Preview_TreeView_Click(object sender, RoutedEventArgs e)
        {
            ((sender as Button).Parent as TreeViewItem).IsExpanded = !((sender as Button).Parent as TreeViewItem).IsExpanded;
        }

        /// <summary>
        /// Shows one ElevatorAuthorityControl per configured elevator controller for
        /// selectedElevatorAccessGroup, each seeded from the stored LiftAccess row for that group
        /// and controller pair.
        /// </summary>
        private async void LoadControllersAndFloors()
        {
            // Old controller panels are removed before the rows are fetched.
            spElevators.Children.Clear();

            //Get read from database
            List<LiftAccess> liftAccess = await LiftControlDatabaseManager.GetLiftAccess();

            for (int i = 0; i < AccessControlStoredVariables.ElevatorControllers.Count; i++)
            {
                // A thin grey vertical divider goes between panels, so n controllers give n-1
                // dividers.
                if (i != 0)
                {
                    spElevators.Children.Add(new System.Windows.Shapes.Rectangle()
                    {
                        Width = 1,
                        Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 160, 160, 160)),
                        Margin = new Thickness(10, 15, 10, 0)
                    });
                }

                // Matches on both the group ID and the controller ID; if no row matches,
                // FirstOrDefault gives null.
                LiftAccess fetched = liftAccess.FirstOrDefault(x => x.LiftAccessGroupID == selectedElevatorAccessGroup.LiftAccessGroupID && x.LiftControllerID == AccessControlStoredVariables.ElevatorControllers[i].LiftControllerID);

                ElevatorAuthorityControl elevatorAuthority;
                if (fetched != null)
                {
                    elevatorAuthority = new ElevatorAuthorityControl(AccessControlStoredVariables.ElevatorControllers[i], fetched.AccessLevel);
                }
                else
                {
                    // With no stored row, the panel gets a 4-byte array of zeros as its access
                    // level.
                    elevatorAuthority = new ElevatorAuthorityControl(AccessControlStoredVariables.ElevatorControllers[i], new byte[4]);
                }

                // Each panel reports floor clicks here, and the handler saves that panel's flags.
                elevatorAuthority.ElevatorFloorClicked += ElevatorAuth_ElevatorFloorClicked;

                spElevators.Children.Add(elevatorAuthority);
            }

            // Hides the hint grid shown by LoadOnPage once the panels are built.
            toolTipGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves one controller's floor flags on every floor click: FloorAuthority is packed into
        /// bytes and written under the selected group and that controller's ID.
        /// </summary>
        private async void ElevatorAuth_ElevatorFloorClicked(object sender, EventArgs e)
        {
            int controllerID = (sender as ElevatorAuthorityControl).ElevatorController.LiftControllerID;

            byte[] access = IxviLio.Instruction.Helpers.PackBoolsInByteArray((sender as ElevatorAuthorityControl).FloorAuthority.ToArray());

            await LiftControlDatabaseManager.UpdateLiftAccess(selectedElevatorAccessGroup.LiftAccessGroupID, controllerID, access);
        }

        private async void menuAddGroup_Click(object sender, RoutedEventArgs e)
        {
            // Add mode passes no group; the tree is rebuilt only when the window returns true.
            var window = new ElevatorGroupAccessWindow(WindowTypeEnum.Add, null);

            if (window.ShowDialog() == true)
            {
                await LoadGroups();
            }
        }

        private async void menuEditGroup_Click(object sender, RoutedEventArgs e)
        {
            // Edits the group captured in lbAccessGroup_ContextMenuOpening.
            var window = new ElevatorGroupAccessWindow(WindowTypeEnum.Edit, tempSelectedAccessGroup);

            if (window.ShowDialog() == true)
            {
                await LoadGroups();
            }
        }

        private async void menuDeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation first and reloads the tree only if the database delete reports
            // success.
            if (await AccessControlMain.Current.ShowDialogMessageBox("Delete Access Group", $"Are you sure you want to delete this access group '{tempSelectedAccessGroup.Group}'? Doing so may affect access to doors for card holders linked to this group.", MessageBoxButton.YesNo))
            {
                if (await LiftControlDatabaseManager.DeleteLiftAccessGroup(tempSelectedAccessGroup.LiftAccessGroupID))
                {
                    await LoadGroups();
                }
            }
        }

        /// <summary>
        /// Suppresses the menu entirely for the User role; otherwise edit and delete are enabled
        /// only when the right-click landed on a lift access group toggle.
        /// </summary>
        private void lbAccessGroup_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (AccessControlStoredVariables.UserLogin == AuthUser.User)
            {
                e.Handled = true;
                return;
            }

            menuEditGroup.IsEnabled = (e.Source is ToggleButton);
            menuDeleteGroup.IsEnabled = (e.Source is ToggleButton);


            // A right-click elsewhere leaves tempSelectedAccessGroup at its previous value, but
            // edit and delete are then disabled.
            if (e.Source is ToggleButton)
            {
                tempSelectedAccessGroup = (e.Source as ToggleButton).Tag as LiftAccessGroup;
            }
        }
        #endregion GroupsPanel

        /// <summary>
        /// Sets the maximum height for left dock panel
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // For example, an ActualHeight of 800 with MaxDockSize 200 caps the tree at 600; a
            // result of zero or less leaves the previous cap in place.
            double updatedHeight = ActualHeight - AccessControlStoredVariables.MaxDockSize;

            if (updatedHeight > 0)
            {
                lbAccessGroup.MaxHeight = updatedHeight;
            }
        }
    }
}
