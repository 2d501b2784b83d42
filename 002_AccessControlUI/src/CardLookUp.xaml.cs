/*
 * Collects digit key presses typed into the window into a buffer and, when Return is pressed,
 * looks the resulting number up among the stored cards. If a card is found, its holder is looked
 * up by UserID, and the holder and number are handed to the owning CardAccessUserControl through
 * EditRow; otherwise a "no record" dialog is shown. A second handler runs the same
 * card-then-holder lookup for a dictionary carrying a "CardId" entry. The digit buffer and the
 * IsReadingCard flag are shared between the key handler and that lookup, and both are reset once
 * each lookup finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AccessControlLibrary;
using AccessControlLibrary.AccessController;

using VelraVia.MessageBox;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for CardLookUp.xaml
    /// </summary>
    public partial class CardLookUp : Window
    {
        public int CardNumber { get; private set; }
        /// <summary>
        /// Control that receives the found holder and card number through EditRow; it is supplied
        /// by the constructor and never replaced.
        /// </summary>
        CardAccessUserControl cardAccess;
        /// <summary>
        /// Set while a lookup is running so that a second Return or a dictionary lookup does not
        /// start an overlapping one.
        /// </summary>
        public bool IsReadingCard { get; private set; }

        /// <summary>
        /// Digits gathered across separate key presses, kept until the next Return clears them.
        /// </summary>
        StringBuilder cardNumber = new StringBuilder();

        public CardLookUp(CardAccessUserControl cardAccess)
        {
            InitializeComponent();
            this.cardAccess = cardAccess;

            // Only the preview key-down handler does any work; it sees keys before child controls
            // can handle them.
            this.PreviewKeyDown += CardLookUp_PreviewKeyDown;
            this.PreviewKeyUp += CardLookUp_PreviewKeyUp;
            this.KeyDown += CardLookUp_KeyDown;
            this.KeyUp += CardLookUp_KeyUp;

            IsReadingCard = false;

            topBar.AttachWindow(this);
        }

        private void CardLookUp_KeyUp(object sender, KeyEventArgs e)
        {

        }

        private void CardLookUp_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void CardLookUp_PreviewKeyUp(object sender, KeyEventArgs e)
        {
        }

        private void CardLookUp_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // D0 to D9 are consecutive in the Key enum, so only the top-row digit keys count;
            // numeric keypad digits and all other keys are ignored and leave the buffer unchanged.
            bool isNumber = e.Key >= Key.D0 && e.Key <= Key.D9;
            bool finished = e.Key == Key.Return;

            if (isNumber)
            {
                // Each case appends the digit as text, so pressing 1, 2, 3, 4 builds "1234".
                switch (e.Key)
                {
                    case Key.D0:
                        cardNumber.Append(0);
                        break;
                    case Key.D1:
                        cardNumber.Append(1);
                        break;
                    case Key.D2:
                        cardNumber.Append(2);
                        break;
                    case Key.D3:
                        cardNumber.Append(3);
                        break;
                    case Key.D4:
                        cardNumber.Append(4);
                        break;
                    case Key.D5:
                        cardNumber.Append(5);
                        break;
                    case Key.D6:
                        cardNumber.Append(6);
                        break;
                    case Key.D7:
                        cardNumber.Append(7);
                        break;
                    case Key.D8:
                        cardNumber.Append(8);
                        break;
                    case Key.D9:
                        cardNumber.Append(9);
                        break;

                    default:
                        break;
                }
            }

            if (finished)
            {
                if (!IsReadingCard)
                {
                    IsReadingCard = true;

                    // Invoke runs synchronously here, so the buffer is cleared and the flag reset
                    // below only after the lookup and any dialog have finished.
                    this.Dispatcher.Invoke(() =>
                    {
                        // A buffer of zero or one digit, for example a Return pressed alone, is
                        // discarded without a lookup or a message.
                        if (cardNumber.Length > 1)
                        {
                            UserAccess userAccess = null;
                            // A buffer beyond Int32.MaxValue, e.g. eleven digits such as
                            // 99999999999, matches no card.
                            int number;
                            Card card = int.TryParse(cardNumber.ToString(), out number) ? AccessControlStoredVariables.Cards.FirstOrDefault(x => x.CardNumber == number) : null;
                            
                            if (card != null)
                            {
                                // The holder is the first stored entry whose UserID matches the
                                // card's UserID.
                                userAccess = AccessControlStoredVariables.CardHolders.FirstOrDefault(x => x.UserID == card.UserID);
                            }

                            if (userAccess != null)
                            {
                                // The parsed number is passed on, so "0042" reaches EditRow as 42.
                                cardAccess.EditRow(userAccess, number);
                            }
                            else
                            {
                                new SoltedexMessageBoxV2("Soltedex Access Control - Lookup", "Card Lookup", "No record could be found for this card.", MessageBoxOption.Ok).ShowDialog();
                            }
                        }                        
                    });
                }

                // Clearing happens on every Return, whether or not a lookup ran, so each number
                // starts from an empty buffer.
                cardNumber.Clear();
                IsReadingCard = false;
            }
        }

        private void CardReader_OnCardReaderDataReceived(Dictionary<string, string> e)
        {
            // Skipped entirely while a keyboard lookup holds the flag; unlike the key path, the
            // value comes from the "CardId" entry.
            if (!IsReadingCard)
            {
                this.Dispatcher.Invoke(() =>
                    {
                        UserAccess userAccess = null;
                        Card card = AccessControlStoredVariables.Cards.FirstOrDefault(x => x.CardNumber == Convert.ToInt32(e["CardId"]));

                        if (card != null)
                        {
                            userAccess = AccessControlStoredVariables.CardHolders.FirstOrDefault(x => x.UserID == card.UserID);
                        }

                        if (userAccess != null)
                        {
                            cardAccess.EditRow(userAccess, Convert.ToInt32(e["CardId"]));
                        }
                        else
                        {
                            new SoltedexMessageBoxV2("Soltedex Access Control - Lookup", "Card Lookup", "No record could be found for this card.", MessageBoxOption.Ok).ShowDialog();
                        }
                    });

                IsReadingCard = false;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The caller of ShowDialog receives false.
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }
    }
}
