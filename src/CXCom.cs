using System;
using System.Text;
using System.Net.Sockets;
using Dormelia.Utils;
using Dormelia.WinUSB;

namespace Dormelia.CX
{
	// Progress runs from 0 to 1.
	public delegate void DeviceProgress (double Progress, Object Context);

	public enum LoginStatus { Success, InvalidPassword }

	// The connection to a device and the transport of its commands: each frame, both ways, is a
	// U16 code, a U32 payload length and the payload.
	public class CXCom
	{
		private CXWinUsb _Connection = null;

		const ushort CMD_LOGIN          = 0x01;
		const ushort CMD_SETPASSWORD    = 0x02;
		const ushort CMD_PROGRESS       = 0x05;
		const ushort CMD_GETCALIBRATION = 0x19;

		protected void DeviceConnect (String DevicePath)
		{
			try {
				_Connection = new CXWinUsb (DevicePath);
			} catch (SocketException e) {
				throw new CXException ("CXCom.DeviceConnect: " + e.Message);
			}
		}

		// Sends a command and returns the payload of the reply with the same code; the progress
		// reports the device sends before it go to ProgressCB.
		protected byte[] SendCommand (ushort Command, byte[] Data, String Name,
		                              DeviceProgress ProgressCB, Object Context)
		{
			if (_Connection == null)
				throw new CXException (Name + ": No device connected.");
			if (Data == null)
				Data = new byte[0];

			PacketEncoder Packet = new PacketEncoder ();

			Packet.Add (Command);
			Packet.Add ((UInt32)Data.Length);
			Packet.Add (Data);
			_Connection.Write (Packet.ToArray ());

			while (true) {
				PacketDecoder Header = new PacketDecoder ();

				Header.SetData (_Connection.Read (6), 0, 6);
				ushort Code = Header.Extract_U16 ();
				byte[] Reply = _Connection.Read ((int)Header.Extract_U32 ());

				if (Code == Command)
					return Reply;
				if (Code != CMD_PROGRESS)
					throw new CXException (Name + ": Unexpected reply.");

				// Progress report: version 1, U8 percent
				PacketDecoder Report = new PacketDecoder ();
				if (!Report.SetData (Reply, 0, 2) || Report.Extract_U8 () != 1)
					throw new CXException (Name + ": Invalid progress report.");
				byte Percent = Report.Extract_U8 ();

				if (ProgressCB != null)
					ProgressCB (Percent / 100.0, Context);
			}
		}

		protected T SendCommand<T> (ushort Command, CommandBase Data, String Name, bool Debug)
			where T : CommandBase, new()
		{
			if (Debug)
				System.Diagnostics.Debug.WriteLine (Data);

			T Response = new T ();
			Response.PacketDecode (SendCommand (Command, Data == null ? null : Data.PacketEncode (),
			                                    Name, null, null), 0);

			if (Debug)
				System.Diagnostics.Debug.WriteLine (Response);

			return Response;
		}

		protected T SendCommand<T> (ushort Command, String Name, bool Debug)
			where T : CommandBase, new()
		{
			return SendCommand<T> (Command, null, Name, Debug);
		}

		protected LoginStatus Login (LoginCommand Command, String Name)
		{
			bool Result = SendCommand<BoolResponse> (CMD_LOGIN, Command, Name, false).Result;

			return Result ? LoginStatus.Success : LoginStatus.InvalidPassword;
		}

		protected bool SetPassword (PasswordCommand Command, String Name)
		{
			return SendCommand<BoolResponse> (CMD_SETPASSWORD, Command, Name, false).Result;
		}

		protected byte[] CalibrationRead (UInt32 Address, UInt32 Count)
		{
			MemoryReadCommand Request = new MemoryReadCommand ();

			Request.Address = Address;
			Request.Count = Count;

			return SendCommand<MemoryReadResponse> (CMD_GETCALIBRATION, Request,
			                                        "CalibrationRead", false).Data;
		}

		// Reads the block SetCalibration writes at offset 0: U16 CRC, U16 0xBEEF, U32 length and
		// the string's bytes; null when the marker or the CRC doesn't fit.
		protected String GetCalibration ()
		{
			PacketDecoder Packet = new PacketDecoder ();

			if (!Packet.SetData (CalibrationRead (0, 8), 0, 8))
				return null;

			UInt16 CRC = Packet.Extract_U16 ();
			if (Packet.Extract_U16 () != 0xBEEF)
				return null;
			UInt32 Length = Packet.Extract_U32 ();

			byte[] Block = CalibrationRead (0, 8 + Length);
			if (!Packet.SetData (Block, 8, (int)Length) || CRC16.ComputeCRC16 (Block, 2) != CRC)
				return null;

			return Encoding.UTF8.GetString (Packet.Extract_U8Array ((int)Length));
		}
	}
}
