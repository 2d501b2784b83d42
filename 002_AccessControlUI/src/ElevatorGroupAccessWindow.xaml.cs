/*
 * Edits a lift access group's description and, when adding, ties the group to a door access group
 * picked through two dependent combo boxes. Choosing a user category fills the access category
 * combo with that category's door groups, and each Label carries its AccessGroup in Tag. The OK
 * handler validates the inputs, adds or updates through LiftControlDatabaseManager, and sets
 * DialogResult from the outcome. In edit mode both combos are locked, so only the description
 * changes.
 */
using AccessControlLibrary.AccessController;
using AccessControlLibrary.LiftController;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelraVia;
using VelraVia.MessageBox;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ElevatorGroupAccessWindow.xaml
    /// </summary>
    public partial class ElevatorGroupAccessWindow : Window
    {
        /// <summary>
        /// Set only in Edit mode; btnOk_Click updates this same object in place.
        /// </summary>
        private LiftAccessGroup group;
        private WindowTypeEnum windowType;

        public ElevatorGroupAccessWindow(WindowTypeEnum type, LiftAccessGroup group = null)
        {
            InitializeComponent();
            // Stays disabled until a user category with at least one door group is chosen.
            cbAccessCategory.IsEnabled = false;

            // Items follow the order of UserCategories, so a combo index is also an index into
            // that list, which CbUserCategory_SelectionChanged relies on; these Labels carry no
            // Tag.
            for (int i = 0; i < AccessControlStoredVariables.UserCategories.Count; ++i)
                cbUserCategory.Items.Add(new Label()
                {
                    Content = AccessControlStoredVariables.UserCategories[i].Category
                });

            windowType = type;

            switch (type)
            {
                case WindowTypeEnum.Add:
                    Title = "Add Elevator Access Group";
                    break;

                case WindowTypeEnum.Edit:
                    this.group = group;
                    txtGroup.Text = group.Group;


                    // The door access group is found by the lift group's AccessGroupID and then
                    // its userCategory category; if either is missing the combos stay blank.
                    var accessGroup = AccessControlStoredVariables.DoorAccessGroups.FirstOrDefault(x => x.AccessGroupID == group.AccessGroupID);

                    if (accessGroup != null)
                    {
                        var userCategory = AccessControlStoredVariables.UserCategories.FirstOrDefault(x => x.UserCategoryID == accessGroup.UserCategoryID);
                        if (userCategory != null)
                        {
                            cbUserCategory.Text = userCategory.Category;
                            cbAccessCategory.Text = accessGroup.Group;
                        }
                    }

                    cbUserCategory.IsEnabled = false;
                    cbAccessCategory.IsEnabled = false;
                    Title = "Edit Elevator Access Group";
                    break;
            }

            topBar.AttachWindow(this);
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the database call is awaited, so OK cannot submit
            // twice; every exit path re-enables them.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            // All three validators are placed in a list before checking, so each one runs even
            // when an earlier one fails.
            if (!new List<bool>
            {
                Helpers.ValidateText("Elevator Access Group Description", txtGroup.Text),
                Helpers.ValidateComboBox("User Category", cbUserCategory.SelectedIndex, 0),
                Helpers.ValidateComboBox("Access Category", cbAccessCategory.SelectedIndex, 0),
            }.All(x => x == true))
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }

            switch (windowType)
            {
                case WindowTypeEnum.Add:
                    // The new group's AccessGroupID comes from the Tag of the selected access
                    // Label, set in CbUserCategory_SelectionChanged; a null result from the add
                    // counts as failure.
                    var res = await LiftControlDatabaseManager.AddLiftAccessGroup
                    (
                        new LiftAccessGroup
                        {
                            Group = txtGroup.Text,
                            AccessGroupID = ((cbAccessCategory.SelectedItem as Label).Tag as AccessGroup).AccessGroupID
                        }
                    );

                    // Setting DialogResult closes a window opened with ShowDialog and hands the
                    // value back to the caller.
                    if (res != null)
                    {
                        this.DialogResult = true;
                    }
                    else
                    {
                        new SoltedexMessageBoxV2("Soltedex Access Control - Groups", "Error Adding Access Group", "Could not add area.", MessageBoxOption.Ok, 0.8).ShowDialog();
                        this.DialogResult = false;
                    }
                    break;

                case WindowTypeEnum.Edit:
                    // The description is changed on the caller's object before the update and
                    // restored if the update returns null, so a failed edit leaves the object as
                    // it was.
                    string oldGroup = group.Group;
                    group.Group = txtGroup.Text;

                    LiftAccessGroup gr = await LiftControlDatabaseManager.UpdateLiftAccessGroup(group);

                    if (gr != null)
                    {
                        this.DialogResult = true;
                    }
                    else
                    {
                        group.Group = oldGroup;
                        new SoltedexMessageBoxV2("Soltedex Access Control - Groups", "Error Updating Access Group", "Could not update Access Group.", MessageBoxOption.Ok, 0.8).ShowDialog();
                        this.DialogResult = false;
                    }
                    break;
            }

            btnOk.IsEnabled = btnCancel.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void CbUserCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo is re-enabled only when a matching door group is added, so a category with
            // no groups leaves it empty and disabled; with no selection the old items stay but are
            // disabled.
            cbAccessCategory.IsEnabled = false;

            if (cbUserCategory.SelectedIndex > -1)
            {
                int catId = AccessControlStoredVariables.UserCategories[cbUserCategory.SelectedIndex].UserCategoryID;

                // For example, if the chosen category has UserCategoryID 3 and two door groups
                // carry UserCategoryID 3, the combo gets exactly those two Labels.
                cbAccessCategory.Items.Clear();
                for (var i = 0; i < AccessControlStoredVariables.DoorAccessGroups.Count; ++i)
                {
                    if (catId == AccessControlStoredVariables.DoorAccessGroups[i].UserCategoryID)
                    {
                        cbAccessCategory.Items.Add(new Label()
                        {
                            Tag = AccessControlStoredVariables.DoorAccessGroups[i],
                            Content = AccessControlStoredVariables.DoorAccessGroups[i].Group
                        });

                        cbAccessCategory.IsEnabled = true;
                    }
                }
            }
        }
    }
}
