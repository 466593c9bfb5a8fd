using System.Windows.Controls;

namespace ObriNor.View
{
    /// <summary>
    /// The sync page; its DataContext is the page's view model, shown by MainWindow.
    /// </summary>
    public partial class SyncView : UserControl
    {
        public SyncView()
        {
            InitializeComponent();
        }
    }
}
