namespace RFID.Notifications
{
	/// <summary>
	/// Handler types for the SysMessageListener events, one per args class.
	/// </summary>
	public delegate void GPIChangedEventHandler(object sender, ElreNexGPIChangedEventArgs e);

	public delegate void AntennaConnectionChangedEventHandler(object sender, ElreNexAntennaConnectionChangedEventArgs e);

	public delegate void RebootEventHandler(object sender, ElreNexListenerEventArgs e);

	public delegate void CurrentTemperatureNoticeHandler(object sender, ElreNexTemperatureReportArgs e);

	public delegate void OverTempertureAlertHandler(object sender, ElreNexTemperatureEventArgs e);

	public delegate void AutoSensConnectionEventHandler(object sender, ElreNexAutoSensConnectionEventArgs e);

	public delegate void AutoResumeEventHandler(object sender, ElreNexAutoResumeEventArgs e);

	public delegate void OtherNoticeHandler(object sender, ElreNexOtherEventArgs e);
}
