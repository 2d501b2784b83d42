/*
 * Edits one card holder in a dialog. The constructor copies the UserAccess into the fields and
 * loads the category and communal group lists. A category choice reloads the access groups, and an
 * access group choice reloads the lift access groups; each reload reselects the holder's stored ID
 * when it is offered. Cards are listed and edited only in Edit mode, and each card change is
 * written at once and sets cardsChanged. OK validates the fields, copies them back into the same
 * UserAccess and adds or updates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AccessControlLibrary.AccessController;
using AccessControlLibrary.LiftController;
using VelraVia;
using VelraVia.MessageBox;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for UserAccessWindow.xaml: the card holder editor. It edits the holder's
    /// details, category, access groups and photo, and, for a stored holder, the holder's cards.
    /// ShowDialog returns true once the holder is saved or one of the holder's cards was changed.
    /// </summary>
    public partial class UserAccessWindow : Window
    {
        /// <summary>The category that communal access groups are stored under.</summary>
        private const int CommunalCategory = -99;

        private readonly WindowTypeEnum windowType;
        private readonly UserAccess user;
        /// <summary>
        /// The photo bytes currently shown. Only ShowPicture writes this field, and OK stores it
        /// into the holder as it is, null when the photo was cleared.
        /// </summary>
        private byte[] picture;
        private List<Card> cards = new List<Card>();
        /// <summary>
        /// Set by any card edit or delete; the Closing handler then forces DialogResult to true, so
        /// closing without OK after a card change still reports a change.
        /// </summary>
        private bool cardsChanged;

        public UserAccessWindow(WindowTypeEnum type) : this(type, new UserAccess { Enabled = true })
        {
        }

        public UserAccessWindow(WindowTypeEnum type, UserAccess user) : this(type, user, null)
        {
        }

        /// <summary>cardNumber, where given, is the card to select in the holder's card list.</summary>
        public UserAccessWindow(WindowTypeEnum type, UserAccess user, int? cardNumber)
        {
            InitializeComponent();
            windowType = type;
            this.user = user;
            Title = type + " Card Holder";

            txtFirstname.Text = user.Firstname;
            txtSurname.Text = user.Surname;
            cbGender.Text = user.Gender;
            dpBirthday.SelectedDate = user.Birthday;
            txtEmail.Text = user.Email;
            txtPhoneNumber.Text = user.PhoneNumber;
            txtPIN.Text = user.PIN;
            txtResidentID.Text = user.ResidentID;
            txtVehiclePlate.Text = user.VehiclePlate;
            txtAddressLine1.Text = user.AddressLine1;
            txtAddressLine2.Text = user.AddressLine2;
            txtAddressLine3.Text = user.AddressLine3;
            txtCityTown.Text = user.CityTown;
            txtCounty.Text = user.County;
            txtPostCode.Text = user.PostCode;
            chkEnabled.IsChecked = user.Enabled;
            ShowPicture(user.Picture?.ToArray());

            List<UserCategory> categories = AccessControlManager.ListUserCategory();
            cbCategory.ItemsSource = categories;
            // Setting SelectedItem raises CbCategory_SelectionChanged, which loads that category's
            // access groups and, in turn, their lift groups. A null or unlisted category selects
            // nothing and leaves those lists unfilled.
            cbCategory.SelectedItem = categories.FirstOrDefault(c => c.UserCategoryID == user.UserCategoryID);
            List<AccessGroup> communal = AccessControlManager.ListAccessGroupsByCategory(CommunalCategory);
            cbCommunalGroup.ItemsSource = communal;
            cbCommunalGroup.SelectedItem = communal.FirstOrDefault(g => g.AccessGroupID == user.CommunalAccessGroupID);

            // Cards belong to a stored holder: a new holder is given cards once saved.
            gbCards.IsEnabled = type == WindowTypeEnum.Edit;
            if (type == WindowTypeEnum.Edit)
            {
                LoadCards();
                // Items are matched on the card in each item's Tag. With no cardNumber, or one the
                // holder lacks, nothing is selected and edit and delete stay disabled.
                lbCards.SelectedItem = lbCards.Items.Cast<ListBoxItem>().FirstOrDefault(i => ((Card)i.Tag).CardNumber == cardNumber);
            }

            topBar.AttachWindow(this);
            // The page shows its loading overlay until this window is open.
            Loaded += (sender, e) => AccessControlMain.Current.HideLoading();
            Closing += (sender, e) => { if (cardsChanged) DialogResult = true; };
        }

        private void ShowPicture(byte[] image)
        {
            picture = image;
            imgPicture.Source = null;
            // An empty or null image leaves the picture blank, but picture still takes the value,
            // so an empty array is saved as empty rather than null.
            if (image == null || image.Length == 0)
                return;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the MemoryStream is not read after
            // that.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(image);
            bitmap.EndInit();
            imgPicture.Source = bitmap;
        }

        private void CbCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var category = cbCategory.SelectedItem as UserCategory;
            // With no category the list is empty; losing the selection then also empties the lift
            // group list.
            List<AccessGroup> groups = category == null ? new List<AccessGroup>() : AccessControlManager.ListAccessGroupsByCategory(category.UserCategoryID);
            cbAccessGroup.ItemsSource = groups;
            // The stored AccessGroupID is reselected only if the new category offers it; otherwise
            // nothing is selected, and OK would save null.
            cbAccessGroup.SelectedItem = groups.FirstOrDefault(g => g.AccessGroupID == user.AccessGroupID);
        }

        /// <summary>The elevator access groups offered are those made for the chosen access group.</summary>
        private async void CbAccessGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var group = cbAccessGroup.SelectedItem as AccessGroup;
            // The lift group combo keeps its previous list until this query completes.
            List<LiftAccessGroup> liftGroups = group == null ? new List<LiftAccessGroup>() : await LiftControlDatabaseManager.GetLiftAccessGroupsByAccessGroup(group.AccessGroupID);
            cbLiftAccessGroup.ItemsSource = liftGroups;
            cbLiftAccessGroup.SelectedItem = liftGroups.FirstOrDefault(g => g.LiftAccessGroupID == user.LiftAccessGroupID);
        }

        private void BtnTakePicture_Click(object sender, RoutedEventArgs e)
        {
            var camera = new WebcamCapture { Owner = this };
            // The photo changes only when the webcam dialog returns true with a capture.
            if (camera.ShowDialog() == true && camera.ImageCapture != null)
                ShowPicture(camera.ImageCapture.ToArray());
        }

        private void BtnClearPicture_Click(object sender, RoutedEventArgs e)
        {
            ShowPicture(null);
        }

        #region Cards

        private void LoadCards()
        {
            // Reloading from the database after every change makes the list show what was actually
            // stored.
            cards = AccessControlManager.ListCardsByUser(user.UserID);
            lbCards.Items.Clear();
            foreach (Card card in cards)
            {
                lbCards.Items.Add(new ListBoxItem
                {
                    Tag = card,
                    Content = $"{card.CardNumber:0000000000}   expires {card.ExpiryDate:d}{(card.Enabled ? "" : "   (disabled)")}"
                });
            }
        }

        private Card SelectedCard => (lbCards.SelectedItem as ListBoxItem)?.Tag as Card;

        private void LbCards_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // These buttons are enabled only while a card is selected, which is what lets the edit
            // and delete handlers use SelectedCard without a null check.
            btnEditCard.IsEnabled = btnDeleteCard.IsEnabled = SelectedCard != null;
        }

        private List<AccessGroup> CardGroups()
        {
            List<AccessGroup> groups = cbAccessGroup.ItemsSource as List<AccessGroup>;
            // Gives null rather than an empty list when the category offers no access groups; the
            // card's access group is then not updated on save.
            return groups?.Count > 0 ? groups : null;
        }

        private void BtnEditCard_Click(object sender, RoutedEventArgs e)
        {
            Card card = SelectedCard;
            var window = new AddCardWindow(WindowTypeEnum.Edit, user, CardGroups(), card);
            if (window.ShowDialog() != true)
                return;

            AccessControlManager.UpdateCard(card.CardID, window.CardEnabled, window.CardExpiry);
            if (CardGroups() != null)
                AccessControlManager.UpdateCardAccess(card.CardID, window.CardAccessGroupID);
            cardsChanged = true;
            LoadCards();
        }

        private void BtnDeleteCard_Click(object sender, RoutedEventArgs e)
        {
            Card card = SelectedCard;
            if (new SoltedexMessageBoxV2("Soltedex Access Control - Cards/Fobs", "Delete Card", $"Delete card {card.CardNumber:0000000000}?", MessageBoxOption.YesNo, 0.8).ShowDialog() == true)
            {
                AccessControlManager.DeleteCard(card.CardID);
                cardsChanged = true;
                LoadCards();
            }
        }

        #endregion

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var checks = new List<bool>
            {
                Helpers.ValidateText("First Name", txtFirstname.Text),
                Helpers.ValidateText("Surname", txtSurname.Text)
            };
            // The PIN is optional and is checked only when something other than whitespace was
            // typed.
            if (!string.IsNullOrWhiteSpace(txtPIN.Text))
                checks.Add(Helpers.IsNumber("PIN", txtPIN.Text));
            // Every check runs before the test, so a failing first name does not skip the other
            // checks.
            if (!checks.All(x => x))
                return;

            user.Firstname = txtFirstname.Text.Trim();
            user.Surname = txtSurname.Text.Trim();
            user.Gender = cbGender.Text;
            user.Birthday = dpBirthday.SelectedDate;
            user.Email = txtEmail.Text.Trim();
            user.PhoneNumber = txtPhoneNumber.Text.Trim();
            user.PIN = txtPIN.Text.Trim();
            user.ResidentID = txtResidentID.Text.Trim();
            user.VehiclePlate = txtVehiclePlate.Text.Trim();
            user.AddressLine1 = txtAddressLine1.Text.Trim();
            user.AddressLine2 = txtAddressLine2.Text.Trim();
            user.AddressLine3 = txtAddressLine3.Text.Trim();
            user.CityTown = txtCityTown.Text.Trim();
            user.County = txtCounty.Text.Trim();
            user.PostCode = txtPostCode.Text.Trim();
            user.Enabled = chkEnabled.IsChecked == true;
            user.Picture = picture;
            // An unselected combo stores null, clearing that ID on the holder.
            user.UserCategoryID = (cbCategory.SelectedItem as UserCategory)?.UserCategoryID;
            user.AccessGroupID = (cbAccessGroup.SelectedItem as AccessGroup)?.AccessGroupID;
            user.CommunalAccessGroupID = (cbCommunalGroup.SelectedItem as AccessGroup)?.AccessGroupID;
            user.LiftAccessGroupID = (cbLiftAccessGroup.SelectedItem as LiftAccessGroup)?.LiftAccessGroupID;

            // The holder object is already changed here, so a failed save leaves the edited values
            // in the caller's object while the window stays open.
            UserAccess saved = windowType == WindowTypeEnum.Add ? AccessControlManager.AddUserAccess(user) : AccessControlManager.UpdateUserAccess(user);
            if (saved == null)
            {
                new SoltedexMessageBoxV2("Soltedex Access Control - Card Holder", "Error Saving Card Holder", "Could not save the card holder.", MessageBoxOption.Ok, 0.8).ShowDialog();
                return;
            }
            DialogResult = true;
        }
    }
}
