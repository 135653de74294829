/*
 * Turns a heartbeat datagram into a dictionary from XML element name to element text, and keeps
 * the decoded text for ToString. FindItem gives an empty string for missing names. GetModuleType
 * and GetModelName derive their values from the ReaderVersion and ReaderType entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using System.Xml;


namespace RFID.Notifications
{
	public class HeartbeatProperties : Dictionary<string, string>
	{
		public string sMessage = "";

		public HeartbeatProperties()
		{
			sMessage = "";
		}

		/// <summary>
		/// Initiate //heartbeat object with raw data from heartbeat messages
		/// </summary> 
		/// <param name="XmlMessage">byte array received from datagram lisener</param>
		public HeartbeatProperties(byte[] XmlMessage)
		{
			// The text ends at the first zero byte; a zero at index 0 fails the test, so in that
			// case the whole array is decoded.
			if (Array.IndexOf(XmlMessage, Convert.ToByte(0)) > 0)
				sMessage = System.Text.Encoding.UTF8.GetString(XmlMessage, 0, Array.IndexOf(XmlMessage, Convert.ToByte(0)));
			else
				sMessage = System.Text.Encoding.UTF8.GetString(XmlMessage);

			bool complete = false;
			int depthTracker = 0;

			XmlReader xmlReader = XmlReader.Create(new StringReader(sMessage));
			string nodeName = "";

			// depthTracker counts open elements, and reading stops once the root element closes,
			// ignoring anything after it. Text is keyed by the name of the most recently opened
			// element, so nesting is flattened.
			while (!complete && xmlReader.Read())
			{
				switch (xmlReader.NodeType)
				{
					case XmlNodeType.Element:
						depthTracker++;
						nodeName = xmlReader.Name;
						break;
					case XmlNodeType.EndElement:
						depthTracker--;
						if (depthTracker == 0)
							complete = true;
						break;
					case XmlNodeType.Text:
						// A repeated element name keeps its first value.
						TryAdd(nodeName, xmlReader.Value);
						break;
					case XmlNodeType.XmlDeclaration:
						break;
				}//switch
			}//while
		}//Heartbeat

		public string FindItem(string sPropertyName)
		{
			string propertyValue = "";

			try
			{
				if (this.ContainsKey(sPropertyName))
					propertyValue = this[sPropertyName];
			}
			catch
			{
				propertyValue = "";
			}

			return propertyValue;
		}
		public override string ToString()
		{
			return this.sMessage;
		}

		public RFID.Reader.MODULE_TYPE GetModuleType()
		{
			string version = this.FindItem("ReaderVersion");
			if (version.Length == 0)
				return (RFID.Reader.MODULE_TYPE)(-1);
			// Only the first character matters; an empty or unmatched version gives -1 cast to the
			// enum.
			if (version[0] == 'A')
				return RFID.Reader.MODULE_TYPE.MTYPE_01;
			else if (version[0] == 'B')
				return RFID.Reader.MODULE_TYPE.MTYPE_02;
			else if (version[0] == 'C')
				return RFID.Reader.MODULE_TYPE.MTYPE_03;
			else
				return (RFID.Reader.MODULE_TYPE)(-1);
		}

		public string GetModelName()
		{
			string modelName = "";
			string readerType = this.FindItem("ReaderType").Trim();
			if (readerType != "")
			{
				// The model is the last space-separated token, e.g. "ab cd" gives "cd".
				string[] tokens = readerType.Split(' ');
				modelName = tokens[tokens.Length - 1];
			}
			return modelName;
		}
	}
}
