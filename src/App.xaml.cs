using System.Windows;

namespace ObriNor
{
    /// <summary>
    /// The program's start: App.xaml holds the ViewModelLocator as resource Locator and opens
    /// View/MainWindow.xaml.
    /// </summary>
    public partial class App : Application
    {
    }
}
