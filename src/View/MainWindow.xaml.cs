using System.Windows;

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
    }
}
