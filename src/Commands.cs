/*
 * Payload classes for the device commands. Every payload here starts with a format byte of 1, then
 * little-endian integers written through PacketEncoder, and strings in zero-padded fixed-size
 * fields. Each decoder checks with PacketDecoder.SetData that enough bytes remain before it reads,
 * so a short packet or a packet in another format throws CXException instead of reading past the
 * array. CXCom.SendCommand<T> encodes the request, sends it, and decodes the reply into a new T.
 */
using System;
using Dormelia.Utils;

namespace Dormelia.CX
{
	public class BoolResponse : CommandBase
	{
		private bool _Result = false;

		public bool Result
		{
			get { return _Result; }
			set { _Result = value; }
		}

		/// <summary>
		/// Needs two bytes from idx: format 1, then a result byte in which any nonzero value counts
		/// as true. Returns 2, the number of bytes consumed. For example, {1, 1} decodes to true,
		/// while {2, 1} throws because of its format.
		/// </summary>
		internal override int PacketDecode (byte[] data, int idx)
		{
			PacketDecoder Packet = new PacketDecoder ();

			if (!Packet.SetData (data, idx, 1 + 1))
				throw new CXException ("BoolResponse.PacketDecode: Invalid packet data length.");

			if (Packet.Extract_U8 () != 1)
				throw new CXException ("BoolResponse.PacketDecode: Unsupported packet format.");

			_Result = Packet.Extract_U8 () != 0;

			return 1 + 1;
		}

		internal override byte[] PacketEncode ()
		{
			throw new CXException ("BoolResponse.PacketEncode: Packet encoding not supported.");
		}
	}

	public class MemoryReadCommand : CommandBase
	{
		private UInt32 _Address = 0;
		private UInt32 _Count = 0;

		public UInt32 Address
		{
			get { return _Address; }
			set { _Address = value; }
		}
		public UInt32 Count
		{
			get { return _Count; }
			set { _Count = value; }
		}

		internal override int PacketDecode (byte[] data, int idx)
		{
			throw new CXException ("MemoryReadCommand.PacketDecode: Packet decoding not supported.");
		}

		/// <summary>
		/// Nine bytes: format, Address and Count, with Count giving the number of bytes to return
		/// from Address.
		/// </summary>
		internal override byte[] PacketEncode ()
		{
			PacketEncoder Packet = new PacketEncoder ();

			Packet.Add ((byte)1);
			Packet.Add (_Address);
			Packet.Add (_Count);

			return Packet.ToArray ();
		}
	}

	public class MemoryWriteCommand : CommandBase
	{
		private UInt32 _Address = 0;
		private byte[] _Data = new byte[0];

		public UInt32 Address
		{
			get { return _Address; }
			set { _Address = value; }
		}
		public byte[] Data
		{
			get { return _Data; }
			set { _Data = value; }
		}

		internal override int PacketDecode (byte[] data, int idx)
		{
			throw new CXException ("MemoryWriteCommand.PacketDecode: Packet decoding not supported.");
		}

		/// <summary>
		/// Format, Address, the data length as U32, then the data itself, so the receiver knows how
		/// many bytes follow. For example, Address 10 with Data {1, 2, 3} becomes 1, 10 0 0 0, 3 0
		/// 0 0, 1 2 3.
		/// </summary>
		internal override byte[] PacketEncode ()
		{
			PacketEncoder Packet = new PacketEncoder ();

			Packet.Add ((byte)1);
			Packet.Add (_Address);
			Packet.Add ((UInt32)_Data.Length);
			Packet.Add (_Data);

			return Packet.ToArray ();
		}
	}

	public class MemoryReadResponse : CommandBase
	{
		private byte[] _Data = new byte[0];

		// Empty when the read failed.
		public byte[] Data
		{
			get { return _Data; }
			set { _Data = value; }
		}

