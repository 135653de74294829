/*
 * Holds the reader's Gen2 inventory settings and converts them to and from a packed 8-byte form in
 * which only the first four bytes carry data. The byte constructor and ToBinary use the same bit
 * layout, so passing a ToBinary result back to the constructor rebuilds every field whose value
 * fits its width.
 */
using System;
using System.Text;

namespace RFID.Reader
{
	/// <summary>
	/// Params Definitions
	/// </summary>
	public class Gen2Params
	{
		/// <summary>
		/// Values of QAlgorithm, stored in bit 0 of byte 0.
		/// </summary>
		public const int QStatic = 0;
		public const int QDynamic = 1;

		public int QueryTarget { get; set; }
		public int QuerySession { get; set; }
		public int QAlgorithm { get; set; }
		public int StartQ { get; set; }
		public int MinQ { get; set; }
		public int MaxQ { get; set; }
		private int LinkFreq { get; set; }
		public int SelectSession { get; set; }
		public int Select { get; set; }
		public int Action { get; set; }
		private int Truncate { get; set; }
		private int DR { get; set; }
		private int RFMode { get; set; }
		private int PilotTone { get; set; }
		public Gen2Params()
		{
			QueryTarget = 0;
			QuerySession = 1;
			QAlgorithm = QDynamic;
			StartQ = 3;
			MinQ = 0;
			MaxQ = 15;
			LinkFreq = 3;
			SelectSession = 1;
			Select = 0;
			Action = 0;
			Truncate = 0;
			DR = 1;
			RFMode = 2;
			PilotTone = 1;
		}
		/// <summary>
		/// Reads only bytes 0-3, so the array needs at least four bytes.
		/// </summary>
		public Gen2Params(byte[] byteRep)
		{
			// bits: 7 6 5 4 3 2 1 0
			SelectSession = (byteRep[0] >> 5) & 7; 	//bits 7-5
			Action = (byteRep[0] >> 2) & 7;			//bits 4-2		
			Truncate = (byteRep[0] >> 1) & 1;		//bit 1
			QAlgorithm = (byteRep[0]) & 1;			//bit 0
													// bits: 7 6 5 4 3 2 1 0
			StartQ = (byteRep[1] >> 4) & 15;		//bits 7-4
			MinQ = (byteRep[1]) & 15;				//bits 3-0
													// bits: 7 6 5 4 3 2 1 0
			MaxQ = (byteRep[2] >> 4) & 15;			//bits 7-4
			DR = (byteRep[2] >> 3) & 1;				//bit 3
			RFMode = (byteRep[2] >> 1) & 3;			//bits 2-1
			PilotTone = (byteRep[2]) & 1;       //bit 0
												// bits: 7 6 5 4 3 2 1 0
			Select = (byteRep[3] >> 6) & 3;			//bits 7-6
			QuerySession = (byteRep[3] >> 4) & 3;	//bits 5-4
			QueryTarget = (byteRep[3] >> 3) & 1;	//bit 3
			LinkFreq = (byteRep[3]) & 7;			//bits 2-0
		}
		public Gen2Params(Gen2Params toCopy)
		{
			QueryTarget = toCopy.QueryTarget;
			QuerySession = toCopy.QuerySession;
			QAlgorithm = toCopy.QAlgorithm;
			StartQ = toCopy.StartQ;
			MinQ = toCopy.MinQ;
			MaxQ = toCopy.MaxQ;
			LinkFreq = toCopy.LinkFreq;
			SelectSession = toCopy.SelectSession;
			Select = toCopy.Select;
			Action = toCopy.Action;
			Truncate = toCopy.Truncate;
			DR = toCopy.DR;
			RFMode = toCopy.RFMode;
			PilotTone = toCopy.PilotTone;
		}
		/// <summary>
		/// With the defaults this gives 21 30 FD 13 followed by four zero bytes. Values are not
		/// masked: StartQ 16 shifts to 256 and the byte cast drops it, while MinQ 16 sets bit 4,
		/// the low bit of StartQ's field.
		/// </summary>
		public byte[] ToBinary()
		{
			byte[] myByte = new byte[8];
			Array.Clear(myByte, 0, myByte.Length);
			myByte[0] |= (byte)(QAlgorithm << 0);
			myByte[1] |= (byte)(StartQ << 4);
			myByte[1] |= (byte)(MinQ << 0);
			myByte[2] |= (byte)(MaxQ << 4);
			myByte[3] |= (byte)(LinkFreq << 0);
			myByte[0] |= (byte)(SelectSession << 5);
			myByte[0] |= (byte)(Action << 2);
			myByte[0] |= (byte)(Truncate << 1);
			myByte[3] |= (byte)(QuerySession << 4);
			myByte[3] |= (byte)(QueryTarget << 3);
			myByte[3] |= (byte)(Select << 6);
			myByte[2] |= (byte)(DR << 3);
			myByte[2] |= (byte)(RFMode << 1);
			myByte[2] |= (byte)(PilotTone << 0);
			return (myByte);
		}
		public override string ToString()
		{
			// The label row and the values share one comma-separated string, and the private
			// settings are left out; the defaults end in "Select,1,3,0,15,1,0,1,0,0".
			StringBuilder str = new StringBuilder("QAlgo,StartQ,MinQ,MaxQ,SelSession,Action,QuerySession,QueryTarget,Select,");
			str.Append(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
			   QAlgorithm, StartQ, MinQ, MaxQ, SelectSession, Action, QuerySession, QueryTarget, Select));
			return str.ToString();
		}
	}
}
