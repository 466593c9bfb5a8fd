namespace ObriNor.ViewModel
{
    /// <summary>
    /// The pages the shell can switch to; DownloadPage is the sync page.
    /// </summary>
    public enum Pages
    {
        LoginPage,
        DownloadPage
    }
}
