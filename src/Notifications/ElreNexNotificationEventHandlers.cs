namespace RFID.Notifications
{
	/// <summary>
	/// Handler types for ElreNexListener events. All of them receive the plain base args.
	/// </summary>
	public delegate void ConnectionEstablishedEventHandler(object sender, ElreNexListenerEventArgs e);

	public delegate void ConnectionClosedEventHandler(object sender, ElreNexListenerEventArgs e);

	public delegate void MessageReceivedEventHandler(object sender, ElreNexListenerEventArgs e);

	public delegate void ErrorEventHandler(object sender, ElreNexListenerEventArgs e);
}
