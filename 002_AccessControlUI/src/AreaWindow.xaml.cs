/*
 * Shows a dialog that either creates an area from a typed description or edits the description of
 * an existing one. The constructor records the requested mode and, when editing, keeps the passed
 * Area and fills the text box from it. The OK handler branches on that same mode. It validates the
 * text, calls AccessControlManager to add or update, and reports the outcome to the opener through
 * DialogResult.
 */
using AccessControlLibrary.AccessController;
using VelraVia;
using VelraVia.MessageBox;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for AreaWindow.xaml
    /// </summary>
    public partial class AreaWindow : Window
    {
        #region Fields

        /// <summary>
        /// Null in Add mode; in Edit mode it is the caller's own object and is changed in place on
        /// OK.
        /// </summary>
        private Area area;
        private WindowTypeEnum windowType;

        #endregion

        #region Constructors

        /// <summary>
        /// In Edit mode area must be non-null, because its Description is read at once; Add mode
        /// ignores the argument.
        /// </summary>
        public AreaWindow(WindowTypeEnum type, Area area = null)
        {
            InitializeComponent();

            windowType = type;

            switch (type)
            {
                case WindowTypeEnum.Add:
                    {
                        this.Title = "Add Area";
                        break;
                    }
                case WindowTypeEnum.Edit:
                    {
                        this.area = area;

                        txtDescription.Text = area.Description;

                        this.Title = "Edit Area";
                        break;
                    }
            }

            topBar.AttachWindow(this);
        }

        #endregion

        #region EventMethods

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the save runs, so a second click cannot start
            // another add or update; the early return and the normal end both turn them back on.
            btnOk.IsEnabled = btnCancel.IsEnabled = false;

            // Checks are gathered in a list so each one runs and reports on its own before the
            // combined test; guarding another field means adding one entry here.
            List<bool> checkText = new List<bool>
            {
            Helpers.ValidateText("Area Description", txtDescription.Text)
            };

            if (!checkText.All(x => x == true))
            {
                btnOk.IsEnabled = btnCancel.IsEnabled = true;
                return;
            }

            switch (windowType)
            {
                case WindowTypeEnum.Add:
                    {
                        // A null result means the add failed; any other value counts as success.
                        var result = AccessControlManager.AddArea(txtDescription.Text);

                        if (result != null)
                        {
                            // Setting DialogResult on a window opened with ShowDialog also closes
                            // it, which is why this branch has no explicit Close.
                            this.DialogResult = true;
                        }
                        else
                        {
                            new SoltedexMessageBoxV2("Soltedex Access Control - Area", "Error Adding Area", "Could not add area.").ShowDialog();
                            this.DialogResult = false;
                        }

                        break;
                    }
                case WindowTypeEnum.Edit:
                    {
                        // The shared Area object is changed before the update and given its old
                        // text back when the update fails.
                        string oldDescription = area.Description;
                        area.Description = txtDescription.Text;

                        var result2 = AccessControlManager.UpdateArea(area);

                        if (result2 != null)
                        {
                            this.DialogResult = true;
                            this.Close();
                        }
                        else
                        {
                            area.Description = oldDescription;
                            new SoltedexMessageBoxV2("Soltedex Access Control - Areas", "Error Updating Area", "Could not update area.").ShowDialog();
                            this.DialogResult = false;
                        }

                        break;
                    }
            }

            topBar.AttachWindow(this);
            btnOk.IsEnabled = btnCancel.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // DialogResult is set to false only when a result already exists; otherwise Close
                // alone ends the window, and ShowDialog then returns false.
                if (DialogResult != null)
                {
                    DialogResult = false;
                }
                this.Close();
            }
            catch (System.Exception)
            {

            }
        }

        #endregion
    }
}
