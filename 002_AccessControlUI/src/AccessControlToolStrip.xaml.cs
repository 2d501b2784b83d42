/*
 * Builds a strip of icon toggle buttons, one for each entry in toolstripIcons, with each caption
 * under its button. The strip is built when the control's Loaded event fires, and then the first
 * button is checked. A click raises MenuItemIndex with the clicked entry and leaves that button as
 * the only checked one, so the buttons behave like radio buttons. ButtonsLayer and Headers are
 * filled in the same order as toolstripIcons, so index i means the same entry in each.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for AccessControlToolStrip.xaml
    /// </summary>
    public partial class AccessControlToolStrip : UserControl
    {
        /// <summary>
        /// Stays null until LoadToolStrip runs from the Loaded handler.
        /// </summary>
        public List<ToggleButton> ButtonsLayer;
        /// <summary>
        /// Carries the clicked button's StripContainer, taken from its Tag, not a numeric index.
        /// </summary>
        public event EventHandler<StripContainer> MenuItemIndex;
        /// <summary>
        /// Labels in button order, so Headers[i] captions ButtonsLayer[i].
        /// </summary>
        public string[] Headers { get; private set; }

        /// <summary>
        /// The order here sets the button order, the Headers order and which button starts checked
        /// (the first).
        /// </summary>
        private List<StripContainer> toolstripIcons = new List<StripContainer>() {
            new StripContainer() {
                Label = "Doors",
                Icon = new BitmapImage(new Uri("../Images/door-line.png", UriKind.Relative))
            },
            new StripContainer() {
                Label = "Elevators",
                Icon = new BitmapImage(new Uri("../Images/elevator.png", UriKind.Relative))
            },
            new StripContainer() {
                Label = "Access",
                Icon = new BitmapImage(new Uri("../Images/key4.png", UriKind.Relative))
            },
             new StripContainer() {
                Label = "Card Holders",
                Icon = new BitmapImage(new Uri("../Images/id-card3.png", UriKind.Relative))
            },
            new StripContainer() {
                Label = "Events",
                Icon = new BitmapImage(new Uri("../Images/clock.png", UriKind.Relative))
            },
            new StripContainer() {
                Label = "Settings",
                Icon = new BitmapImage(new Uri("../Images/settings2.png", UriKind.Relative))
            }
         };

        public AccessControlToolStrip()
        {
            InitializeComponent();
            // Loaded can fire more than once, for example when the control is re-parented.
            // LoadToolStrip clears and rebuilds each time, so repeats do not duplicate buttons.
            this.Loaded += AccessControlToolStrip_Loaded;
        }

        void AccessControlToolStrip_Loaded(object sender, RoutedEventArgs e)
        {
            LoadToolStrip();
            // Setting IsChecked in code does not raise Click, so MenuItemIndex is not raised for
            // this first selection.
            ButtonsLayer[0].IsChecked = true;
        }

        private void LoadToolStrip()
        {
            Headers = new string[toolstripIcons.Count];
            // Clearing first keeps a rebuild from adding a second set of panels.
            toolStrip.Children.Clear();
            ButtonsLayer = new List<ToggleButton>();

            for (int i = 0; i < toolstripIcons.Count; i++)
            {
                Headers[i] = toolstripIcons[i].Label;
                StackPanel sp = new StackPanel()
                {
                    Margin = new Thickness(2)
                };

                // The Viewbox scales the image to fit the 72x72 button, less its 10-unit margin.
                Viewbox vb = new Viewbox()
                {
                    Margin = new Thickness(10)
                };
                Image img = new Image()
                {
                    Source = toolstripIcons[i].Icon
                };
                TextBlock t = new TextBlock()
                {
                    Text = toolstripIcons[i].Label,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Width = 70,
                    TextAlignment = TextAlignment.Center,

                };
                vb.Child = img;
                ToggleButton tsIcon = new ToggleButton()
                {
                    Tag = toolstripIcons[i],
                    Style = this.TryFindResource("ToggleButtonStyleSoltedexBlank") as Style,
                    Width = 72,
                    Height = 72,
                    Foreground = (SolidColorBrush)this.TryFindResource("Soltedex White"),
                    Content = vb
                };
                tsIcon.Click += ToolStripItem_Clicked;
                ButtonsLayer.Add(tsIcon);
                // The button and its caption share one StackPanel, so the text always sits
                // directly under its own button.
                sp.Children.Add(tsIcon);
                sp.Children.Add(t);
                toolStrip.Children.Add(sp);
            }
        }

        private void ToolStripItem_Clicked(object sender, RoutedEventArgs e)
        {
            SetPage(sender);
        }

        /// <summary>
        /// Any sender that is not a ToggleButton is ignored. Subscribers are notified before the
        /// check states change. A ToggleButton toggles itself before Click is raised, so clicking
        /// the already checked button unchecks it. Clearing every button and then re-checking the
        /// sender puts it back to checked.
        /// </summary>
        public void SetPage(object sender)
        {
            if (sender is ToggleButton)
            {
                MenuItemIndex(this, (sender as ToggleButton).Tag as StripContainer);
                for (int i = 0; i < ButtonsLayer.Count; i++)
                {
                    ButtonsLayer[i].IsChecked = false;
                }
                (sender as ToggleButton).IsChecked = true;
            }
        }
        /// <summary>
        /// Pairs a caption with its icon; one is created for each strip button.
        /// </summary>
        public class StripContainer
        {
            public string Label { get; set; }
            public BitmapImage Icon { get; set; }
        }
    }
}
