using System.Windows;
using System.Windows.Input;

namespace ObriNor.View
{
    /// <summary>
    /// The shell window; its DataContext is Locator.Main, which shows the current page.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window has no system title bar, so it is moved by dragging its own.
        /// </summary>
        private void TitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
