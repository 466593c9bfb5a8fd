using System.Windows.Controls;

namespace ObriNor.View
{
    /// <summary>
    /// The login page; its DataContext is the page's view model, shown by MainWindow.
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
