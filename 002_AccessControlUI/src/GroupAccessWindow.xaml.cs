/*
 * Dialog that creates or renames an access group. The constructor sets the window up for add or
 * edit mode. For non-communal groups it also fills the category combo box from a freshly loaded
 * shared category list, and the OK handler relies on that list's order to map the selected index
 * back to an ID. On OK, input is validated. A new group is then saved and given one DoorAccess row
 * per controller in a background task, or an existing group's name is updated. DialogResult
 * reports success to the caller.
 */
using AccessControlLibrary.AccessController;
using VelraVia;
using VelraVia.MessageBox;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for GroupAccessWindow.xaml
    /// </summary>
    public partial class GroupAccessWindow : Window
    {
        bool CommunalGroup;
        WindowTypeEnum windowType;
        AccessGroup group;

        /// <summary>
        /// In Edit mode group must be non-null, since its Group text is read straight away; in Add
        /// mode it is not used.
        /// </summary>
        public GroupAccessWindow(WindowTypeEnum type, bool communal, AccessGroup group = null)
        {
            InitializeComponent();

            CommunalGroup = communal;
            spUserCategory.Visibility = CommunalGroup ? Visibility.Collapsed : Visibility.Visible;
            if (!CommunalGroup)
            {
                // Reloaded each time a non-communal window opens; items are added in list order so
                // combo index i matches category i, which the OK handler relies on.
                AccessControlStoredVariables.UserCategories = AccessControlManager.ListUserCategory();
                for (int i = 0; i < AccessControlStoredVariables.UserCategories.Count; i++)
                {
                    cbUserCategory.Items.Add(new Label() { Content = AccessControlStoredVariables.UserCategories[i].Category });
                }
            }

            windowType = type;
            switch (type)
            {
                case WindowTypeEnum.Add:
                    Title = "Add Access Group";
                    break;
                case WindowTypeEnum.Edit:
                    this.group = group;
                    txtGroup.Text = group.Group;
                    if (!CommunalGroup)
                    {
                        // If no loaded category matches the group's ID, the combo box is left
                        // blank.
                        UserCategory cat = AccessControlStoredVariables.UserCategories.FirstOrDefault(x => x.UserCategoryID == group.UserCategoryID);
                        if (cat != null)
                        {
                            cbUserCategory.Text = cat.Category;
                        }
                    }
                    // Disabled in edit mode, so a group's category can only be chosen when it is
                    // created; the edit path never reads it.
                    cbUserCategory.IsEnabled = false;
                    Title = "Edit Access Group";
                    break;
            }

            topBar.AttachWindow(this);
        }

        private async void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the handler runs, including the awaited background
            // insert, so the dialog cannot be submitted or cancelled a second time meanwhile.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            if (CommunalGroup)
            {
                 // Results are collected in a list before All is applied, so every validator is
                 // evaluated even when an earlier one fails.
                 if (!new List<bool>
                {
                    Helpers.ValidateText("Access Group Description", txtGroup.Text),
                }.All(x => x)
                )
                {
                    btnOk.IsEnabled = btnCancel.IsEnabled = true;
                    return;
                }
            }
            else
            {
                if (!new List<bool>
                {
                    Helpers.ValidateText("Access Group Description", txtGroup.Text),
                    Helpers.ValidateComboBox("User Category", cbUserCategory.SelectedIndex)
                }.All(x => x)
                )
                {
                    btnOk.IsEnabled = btnCancel.IsEnabled = true;
                    return;
                }
            }

            switch (windowType)
            {
                case WindowTypeEnum.Add:
                    // Communal groups are stored with UserCategoryID -99 instead of a real
                    // category; otherwise the selected index picks the matching entry from the
                    // shared category list.
                    group = AccessControlManager.AddAccessGroup(new AccessGroup() { Group = txtGroup.Text, UserCategoryID = CommunalGroup ? -99 : AccessControlStoredVariables.UserCategories[cbUserCategory.SelectedIndex].UserCategoryID });
                    if (group != null)
                    {
                        //Assign Group to all Controllers with no Access Level
                        try
                        {
                        // The database work runs off the UI thread; an exception inside it
                        // surfaces at this await and is handled by the catch below.
                        await Task.Run(() => {

                        using (AccessControlManager.DynamicAccessControlDataClassesDataContext db = new AccessControlManager.DynamicAccessControlDataClassesDataContext())
                            {
                                var query = db.Controllers.Select(cont => new { cont.ControllerID });
                                if (query != null && query.Count() > 0)
                                {
                                    List<DoorAccess> list = new List<DoorAccess>();

                                    foreach (var cont in query.ToList())
                                    {
                                        list.Add(new DoorAccess()
                                        {
                                            AccessGroupID = group.AccessGroupID,
                                            AccessLevel = new byte[4],
                                            ControllerID = cont.ControllerID,
                                            Description = ""
                                        });
                                    }

                                    // All rows go in with one SubmitChanges call; when there are
                                    // no controllers this block is skipped and the add still
                                    // counts as a success.
                                    db.DoorAccesses.InsertAllOnSubmit(list);
                                    db.SubmitChanges();
                                }
                            }
                        });
                        }
                        catch (Exception)
                        {
                            // The group is taken out again, so none is left without its access rows.
                            AccessControlManager.DeleteAccessGroup(group.AccessGroupID);
                            _ = new SoltedexMessageBoxV2("Groups", "Error Adding Access Group", "Could not add area.").ShowDialog();
                            DialogResult = false;
                            // This break leaves the switch, so DialogResult stays false and the
                            // buttons are re-enabled after the switch.
                            break;
                        }

                        DialogResult = true;
                    }
                    else
                    {
                        _ = new SoltedexMessageBoxV2("Groups", "Error Adding Access Group", "Could not add area.").ShowDialog();
                        DialogResult = false;
                    }
                    break;
                case WindowTypeEnum.Edit:
                    // The passed-in group object is changed in place before saving, and a null
                    // result from the update is treated as failure.
                    group.Group = txtGroup.Text;
                    if (AccessControlManager.UpdateAccessGroup(group) != null)
                    {
                        DialogResult = true;
                    }
                    else
                    {
                        _ = new SoltedexMessageBoxV2("Soltedex Access Control - Groups", "Error Updating Access Group", "Could not update Access Group.").ShowDialog();
                        DialogResult = false;
                    }

                    break;
            }

            // Reached after validation passes on every path through the switch, restoring both
            // buttons.
            btnOk.IsEnabled = btnCancel.IsEnabled = true;

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
