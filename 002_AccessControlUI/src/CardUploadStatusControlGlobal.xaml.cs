/*
 * Shows a card-sync status list with an overall status label, a retry button and a collapsible
 * canvas. AddList builds one two-row grid per controller: description, count and icon on top, and
 * a progress bar below whose colour follows the row's status. UpdateStatusIcon changes a row's
 * status, and once no row is InProgress it sets the label to Completed or Incomplete. It also
 * shows the retry button when the sync is incomplete. UpdateCardSyncCount advances a row, treating
 * ElevatorBatch reports as absolute counts for Elevator rows, and recomputes the total bar. The
 * cancel click cancels the token passed to Show after confirmation, or hides the control once that
 * token is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AccessControlUI
{
    public partial class CardUploadStatusControlGlobal : UserControl
    {
        public bool Visible { get; private set; }
        public bool Maximised { get; private set; }

        List<ElementsUI> Elements = new List<ElementsUI>();

        private CancellationTokenSource cancellationToken = null;

        public CardUploadStatusControlGlobal()
        {
            InitializeComponent();
        }



        /// <summary>
        /// Starts a new pass with the retry button hidden, the label set to "Syncing..." and the
        /// canvas expanded.
        /// </summary>
        public void Show(CancellationTokenSource cts = null)
        {
            btnRetry.Visibility = Visibility.Collapsed;
            lblStatus.Content = "Syncing...";
            canvas.Visibility = Visibility.Visible;
            cancellationToken = cts;

            Maximised = true;
            Visible = true;

            // With zero rows the control stays collapsed even though Visible becomes true.
            if (Visibility != Visibility.Visible)
            {
                if (Elements.Count > 0)
                    Visibility = Visibility.Visible;
            }
        }

        public void Hide()
        {
            Visible = false;

            if (Visibility != Visibility.Collapsed)
                Visibility = Visibility.Collapsed;
        }

        public void ShowRetryButton()
        {
            if (btnRetry.Visibility != Visibility.Visible)
                btnRetry.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only the canvas is collapsed, so the status label and retry button stay visible while
        /// minimised.
        /// </summary>
        public void Minimise()
        {
            canvas.Visibility = Visibility.Collapsed;
            Maximised = false;
        }

        public void Maximise()
        {
            canvas.Visibility = Visibility.Visible;
            Maximised = true;
        }

        public void ClearList()
        {
            // Maximum is set to 0 first and then Value, so the total bar is empty before rows are
            // added again.
            progressTotal.Value = progressTotal.Maximum = 0;
            Elements.Clear();
            spList.Children.Clear();
        }

        public void AddList(UploadStatus controller)
        {
            Grid grid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            // Row 0 holds the inner grid with the title, count and icon, and row 1 holds the
            // progress bar underneath.
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            Grid innerGrid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 5)
            };
            // The title takes the remaining width and wraps, the count column sizes to its label,
            // and the icon column is fixed at 24.
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition());
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(24) });

            TextBlock title = new TextBlock
            {
                Text = controller.Description,
                VerticalAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(5, 5, 10, 5)
            };
            Grid.SetColumn(title, 0);

            Label syncCount = new Label
            {
                Content = controller.CardCount.ToString() + " to Sync",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5, 0, 5, 0)
            };
            Grid.SetColumn(syncCount, 1);

            Image statusIcon = new Image
            {
                Source = new BitmapImage(new Uri(GetImageString(controller.Icon), UriKind.RelativeOrAbsolute)),
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0)
            };
            Grid.SetColumn(statusIcon, 2);

            ProgressBar progress = new ProgressBar
            {
                Height = 5,
                Margin = new Thickness(5, 0, 5, 5),
                Maximum = controller.CardCount,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 78, 93))
            };
            Grid.SetRow(progress, 1);

            ElementsUI element = new ElementsUI
            {
                SyncedCards = 0,
                TotalCards = controller.CardCount,
                Position = Elements.Count,
                Title = title,
                SyncCount = syncCount,
                StatusIcon = statusIcon,
                ObjectDetails = controller,
                Progress = progress
            };

            Elements.Add(element);

            // Called after the Add so the bar starts in the colour of the row's initial status.
            SetProgressBarColour(element, controller.Icon);

            progressTotal.Maximum += controller.CardCount;

            innerGrid.Children.Add(title);

            // Disconnected rows show no count label; the label is still stored and updated by
            // UpdateCardSyncCount, but it is never displayed.
            if (controller.Icon != IconStatus.Disconnected)
                innerGrid.Children.Add(syncCount);

            innerGrid.Children.Add(statusIcon);

            grid.Children.Add(innerGrid);
            grid.Children.Add(progress);

            spList.Children.Add(grid);
        }

        string GetImageString(IconStatus status)
        {
            switch (status)
            {
                case IconStatus.Completed:
                    return "/Images/checked.png";
                case IconStatus.Error:
                    return "/Images/cancel.png";
                case IconStatus.InProgress:
                    return "/Images/refresh.png";
                case IconStatus.Disconnected:
                    return "/Images/disconnected.png";
                default:
                    return "";
            }
        }

        /// <summary>
        /// A status without a case keeps the bar's current brush.
        /// </summary>
        void SetProgressBarColour(ElementsUI item, IconStatus status)
        {
            switch (status)
            {
                case IconStatus.Completed:
                    item.Progress.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 190, 166));
                    break;
                case IconStatus.Error:
                    item.Progress.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 79, 95));
                    break;
                case IconStatus.InProgress:
                    item.Progress.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 78, 93));
                    break;
                case IconStatus.Disconnected:
                    item.Progress.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(92, 92, 92));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// When no row is InProgress, any Error row gives "Incomplete" and shows retry. Otherwise
        /// the total bar decides: Maximum 100 with Value 90 is Incomplete, and only an exact match
        /// is Completed. A Disconnected row whose cards were never counted keeps Value below
        /// Maximum.
        /// </summary>
        public void UpdateStatusIcon(int controllerId, IconStatus status, Controller type)
        {
            ElementsUI item = Elements.Find(x => x.ObjectDetails.ControllerID == controllerId && x.ObjectDetails.Type == type);
            if (item != null)
            {
                item.ObjectDetails.Icon = status;
                item.StatusIcon.Source = new BitmapImage(new Uri(GetImageString(status), UriKind.RelativeOrAbsolute));
                SetProgressBarColour(item, status);
            }

            var inProgressItems = Elements.Where(e => e.ObjectDetails.Icon == IconStatus.InProgress);

            if (inProgressItems.Count() == 0)
            {
                // Dropping the token here means a later cancel click hides the control rather than
                // cancelling.
                cancellationToken = null;

                inProgressItems = Elements.Where(e => e.ObjectDetails.Icon == IconStatus.Error);

                if (inProgressItems.Count() > 0)
                {
                    lblStatus.Content = "Incomplete";
                    btnRetry.Visibility = Visibility.Visible;
                }
                else
                {
                    if (progressTotal.Maximum != progressTotal.Value)
                    {
                        lblStatus.Content = "Incomplete";
                        btnRetry.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // The retry button is not hidden on this path, so a button shown earlier
                        // stays visible.
                        lblStatus.Content = "Completed";
                    }
                }
            }
            else
            {
                if (inProgressItems.Count() > 0)
                    lblStatus.Content = "Syncing...";
            }
        }

        public void UpdateCardSyncCount(int controllerId, int count, Controller type)
        {
            // ElevatorBatch reports are matched against the Elevator row for the same controller
            // id.
            ElementsUI item = Elements.Find(x => x.ObjectDetails.ControllerID == controllerId && x.ObjectDetails.Type == (type == Controller.ElevatorBatch ? Controller.Elevator : type));
            if (item != null)
            {
                // A batch report replaces the count: 30 and then 50 give 50, while Door reports of
                // 10 and then 15 give 25.
                if (type == Controller.ElevatorBatch)
                    item.SyncedCards = count;
                else
                    item.SyncedCards += count;

                // WPF's ProgressBar keeps Value within Maximum, so the total below sums the
                // clamped bar values rather than SyncedCards.
                item.Progress.Value = item.SyncedCards;

                item.SyncCount.Content = string.Format("{0}/{1} to Sync", item.SyncedCards, item.TotalCards);
            }

            double total = 0;
            foreach (var i in Elements)
            {
                total += i.Progress.Value;
            }

            progressTotal.Value = total;
        }

        void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Maximised)
            {
                Minimise();
            }
            else
            {
                Maximise();
            }
        }

        private async void CancelSend_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (cancellationToken != null)
            {
                // The field is read again after the await with ?. because UpdateStatusIcon may
                // have set it to null while the dialog was open.
                if (await AccessControlMain.Current.ShowDialogMessageBox(
                    "Cancel Sync",
                    "Are you sure you want to cancel syncing cards/fobs?" + "\r" +
                    "Doing so will stop the current process and any information uploaded to the controllers will remain and not be completed.",
                    MessageBoxButton.YesNo))
                {
                    cancellationToken?.Cancel();
                    cancellationToken = null;
                }
            }
            else
            {
                Hide();
            }
        }

        private void BtnRetry_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Hands the retry to CardAccessUserControl.Current and hides the button so it cannot
            // be clicked twice for the same pass.
            CardAccessUserControl.Current.BuildRetryList();
            btnRetry.Visibility = Visibility.Collapsed;
        }

        public class ElementsUI
        {
            /// <summary>
            /// Title is a TextBlock rather than a Label so that long descriptions wrap inside the
            /// star-sized column.
            /// </summary>
            internal TextBlock Title { get; set; }
            internal Label SyncCount { get; set; }
            internal Image StatusIcon { get; set; }
            internal UploadStatus ObjectDetails { get; set; }
            internal ProgressBar Progress { get; set; }

            public int Position { get; set; }
            public int SyncedCards { get; set; }
            public int TotalCards { get; set; }

            public ElementsUI()
            {
                Title = new TextBlock();
                SyncCount = new Label();
                StatusIcon = new Image();
                ObjectDetails = new UploadStatus();
                Progress = new ProgressBar();

            }
        }

        public class UploadStatus
        {
            public string Description { get; set; }
            public int CardCount { get; set; }
            public int ControllerID { get; set; }
            public IconStatus Icon { get; set; }
            public Controller Type { get; set; }
        }

        /// <summary>
        /// Disconnected gets its own image and bar colour, and AddList hides the count label for
        /// it.
        /// </summary>
        public enum IconStatus
        {
            InProgress,
            Error,
            Completed,
            Disconnected
        }

        public enum Controller
        {
            Door,
            Elevator,
            /// <summary>
            /// Used by UpdateCardSyncCount both to find the Elevator row and to treat the reported
            /// count as absolute.
            /// </summary>
            ElevatorBatch
        }
    }
}
