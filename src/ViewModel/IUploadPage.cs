using System;

namespace ObriNor.ViewModel
{
    /// <summary>
    /// A page shown in the main window; it asks the shell to switch pages through ChangePage.
    /// </summary>
    public interface IUploadPage
    {
        event EventHandler<PageEventArg> ChangePage;
    }
}
