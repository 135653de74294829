// ReSharper disable once CheckNamespace
namespace RFID.Notifications
{
    /// <summary>
    /// Uses report args, unlike the over-temperature alert.
    /// </summary>
    public delegate void CurrentTemperatureNoticeHandler(object sender, ElreNexTemperatureReportArgs e);
}