		/// <summary>
		/// Reads the format and a U32 length, then checks that Length more bytes follow at the
		/// absolute offset idx + 5 before copying them. Returns 5 + Length. For example, {1, 3, 0,
		/// 0, 0, 7, 7} claims 3 data bytes but holds only 2, so it throws.
		/// </summary>
		internal override int PacketDecode (byte[] data, int idx)
		{
			PacketDecoder Packet = new PacketDecoder ();

			if (!Packet.SetData (data, idx, 1 + 4))
				throw new CXException ("MemoryReadResponse.PacketDecode: Invalid packet data length.");

			if (Packet.Extract_U8 () != 1)
				throw new CXException ("MemoryReadResponse.PacketDecode: Unsupported packet format.");

			int Length = (int)Packet.Extract_U32 ();
			if (!Packet.SetData (data, idx + 1 + 4, Length))
				throw new CXException ("MemoryReadResponse.PacketDecode: Invalid packet data length.");

			_Data = Packet.Extract_U8Array (Length);

			return 1 + 4 + Length;
		}

		internal override byte[] PacketEncode ()
		{
			throw new CXException ("MemoryReadResponse.PacketEncode: Packet encoding not supported.");
		}
	}

	public class LoginCommand : CommandBase
	{
		public enum LoginUser { Factory }

		private LoginUser _UserID = LoginUser.Factory;
		private String _Password = "";

		public LoginUser UserID
		{
			get { return _UserID; }
			set { _UserID = value; }
		}
		public String Password
		{
			get { return _Password; }
			set { _Password = value; }
		}

		internal override int PacketDecode (byte[] data, int idx)
		{
			throw new CXException ("LoginCommand.PacketDecode: Packet decoding not supported.");
		}

		/// <summary>
		/// Thirty-four bytes: format, the user as one byte, and the password's UTF-8 bytes
		/// zero-padded or cut to 32. A receiver that stops at the first zero byte therefore sees at
		/// most 32 bytes.
		/// </summary>
		internal override byte[] PacketEncode ()
		{
			PacketEncoder Packet = new PacketEncoder ();

			Packet.Add ((byte)1);
			Packet.Add ((byte)_UserID);
			Packet.Add (_Password, 32);

			return Packet.ToArray ();
		}
	}

	public class PasswordCommand : CommandBase
	{
		public enum PasswordUserID { Factory }

		private PasswordUserID _UserID = PasswordUserID.Factory;
		private String _Password = "";

		public PasswordUserID UserID
		{
			get { return _UserID; }
			set { _UserID = value; }
		}
		public String Password
		{
			get { return _Password; }
			set { _Password = value; }
		}

		internal override int PacketDecode (byte[] data, int idx)
		{
			throw new CXException ("PasswordCommand.PacketDecode: Packet decoding not supported.");
		}

		/// <summary>
		/// Same layout as LoginCommand, so a new password is cut to 32 UTF-8 bytes in the same way.
		/// </summary>
		internal override byte[] PacketEncode ()
		{
			PacketEncoder Packet = new PacketEncoder ();

			Packet.Add ((byte)1);
			Packet.Add ((byte)_UserID);
			Packet.Add (_Password, 32);

			return Packet.ToArray ();
		}
	}

	// The manufacture info the device reports back in TestProcNumberResponse, encoded the same
	// way to set it.
	public class ManufactureInfo : CXFactory.TestProcNumberResponse
	{
		/// <summary>
		/// Seventy-three bytes: format, PartNumber in 32 bytes, Version and ID as U32, and Model in
		/// 32 bytes. Decoding is the inherited TestProcNumberResponse one.
		/// </summary>
		internal override byte[] PacketEncode ()
		{
			PacketEncoder Packet = new PacketEncoder ();

			Packet.Add ((byte)1);
			Packet.Add (PartNumber, 32);
			Packet.Add ((UInt32)Version);
			Packet.Add ((UInt32)ID);
			Packet.Add (Model, 32);

			return Packet.ToArray ();
		}
	}
}
