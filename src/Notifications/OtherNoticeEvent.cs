// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Notices not covered elsewhere arrive as ElreNexOtherEventArgs.
    /// </summary>
    public delegate void OtherNoticeHandler(object sender, ElreNexOtherEventArgs e);
}
