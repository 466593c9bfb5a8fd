namespace ObriNor.ViewModel
{
    /// <summary>
    /// Where a pod is in its scan, compression and upload. Empty is the state of a new view model
    /// before its scan starts.
    /// </summary>
    public enum DeviceState
    {
        Empty,
        Scanning,
        Ready,
        NoNewSessions,
        ReadyForCompression,
        Compressing,
        ReadyForUpload,
        Uploading,
        Complete,
        Error,
        ErrorDeviceAccess,
        ErrorAccessConnection,
        UnableToConnect,
        AwaitingData
    }
}
