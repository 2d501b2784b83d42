/*
 * Shows a scrollable list of per-controller card-sync rows, each a 50-high grid holding a
 * description, a count label, a status image and a progress bar. AddList builds a row and records
 * its controls in Elements. UpdateStatusIcon and UpdateCardSyncCount find a row by controller id
 * and type and change it in place, and the latter also recomputes the overall progressTotal bar.
 * Show stores an optional CancellationTokenSource, which the cancel handler cancels after a
 * confirmation dialog. Once no row is InProgress the source is dropped, and the same click then
 * hides the control. Show only reveals the control if rows already exist, so AddList calls should
 * come first.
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
    public partial class CardUploadStatusControl : UserControl
    {
        /// <summary>
        /// Requested state set by Show and Hide, kept apart from the WPF Visibility property, which
        /// Show leaves collapsed while the list is empty.
        /// </summary>
        public bool Visible { get; private set; }
        public bool Maximised { get; private set; }

        /// <summary>
        /// Rows in insertion order; each row's Position equals its index because it is read from
        /// Elements.Count before the Add, and ClearList restarts the numbering at 0.
        /// </summary>
        List<ElementsUI> Elements = new List<ElementsUI>();

        /// <summary>
        /// Null means there is no sync that can be cancelled, so the cancel click hides the control
        /// instead.
        /// </summary>
        private CancellationTokenSource cancellationToken = null;

        public CardUploadStatusControl()
        {
            InitializeComponent();
        }



        /// <summary>
        /// Resets the layout to maximised, with the 400 height cap, before recording the token.
        /// </summary>
        public void Show(CancellationTokenSource cts = null)
        {
            btnMaximise.Visibility = Visibility.Collapsed;
            btnMinimise.Visibility = Visibility.Visible;
            mainGrid.MaxHeight = 400;
            cancellationToken = cts;

            Maximised = true;
            Visible = true;

            // With zero rows Visible becomes true but the control stays collapsed, and a later
            // AddList does not make it visible.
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

        /// <summary>
        /// Leaves mainGrid.MaxHeight as it is and shows the aggregate bar in place of the expanded
        /// list; Maximise hides that bar again.
        /// </summary>
        public void Minimise()
        {
            btnMaximise.Visibility = Visibility.Visible;
            btnMinimise.Visibility = Visibility.Collapsed;
            Maximised = false;
            progressTotal.Visibility = Visibility.Visible;
        }

        public void Maximise()
        {
            btnMaximise.Visibility = Visibility.Collapsed;
            btnMinimise.Visibility = Visibility.Visible;
            Maximised = true;
            progressTotal.Visibility = Visibility.Collapsed;
            mainGrid.MaxHeight = 400;
        }

        public void ClearList()
        {
            progressTotal.Visibility = Visibility.Collapsed;
            // The assignment runs right to left, so Maximum becomes 0 first and then Value is set
            // to 0, leaving an empty total bar for AddList to grow.
            progressTotal.Value = progressTotal.Maximum = 0;
            Elements.Clear();
            spList.Children.Clear();
        }

        /// <summary>
        /// The fixed row Height of 50 is the step UpdateStatusIcon uses when scrolling.
        /// </summary>
        public void AddList(UploadStatus controller)
        {
            Grid grid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Height = 50
            };

            Label title = new Label
            {
                Content = controller.Description,
                VerticalAlignment = VerticalAlignment.Center
            };

            Label syncCount = new Label
            {
                Content = controller.CardCount.ToString() + " to Sync",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 40, 0)
            };

            Image statusIcon = new Image
            {
                Source = new BitmapImage(new Uri(GetImageString(controller.Icon), UriKind.RelativeOrAbsolute)),
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Maximum is the row's card count, so the bar fills in proportion to SyncedCards; for
            // example, 30 synced of 120 fills a quarter.
            ProgressBar progress = new ProgressBar
            {
                Height = 5,
                Margin = new Thickness(5, 37, 5, 0),
                Maximum = controller.CardCount,
                Foreground = TryFindResource("Soltedex Red") as SolidColorBrush
            };

            Elements.Add(new ElementsUI
            {
                SyncedCards = 0,
                TotalCards = controller.CardCount,
                Position = Elements.Count,
                Title = title,
                SyncCount = syncCount,
                StatusIcon = statusIcon,
                ObjectDetails = controller,
                Progress = progress
            });

            // The total bar's range is the sum of all row counts; for example, rows of 40 and 60
            // give a Maximum of 100.
            progressTotal.Maximum += controller.CardCount;

            grid.Children.Add(title);
            grid.Children.Add(syncCount);
            grid.Children.Add(statusIcon);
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
                default:
                    return "";
            }
        }
        /// <summary>
        /// Scrolls to bring the updated row into view, one 50-unit row per Position.
        /// </summary>
        public void UpdateStatusIcon(int controllerId, IconStatus status, Controller type)
        {
            // Find returns the first row matching both id and type, or null; without a match
            // nothing changes, but the in-progress check below still runs.
            ElementsUI item = Elements.Find(x => x.ObjectDetails.ControllerID == controllerId && x.ObjectDetails.Type == type);
            if (item != null)
            {
                item.ObjectDetails.Icon = status;
                item.StatusIcon.Source = new BitmapImage(new Uri(GetImageString(status), UriKind.RelativeOrAbsolute));

                if (viewer != null)
                    viewer.ScrollToVerticalOffset(item.Position * 50);
            }

            // The whole list is checked after every call, so the last row leaving InProgress drops
            // the token and turns the cancel click into a hide.
            var inProgressItems = Elements.Where(e => e.ObjectDetails.Icon == IconStatus.InProgress);

            if (inProgressItems.Count() == 0)
            {
                cancellationToken = null;
            }
        }

        /// <summary>
        /// Adds count to the row's running total; for example, calls with 10 and then 15 on a
        /// 40-card row show "25/40 to Sync".
        /// </summary>
        public void UpdateCardSyncCount(int controllerId, int count, Controller type)
        {
            ElementsUI item = Elements.Find(x => x.ObjectDetails.ControllerID == controllerId && x.ObjectDetails.Type == type);
            if (item != null)
            {
                item.SyncedCards += count;
                item.Progress.Value = item.SyncedCards;

                item.SyncCount.Content = string.Format("{0}/{1} to Sync", item.SyncedCards, item.TotalCards);
            }

            // The total is rebuilt from every row's bar value rather than incremented, so it stays
            // equal to the sum of the rows.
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
            // After the await the field is read again with ?. because UpdateStatusIcon may have
            // set it to null while the dialog was open.
            if (cancellationToken != null)
            {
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

        /// <summary>
        /// Holds one row's controls and counters; the placeholder controls made here are replaced
        /// by AddList's initializer.
        /// </summary>
        public class ElementsUI
        {
            internal Label Title { get; set; }
            internal Label SyncCount { get; set; }
            internal Image StatusIcon { get; set; }
            internal UploadStatus ObjectDetails { get; set; }
            internal ProgressBar Progress { get; set; }

            public int Position { get; set; }
            public int SyncedCards { get; set; }
            public int TotalCards { get; set; }

            public ElementsUI()
            {
                Title = new Label();
                SyncCount = new Label();
                StatusIcon = new Image();
                ObjectDetails = new UploadStatus();
                Progress = new ProgressBar();

            }
        }

        /// <summary>
        /// Per-controller input to AddList; UpdateStatusIcon writes Icon back into this same
        /// object, and ControllerID together with Type identifies a row.
        /// </summary>
        public class UploadStatus
        {
            public string Description { get; set; }
            public int CardCount { get; set; }
            public int ControllerID { get; set; }
            public IconStatus Icon { get; set; }
            public Controller Type { get; set; }
        }

        public enum IconStatus
        {
            InProgress,
            Error,
            Completed
        }

        public enum Controller
        {
            Door,
            Elevator
        }
    }
}
