/*
 * Builds a small popup window that lists clickable items for a tray menu, each with an optional
 * check mark, and places it beside the parent menu inside the screen's work area. Callers add
 * items with AddItem and then call ShowAt. Clicking an item runs that item's own callback, raises
 * OnItemSelected and then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Emoji.Wpf;

namespace VALBEREL.Views
{
    public partial class TraySubmenuWindow : Window
    {
        /// <summary>
        /// Raised after the clicked item's own callback has run and just before the window closes.
        /// </summary>
        public event Action? OnItemSelected;

        public TraySubmenuWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Column 0 is a fixed 20-unit slot for the check mark and column 1 takes the remaining
        /// width, so labels line up whether or not an item is selected. A selected item also draws
        /// its text in the accent brush.
        /// </summary>
        public void AddItem(string text, bool isSelected, Action onClick)
        {
            var button = new Button
            {
                Style = (Style)FindResource("SubmenuItemStyle")
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            if (isSelected)
            {
                var checkmark = new Path
                {
                    Data = Geometry.Parse("M5 12l5 5L20 7"),
                    Stroke = (Brush)FindResource("AccentPrimaryBrush"),
                    StrokeThickness = 2,
                    Width = 12,
                    Height = 12,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetColumn(checkmark, 0);
                grid.Children.Add(checkmark);
            }

            var textBlock = new Emoji.Wpf.TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = isSelected ? (Brush)FindResource("AccentPrimaryBrush") : new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6))
            };
            Grid.SetColumn(textBlock, 1);
            grid.Children.Add(textBlock);

            button.Content = grid;
            // The order matters: the item's action runs first, then any OnItemSelected listeners,
            // and only then is the window closed.
            button.Click += (s, e) =>
            {
                onClick();
                OnItemSelected?.Invoke();
                Close();
            };

            ItemsPanel.Children.Add(button);
        }

        public void ShowAt(double rightOfButtonX, double y, double parentMenuLeftX)
        {
            var workArea = SystemParameters.WorkArea;

            // The window is shown far off-screen first so layout yields real ActualWidth and
            // ActualHeight before it is placed, which avoids a visible jump. If layout still
            // reports zero, 160 by 300 is assumed.
            Left = -10000;
            Top = -10000;
            Show();
            UpdateLayout();

            var submenuWidth = ActualWidth > 0 ? ActualWidth : 160;
            var submenuHeight = ActualHeight > 0 ? ActualHeight : 300;

            // Example: a button edge at 1800, a width of 160 and a work-area right edge of 1920
            // give 1960, which is past the edge, so the menu opens to the left at parentMenuLeftX
            // - 160.
            if (rightOfButtonX + submenuWidth > workArea.Right)
            {
                Left = parentMenuLeftX - submenuWidth;
            }
            else
            {
                Left = rightOfButtonX;
            }

            Top = y;
            // If the menu would run past the bottom, it is moved up to leave a 10-unit gap above
            // the bottom of the work area.
            if (Top + submenuHeight > workArea.Bottom - 10)
            {
                Top = workArea.Bottom - submenuHeight - 10;
            }

            if (Left < workArea.Left) Left = workArea.Left + 10;
            if (Top < workArea.Top) Top = workArea.Top + 10;
        }
    }
}
