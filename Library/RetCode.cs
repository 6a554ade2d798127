namespace Belvitec.Library
{
    /// <summary>
    /// Result of a device operation: ok, fail and sendok_promptfail come from the backend,
    /// the others from the front end.
    /// </summary>
    public enum RetCode
    {
        ok,
        fail,
        sendok_promptfail,
        NoErrors,
        RuntimeError,
        HidDeviceNotFound,
        DeviceNotFound,
        FileIOError
    }
}
