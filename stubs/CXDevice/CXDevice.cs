// The stand-in device, not the real one: this machine has neither the USB driver nor the sensor
// device, so this small console program plays the device on a Unix-domain socket, the link that
// the library's CXWinUsb opens. It keeps flash, EEPROM, calibration store and regions in memory.
// Usage: dotnet run --project stubs/CXDevice -- PATH PASSWORD
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;

public class CXDevice
{
	private Socket _Listener;
	private String _Password;
	private byte[] _Flash = new byte[1 << 20];
	private byte[] _EEProm = new byte[1 << 16];
	private byte[] _Calibration = new byte[1 << 16];
	private Dictionary<UInt32, byte[]> _Regions = new Dictionary<UInt32, byte[]> ();
	// The block last written to each region: its length and CRC16.
	private Dictionary<byte[], (int Length, UInt16 CRC)> _Blocks = new Dictionary<byte[], (int, UInt16)> ();
	private byte[] _DeviceInfo = new byte[0];
	private byte[] _ManufactureInfo = new byte[73];
	private bool _EEPromProtected = false;
	private bool _FlashConfigured = false;

	static void Main (String[] Args)
	{
		new CXDevice (Args[0], Args[1]).Run ();
	}

	public CXDevice (String Path, String Password)
	{
		_Password = Password;
		_ManufactureInfo[0] = 1;
		Array.Fill (_Flash, (byte)0xFF);

		File.Delete (Path);
		_Listener = new Socket (AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
		_Listener.Bind (new UnixDomainSocketEndPoint (Path));
		_Listener.Listen (8);
	}

	// Answers every connection, each on its own thread, until the program is stopped.
	public void Run ()
	{
		while (true) {
			Socket Client = _Listener.Accept ();
			new Thread (() => Serve (Client)) { IsBackground = true }.Start ();
		}
	}

	void Serve (Socket Client)
	{
		using NetworkStream Stream = new NetworkStream (Client, true);
		BinaryReader In = new BinaryReader (Stream);
		BinaryWriter Out = new BinaryWriter (Stream);

		try {
			while (true) {
				UInt16 Code = In.ReadUInt16 ();
				byte[] Payload = In.ReadBytes (In.ReadInt32 ());
				lock (this)
					Send (Out, Code, Answer (Code, Payload, Out));
			}
		} catch (IOException) {
			// The link closed
		}
	}

	static void Send (BinaryWriter Out, UInt16 Code, byte[] Payload)
	{
		Out.Write (Code);
		Out.Write (Payload.Length);
		Out.Write (Payload);
		Out.Flush ();
	}

	byte[] Answer (UInt16 Code, byte[] Payload, BinaryWriter Out)
	{
		BinaryReader Command = new BinaryReader (new MemoryStream (Payload));
		// Past the format version byte
		Command.BaseStream.Position = 1;

		switch (Code) {
		case 0x01:
			return Result (Password (Command) == _Password);
		case 0x02:
			_Password = Password (Command);
			return Result (true);
		case 0x04:
			return Payload;
		case 0x06:
			return _ManufactureInfo;
		case 0x07:
			if (Command.ReadByte () != 0)
				return Result (_FlashConfigured);
			_FlashConfigured = true;
			return Result (true);
		case 0x08:
			return Read (_Flash, Command);
		case 0x09:
			return Result (Write (_Flash, Command));
		case 0x0A:
			Progress (Out);
			Array.Fill (_Flash, (byte)0xFF);
			return Result (true);
		case 0x0B:
			bool Enable = Command.ReadByte () != 0;
			if (Command.ReadByte () != 0)
				return Result (_EEPromProtected);
			_EEPromProtected = Enable;
			return Result (true);
		case 0x0C:
			return Read (_EEProm, Command);
		case 0x0D:
			return Result (!_EEPromProtected && Write (_EEProm, Command));
		case 0x0E:
			return Read (Region (Command), Command);
		case 0x0F:
			return Result (Write (Region (Command), Command));
		case 0x10: {
			byte[] Memory = Region (Command);
			return Result (_Blocks.TryGetValue (Memory, out var Block) &&
			               CRC16 (Memory, Block.Length) == Block.CRC);
		}
		case 0x11: {
			byte[] Memory = Region (Command);
			int Length = _Blocks.TryGetValue (Memory, out var Block) ? Block.Length : 0;
			return Data (Memory[..Length]);
		}
		case 0x12: {
			byte[] Memory = Region (Command);
			byte[] Block = Command.ReadBytes (Command.ReadInt32 ());
			if (Block.Length > Memory.Length)
				return Result (false);
			Block.CopyTo (Memory, 0);
			_Blocks[Memory] = (Block.Length, CRC16 (Block, Block.Length));
			return Result (true);
		}
		case 0x13:
			_DeviceInfo = Payload;
			return Result (true);
		case 0x14:
			return _DeviceInfo;
		case 0x19:
			return Read (_Calibration, Command);
		case 0x1A:
			return Result (Write (_Calibration, Command));
		case 0x24:
			_ManufactureInfo = Payload;
			return Result (true);
		case 0x26:
		case 0x27:
			Progress (Out);
			return Result (true);
		}
		throw new IOException ("Unknown command " + Code);
	}

	static byte[] Result (bool Value)
	{
		return new byte[] { 1, (byte)(Value ? 1 : 0) };
	}

	static byte[] Data (byte[] Value)
	{
		MemoryStream Packet = new MemoryStream ();
		BinaryWriter Writer = new BinaryWriter (Packet);

		Writer.Write ((byte)1);
		Writer.Write (Value.Length);
		Writer.Write (Value);

		return Packet.ToArray ();
	}

	// Progress reports of 50 and 100 percent
	static void Progress (BinaryWriter Out)
	{
		Send (Out, 0x05, new byte[] { 1, 50 });
		Send (Out, 0x05, new byte[] { 1, 100 });
	}

	// The user byte, then the password in a 32 byte field up to its first zero byte
	static String Password (BinaryReader Command)
	{
		Command.ReadByte ();
		return Encoding.UTF8.GetString (Command.ReadBytes (32)).Split ('\0')[0];
	}

	byte[] Region (BinaryReader Command)
	{
		UInt32 Number = Command.ReadUInt32 ();

		if (!_Regions.ContainsKey (Number))
			_Regions[Number] = new byte[1 << 16];

		return _Regions[Number];
	}

	// Address and count; nothing when past the end
	static byte[] Read (byte[] Memory, BinaryReader Command)
	{
		long Address = Command.ReadUInt32 ();
		long Count = Command.ReadUInt32 ();

		if (Address + Count > Memory.Length)
			return Data (new byte[0]);

		return Data (Memory[(int)Address..(int)(Address + Count)]);
	}

	// Address, length and data; false when past the end
	static bool Write (byte[] Memory, BinaryReader Command)
	{
		long Address = Command.ReadUInt32 ();
		byte[] Value = Command.ReadBytes (Command.ReadInt32 ());

		if (Address + Value.Length > Memory.Length)
			return false;

		Value.CopyTo (Memory, Address);
		return true;
	}

	// CRC-16/CCITT-FALSE over the first Length bytes
	static UInt16 CRC16 (byte[] Value, int Length)
	{
		int CRC = 0xFFFF;

		for (int i = 0; i < Length; i++) {
			CRC ^= Value[i] << 8;
			for (int Bit = 0; Bit < 8; Bit++)
				CRC = (CRC & 0x8000) != 0 ? (CRC << 1) ^ 0x1021 : CRC << 1;
		}

		return (UInt16)CRC;
	}
}
