namespace RFID.Properties
{
	[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[System.Diagnostics.DebuggerNonUserCode]
	internal class Resources
	{
		private static System.Resources.ResourceManager resourceMan;
		private static System.Globalization.CultureInfo resourceCulture;

		internal Resources()
		{
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					System.Resources.ResourceManager manager = new System.Resources.ResourceManager("RFID.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = manager;
				}
				return resourceMan;
			}
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static System.Globalization.CultureInfo Culture
		{
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static string FmtIncorrectHeader
		{
			get { return ResourceManager.GetString("FmtIncorrectHeader", resourceCulture); }
		}

		internal static string FmtIncorrectMsgSize
		{
			get { return ResourceManager.GetString("FmtIncorrectMsgSize", resourceCulture); }
		}

		internal static string FmtIncorrectRcvdByteCount
		{
			get { return ResourceManager.GetString("FmtIncorrectRcvdByteCount", resourceCulture); }
		}

		internal static string FmtIncorrectResponseId
		{
			get { return ResourceManager.GetString("FmtIncorrectResponseId", resourceCulture); }
		}

		internal static string FmtIncorrectTrailer
		{
			get { return ResourceManager.GetString("FmtIncorrectTrailer", resourceCulture); }
		}

		internal static string FmtInvalidHeaderBytes
		{
			get { return ResourceManager.GetString("FmtInvalidHeaderBytes", resourceCulture); }
		}

		internal static string FmtSocketExCode
		{
			get { return ResourceManager.GetString("FmtSocketExCode", resourceCulture); }
		}

		internal static string MsgChecksumError
		{
			get { return ResourceManager.GetString("MsgChecksumError", resourceCulture); }
		}

		internal static string MsgConnectionClosed
		{
			get { return ResourceManager.GetString("MsgConnectionClosed", resourceCulture); }
		}

		internal static string MsgConnectTimeout
		{
			get { return ResourceManager.GetString("MsgConnectTimeout", resourceCulture); }
		}

		internal static string MsgErrorResponse
		{
			get { return ResourceManager.GetString("MsgErrorResponse", resourceCulture); }
		}

		internal static string MsgNoHWSupportResponse
		{
			get { return ResourceManager.GetString("MsgNoHWSupportResponse", resourceCulture); }
		}

		internal static string MsgNotImplemented
		{
			get { return ResourceManager.GetString("MsgNotImplemented", resourceCulture); }
		}

		internal static string MsgReceiveTimeout
		{
			get { return ResourceManager.GetString("MsgReceiveTimeout", resourceCulture); }
		}

		internal static string MsgSendTimeout
		{
			get { return ResourceManager.GetString("MsgSendTimeout", resourceCulture); }
		}
	}
}
