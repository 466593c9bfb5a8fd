namespace ObriNor.ViewModel
{
    /// <summary>
    /// Which part of the sync page is shown: the pods are being looked for, none, one, several,
    /// or pods in firmware-upgrade mode.
    /// </summary>
    public enum SyncViewState
    {
        Loading,
        NoUnit,
        Single,
        Multi,
        Upgrade
    }
}
