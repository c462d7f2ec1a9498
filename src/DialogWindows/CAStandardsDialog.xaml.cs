/*
 * Switches one image control between two page images of the standards. Each button loads its page
 * from the application's packed resources, but only when a different page is recorded as showing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EcuSimulator.DialogWindows
{
    /// <summary>
    ///  Displays the pages of the CA Standards.
    /// </summary>
    public partial class CAStandardsDialog : Window
    {
        /// <summary>
        /// Records the page on screen so that clicking the current page's button again does not
        /// reload its image. It starts at 1 and changes only after a new image has been set.
        /// </summary>
        private int currentPage = 1;
        public CAStandardsDialog()
        {
            InitializeComponent();
        }

        private void Page1_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage != 1)
            {
                StandardsDisplay.Source = new BitmapImage(new Uri("pack://application:,,,/images/page1.png"));
                currentPage = 1;
            }
        }

        private void Page2_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage != 2)
            {
                StandardsDisplay.Source = new BitmapImage(new Uri("pack://application:,,,/images/page2.png"));
                currentPage = 2;
            }
        }
    }
}
