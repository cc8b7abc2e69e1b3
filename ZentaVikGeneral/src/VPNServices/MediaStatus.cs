namespace ZentaVik.VPNServices
{
    /// <summary>
    /// The TAP-Windows driver's media status setting: Connected is "always connected",
    /// Disconnected is "application controlled".
    /// </summary>
    public enum MediaStatus
    {
        Connected,
        Disconnected
    }
}
