/*
 * Adds a user category or renames one. In Edit mode the field starts from the given category. OK
 * trims the text and either adds a new category or updates that same object, and closes with true
 * only when the manager returns a saved category.
 */
using System.Windows;
using AccessControlLibrary.AccessController;
using VelraVia;
using VelraVia.MessageBox;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for UserCategoryWindow.xaml: adds a card holder category or renames one.
    /// ShowDialog returns true once saved.
    /// </summary>
    public partial class UserCategoryWindow : Window
    {
        private readonly WindowTypeEnum windowType;
        private readonly UserCategory category;

        /// <summary>
        /// category may be null only for Add; Edit reads its Category at once.
        /// </summary>
        public UserCategoryWindow(WindowTypeEnum type, UserCategory category = null)
        {
            InitializeComponent();
            windowType = type;
            this.category = category;
            Title = type + " Category";
            if (type == WindowTypeEnum.Edit)
                txtCategory.Text = category.Category;
            topBar.AttachWindow(this);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!Helpers.ValidateText("Category", txtCategory.Text))
                return;

            UserCategory saved;
            if (windowType == WindowTypeEnum.Add)
            {
                saved = AccessControlManager.AddUserCategory(txtCategory.Text.Trim());
            }
            else
            {
                // The passed object is renamed before the update, so the caller's copy keeps the
                // new name even if saving fails.
                category.Category = txtCategory.Text.Trim();
                saved = AccessControlManager.UpdateUserCategory(category);
            }

            if (saved == null)
            {
                new SoltedexMessageBoxV2("Soltedex Access Control - Category", "Error Saving Category", "Could not save the category.", MessageBoxOption.Ok, 0.8).ShowDialog();
                return;
            }
            DialogResult = true;
        }
    }
}
