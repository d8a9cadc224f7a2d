/*
 * Adds factory-level operations to a device communication base: calibration checking and
 * conversion, raw connection and device listing, factory login and password, self tests, and reads
 * and writes of flash, EEPROM, calibration storage and numbered regions. Most operations build a
 * small command object, send it with a 16-bit command code through the inherited SendCommand, and
 * decode the reply into a BoolResponse, a MemoryReadResponse or one of the nested response types.
 * Each nested command's PacketEncode starts with a version byte of 1. Writes longer than 8192
 * bytes are split into 8192-byte chunks at successive addresses and stop at the first failed
 * chunk. Long reads are put together the same way and report progress as a fraction.
 * SetCalibration wraps the text in a marker, a length and a CRC, writes it, then reads it back and
 * compares it byte by byte.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Dormelia.Utils;
using Dormelia.WinUSB;

namespace Dormelia.CX
{
	public class CXFactory : CXCom
	{
		/// <summary>
		/// Parses into a throwaway DeviceCalibration and returns only the parse result; nothing is
		/// sent to the device and the parsed values are discarded.
		/// </summary>
		public bool ValidateCalibration (String calstr)
		{
			DeviceCalibration cal = new DeviceCalibration ();

			// Parse given calibration
			return cal.ParseCalibration (calstr);
		}

		/// <summary>
		/// Converts one reading with a calibration string entirely on the host, so no device
		/// connection is needed.
		/// </summary>
		public Sample CalibrateSample (String calstr, double X, double Y, double Z, double Temp)
		{
			DeviceCalibration cal = new DeviceCalibration ();
			RawSample rSample = new RawSample ();

			// Set up data in sample object
			rSample._AccelerationValid = true;
			// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4
			// before the cast to a 16-bit unsigned count.
			rSample._Acceleration_X = (UInt16)Math.Round (X);
			rSample._Acceleration_Y = (UInt16)Math.Round (Y);
			rSample._Acceleration_Z = (UInt16)Math.Round (Z);
			rSample._TemperatureValid = true;
			rSample._Temperature = Temp;

			// Parse calibration
			cal.ParseCalibration (calstr);
			return cal.CalibrateSample (rSample);
		}

		/// <summary>
		/// Hands the path straight to the inherited DeviceConnect.
		/// </summary>
		public void RawConnect (String DevicePath)
		{
			DeviceConnect (DevicePath);
		}

		/// <summary>
		/// A static call that uses no state of this instance, so it works before any connection is
		/// opened.
		/// </summary>
		public List<String> ListRawDevices ()
		{
			return CXWinUsb.ListDevices ();
		}

		/// <summary>
		/// Logs in under the Factory user ID; the string argument names the operation for Login
		/// alongside the command.
		/// </summary>
		public LoginStatus LoginCore (String Password)
		{
			LoginCommand Command = new LoginCommand ();

			Command.UserID = LoginCommand.LoginUser.Factory;
			Command.Password = Password;

			return Login (Command, "LoginCore");
		}

		/// <summary>
		/// Sets the password of the Factory user ID through the inherited SetPassword and returns
		/// its boolean result.
		/// </summary>
		public bool PasswordCore (String Password)
		{
			PasswordCommand Command = new PasswordCommand ();

			Command.UserID = PasswordCommand.PasswordUserID.Factory;
			Command.Password = Password;

			return SetPassword (Command, "PasswordCore");
		}

		/// <summary>
		/// Overload without progress reporting: passes a null callback and a null context.
		/// </summary>
		public bool FlashTest ()
		{
			return FlashTest (null, null);
		}

		const ushort CMD_FLASHTEST = 0x26;

		/// <summary>
		/// Sends a request with no payload; the raw reply bytes returned by SendCommand are decoded
		/// from offset 0 into a BoolResponse. This form of SendCommand takes a progress callback,
		/// unlike the generic form used by most other methods.
		/// </summary>
		public bool FlashTest (DeviceProgress ProgressCB, Object Context)
		{
			BoolResponse Response = new BoolResponse ();

			Response.PacketDecode (SendCommand (CMD_FLASHTEST, null, "FlashTest",
			                                    ProgressCB, Context), 0);

			return Response.Result;
		}

		/// <summary>
		/// Data must not be null, because its Length is read first. For example, 20000 bytes at
		/// 0x1000 go out as 8192 bytes at 0x1000, 8192 at 0x3000 and 3616 at 0x5000. If a later
		/// chunk fails, false is returned and the earlier chunks stay written.
		/// </summary>
		public bool RegionWrite (UInt32 Region, UInt32 Address, byte[] Data)
		{
			const int MaxWriteLength = 8192;

			// Any length up to and including 8192, an empty array among them, goes out as a single
			// command.
			if (Data.Length <= MaxWriteLength) {
				return RegionWriteChunk (Region, Address, Data);
			} else {
				// For long write, send in allowed size chunks
				for (int i = 0; i < Data.Length; ) {
					// Every chunk is 8192 bytes except possibly the last, which holds the
					// remainder.
					byte[] ChunkData = new byte[Math.Min (Data.Length - i, MaxWriteLength)];
					Array.Copy (Data, i, ChunkData, 0, ChunkData.Length);

					if (!RegionWriteChunk (Region, Address, ChunkData))
						return false;

					i += ChunkData.Length;
					// Moving the address by the chunk length places each chunk directly after the
					// previous one in the region.
					Address += (UInt32)ChunkData.Length;
				}
				return true;
			}
		}

		const ushort CMD_REGIONWRITE = 0x0F;

		/// <summary>
		/// A request-only payload: it is encoded and sent, and its PacketDecode always throws.
		/// </summary>
		internal class RegionWriteCommand : CommandBase
		{
			private UInt32 _Region = 0;
			private UInt32 _Address = 0;
			private byte[] _Data = new byte[0];

			public UInt32 Region
			{
				get { return _Region; }
				set { _Region = value; }
			}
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

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("Region      = {0}\n", _Region);
				Str.AppendFormat("Address     = {0}\n", _Address);
				Str.AppendFormat("Data.Length = {0}\n", _Data.Length);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("RegionWriteCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				// Layout: version byte 1, then region, address and data length, each as a UInt32,
				// then the data bytes themselves.
				Packet.Add((byte)1);
				Packet.Add(_Region);
				Packet.Add(_Address);
				Packet.Add((UInt32)_Data.Length);
				Packet.Add(_Data);

				return Packet.ToArray();
			}
		}

		/// <summary>
		/// Sends exactly one command and does no size check, so RegionWrite, its only caller here,
		/// must keep Data at 8192 bytes or fewer.
		/// </summary>
		bool RegionWriteChunk (UInt32 Region, UInt32 Address, byte[] Data)
		{
			RegionWriteCommand Command = new RegionWriteCommand();

			Command.Address = Address;
			Command.Data = Data;
			Command.Region = Region;

			return SendCommand<BoolResponse>(CMD_REGIONWRITE, Command, "RegionWrite",
			                                 false).Result;
		}

		/// <summary>
		/// Overload without progress reporting, passing a null callback and context.
		/// </summary>
		public bool EEPromTest()
		{
			return EEPromTest(null, null);
		}

		const ushort CMD_EEPROMTEST = 0x27;

		/// <summary>
		/// The same pattern as FlashTest, using the EEPROM test code 0x27.
		/// </summary>
		public bool EEPromTest (DeviceProgress ProgressCB, Object Context)
		{
			BoolResponse Response = new BoolResponse();

			Response.PacketDecode(SendCommand(CMD_EEPROMTEST, null, "EEPromTest",
			                                  ProgressCB, Context), 0);

			return Response.Result;
		}

		const ushort CMD_FLASHERASE = 0x0A;

		/// <summary>
		/// Sends an empty byte array as the payload and forwards the progress callback and context,
		/// so the caller can observe progress.
		/// </summary>
		public bool FlashErase(DeviceProgress ProgressCB, object Context)
		{
			BoolResponse Response = new BoolResponse();

			Response.PacketDecode(SendCommand(CMD_FLASHERASE, new byte[0], 
			                                  "FlashWrite",
			                                  ProgressCB, Context), 0);

			return Response.Result;
		}

		const ushort CMD_SETMANUFACTUREINFO = 0x24;

		/// <summary>
		/// ManufactureInfo is the payload itself and is encoded by its own PacketEncode.
		/// </summary>
		public bool SetManufactureInfo (ManufactureInfo Info)
		{
			return SendCommand<BoolResponse>(CMD_SETMANUFACTUREINFO, Info,
			                                 "SetManufactureInfo", false).Result;
		}

		/// <summary>
		/// Uses the same 8192-byte chunking and address stepping as RegionWrite, but without a
		/// region; each chunk is encoded as a MemoryWriteCommand.
		/// </summary>
		public bool FlashWrite (UInt32 Address, byte[] Data)
		{
			const int MaxWriteLength = 8192;

			if (Data.Length <= MaxWriteLength) {
				return FlashWriteChunk (Address, Data);
			} else {
				// For long write, send in allowed size chunks
				for (int i = 0; i < Data.Length; ) {
					byte[] ChunkData = new byte[Math.Min (Data.Length - i, MaxWriteLength)];
					Array.Copy (Data, i, ChunkData, 0, ChunkData.Length);

					if (!FlashWriteChunk (Address, ChunkData))
						return false;

					i += ChunkData.Length;
					Address += (UInt32)ChunkData.Length;
				}
				return true;
			}
		}

		const ushort CMD_FLASHWRITE = 0x09;

		/// <summary>
		/// Sends one chunk with the flash write code; FlashWrite keeps chunks within the limit.
		/// </summary>
		bool FlashWriteChunk (UInt32 Address, byte[] Data)
		{
			MemoryWriteCommand Command = new MemoryWriteCommand();

			Command.Address = Address;
			Command.Data = Data;

			return SendCommand<BoolResponse>(CMD_FLASHWRITE, Command, "FlashWrite",
			                                 false).Result;
		}

		/// <summary>
		/// Carries one string, sent as version byte 1 followed by the string in a fixed 32-byte
		/// field.
		/// </summary>
		public class TestProcNumberCommand : CommandBase
		{
			private String _ProcNumber = "";

			public String ProcNumber
			{
				get { return _ProcNumber; }
				set { _ProcNumber = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("ProcNumber = {0}\n", _ProcNumber);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("TestProcNumberCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add(_ProcNumber, 32);

				return Packet.ToArray();
			}
		}

		/// <summary>
		/// Decodes a fixed 73-byte reply: version byte, a 32-byte part number, two UInt32 values
		/// and a 32-byte model string.
		/// </summary>
		public class TestProcNumberResponse : CommandBase
		{
			private String _PartNumber = "";
			private int    _Version    = 0;
			private int    _ID         = 0;
			private String _Model      = "";

			public String PartNumber
			{
				get { return _PartNumber; }
				set { _PartNumber = value; }
			}
			public int Version
			{
				get { return _Version; }
				set { _Version = value; }
			}
			public int ID
			{
				get { return _ID; }
				set { _ID = value; }
			}
			public String Model
			{
				get { return _Model; }
				set { _Model = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("PartNumber = {0}\n", _PartNumber);
				Str.AppendFormat("Version    = {0}\n", _Version);
				Str.AppendFormat("ID         = {0}\n", _ID);
				Str.AppendFormat("Model      = {0}\n", _Model);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				PacketDecoder Packet = new PacketDecoder();

				// A false result from SetData is treated as a length mismatch, and CXException is
				// raised before any field is read.
				if (!Packet.SetData (data, idx, 1 + 32 + 4 + 4 + 32))
					throw new CXException("TestProcNumberResponse.PacketDecode: " +
					                      "Invalid packet data length.");

				// Extract version and check for valid value
				byte version = Packet.Extract_U8();
				// A version other than 1 is rejected before any field is assigned, so the fields
				// keep their previous values.
				if (version != 1)
					throw new CXException("TestProcNumberResponse.PacketDecode: " +
					                      "Unsupported packet format.");

				// Retrieve response data
				_PartNumber = Packet.Extract_String (32);
				// The explicit uint-to-int casts wrap in an unchecked context, so 0xFFFFFFFF
				// becomes -1.
				_Version    = (int)Packet.Extract_U32();
				_ID         = (int)Packet.Extract_U32();
				_Model      = Packet.Extract_String (32);

				// Returns the 73 bytes consumed, so a caller decoding a larger buffer can move
				// past this record.
				return 1 + 32 + 4 + 4 + 32;
			}

			internal override byte[] PacketEncode()
			{
				throw new CXException
					("TestProcNumberResponse.PacketEncode: Packet encoding not supported.");
			}
		}

		const ushort CMD_TESTPROCNUMBER = 0x06;

		/// <summary>
		/// Returns the decoded response object, whose properties hold the device's answer for the
		/// given processor number.
		/// </summary>
		public TestProcNumberResponse TestProcNumber (String ProcNumber)
		{
			TestProcNumberCommand Command = new TestProcNumberCommand();
			Command.ProcNumber = ProcNumber;

			return SendCommand<TestProcNumberResponse>(CMD_TESTPROCNUMBER, Command,
			                                            "TestProcNumber", false);
		}

		/// <summary>
		/// The same chunking as FlashWrite, sent with the EEPROM write code 0x0D.
		/// </summary>
		public bool EEPromWrite (UInt32 Address, byte[] Data)
		{
			const int MaxWriteLength = 8192;

			if (Data.Length <= MaxWriteLength) {
				return EEPromWriteChunk (Address, Data);
			} else {
				// For long write, send in allowed size chunks
				for (int i = 0; i < Data.Length; ) {
					byte[] ChunkData = new byte[Math.Min (Data.Length - i, MaxWriteLength)];
					Array.Copy (Data, i, ChunkData, 0, ChunkData.Length);

					if (!EEPromWriteChunk (Address, ChunkData))
						return false;

					i += ChunkData.Length;
					Address += (UInt32)ChunkData.Length;
				}
				return true;
			}
		}

		const ushort CMD_EEPROMWRITE = 0x0D;

		/// <summary>
		/// Sends one chunk of at most 8192 bytes, as guaranteed by EEPromWrite.
		/// </summary>
		bool EEPromWriteChunk (UInt32 Address, byte[] Data)
		{
			MemoryWriteCommand Command = new MemoryWriteCommand();

			Command.Address = Address;
			Command.Data = Data;

			return SendCommand<BoolResponse>(CMD_EEPROMWRITE, Command, "EEPromWrite",
			                                 false).Result;
		}

		/// <summary>
		/// Encoded as version byte 1 followed by the two flags. Enable defaults to true and
		/// VerifyOnly to false, and both flags are always sent.
		/// </summary>
		internal class EEPromProtectionCommand : CommandBase
		{
			private bool _Enable = true;
			private bool _VerifyOnly = false;

			public bool Enable
			{
				get { return _Enable; }
				set { _Enable = value; }
			}
			public bool VerifyOnly
			{
				get { return _VerifyOnly; }
				set { _VerifyOnly = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("Enable     = {0}\n", _Enable);
				Str.AppendFormat("VerifyOnly = {0}\n", _VerifyOnly);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("EEPromProtectionCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add(_Enable);
				Packet.Add(_VerifyOnly);

				return Packet.ToArray();
			}
		}

		const ushort CMD_EEPROMPROTECTION = 0x0B;

		/// <summary>
		/// Only VerifyOnly is set, so Enable stays at its default of true and the packet carries
		/// both flags set.
		/// </summary>
		public bool EEPromProtectVerify()
		{
			EEPromProtectionCommand Command = new EEPromProtectionCommand();
			Command.VerifyOnly = true;

			return SendCommand<BoolResponse>(CMD_EEPROMPROTECTION, Command,
			                                 "EEPromProtect", false).Result;
		}

		/// <summary>
		/// VerifyOnly is cleared explicitly so the device receives a real enable or disable request
		/// rather than a check.
		/// </summary>
		public bool EEPromProtect (bool Enable)
		{
			EEPromProtectionCommand Command = new EEPromProtectionCommand();
			Command.Enable = Enable;
			Command.VerifyOnly = false;

			return SendCommand<BoolResponse>(CMD_EEPROMPROTECTION, Command,
			                                 "EEPromProtect", false).Result;
		}

		/// <summary>
		/// Carries one flag after the version byte; VerifyOnly defaults to true when it is not set.
		/// </summary>
		internal class FlashConfigureVerifyCommand : CommandBase
		{
			private bool _VerifyOnly = true;

			public bool VerifyOnly
			{
				get { return _VerifyOnly; }
				set { _VerifyOnly = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("VerifyOnly = {0}\n", _VerifyOnly);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("FlashConfigureVerifyCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add(_VerifyOnly);

				return Packet.ToArray();
			}
		}

		/// <summary>
		/// CMD_FLASHCONFIGURATION is declared further down; C# constants can be used anywhere in
		/// the class regardless of declaration order.
		/// </summary>
		public bool FlashConfigureVerify (bool VerifyOnly)
		{
			FlashConfigureVerifyCommand Command = new FlashConfigureVerifyCommand();
			Command.VerifyOnly = VerifyOnly;

			return SendCommand<BoolResponse>(CMD_FLASHCONFIGURATION, Command,
			                                 "FlashConfigureVerify", false).Result;
		}

		const ushort CMD_FLASHCONFIGURATION = 0x07;

		/// <summary>
		/// Serves as both request and reply, because it supports encoding and decoding. Its 9-byte
		/// layout is version 1, a zero byte, U8, U16 and U32.
		/// </summary>
		public class TestCommandData : CommandBase
		{
			byte _U8 = 0;
			UInt16 _U16 = 0;
			UInt32 _U32 = 0;

			public byte U8 {
				get { return _U8; }
				set { _U8 = value; }
			}
			public UInt16 U16 {
				get { return _U16; }
				set { _U16 = value; }
			}
			public UInt32 U32 {
				get { return _U32; }
				set { _U32 = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("U8  = {0:X2}\n", _U8);
				Str.AppendFormat("U16 = {0:X4}\n", _U16);
				Str.AppendFormat("U32 = {0:X8}\n", _U32);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				PacketDecoder Packet = new PacketDecoder();

				if (!Packet.SetData (data, idx, 1 + 1 + 1 + 2 + 4))
					throw new CXException("TestCommandData.PacketDecode: " +
					                      "Invalid packet data length.");

				// Extract version and check for valid value
				byte version = Packet.Extract_U8();
				if (version != 1)
					throw new CXException("TestCommandData.PacketDecode: " +
					                      "Unsupported packet format.");

				// Retrieve response data
				Packet.Extract_U8();
				_U8 = Packet.Extract_U8();
				_U16 = Packet.Extract_U16();
				_U32 = Packet.Extract_U32();

				// 9 is 1 + 1 + 1 + 2 + 4, the version, padding, U8, U16 and U32 widths.
				return 9;  // return total size of fields in this packet
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add((byte)0);
				Packet.Add(_U8);
				Packet.Add(_U16);
				Packet.Add(_U32);

				return Packet.ToArray();
			}
		}

		const ushort CMD_TEST = 0x04;

		/// <summary>
		/// Sends Data and returns a freshly decoded object of the same type, so the returned values
		/// can be compared with the ones sent.
		/// </summary>
		public TestCommandData TestCommand (TestCommandData Data)
		{
			return SendCommand<TestCommandData>(CMD_TEST, Data, "TestCommand", false);
		}

		/// <summary>
		/// Makes the base implementation public; the base qualifier is required, because an
		/// unqualified call to the same name would call this method again and recurse without end.
		/// </summary>
		public String GetCalibration()
		{
			return base.GetCalibration();
		}

		/// <summary>
		/// Builds the stored image in three layers. First the string is encoded. Then that is
		/// wrapped as a UInt16 marker 0xBEEF, a UInt32 length and the encoded string. Finally a
		/// CRC16 of that wrapper is placed in front. For a 100-byte encoded string, the wrapper is
		/// 2 + 4 + 100 = 106 bytes, and the CRC covers all 106.
		/// </summary>
		public bool SetCalibration (String Calibration)
		{
			PacketEncoder Packet = new PacketEncoder();

			Packet.Add(Calibration);

			byte[] CalData = Packet.ToArray();

			Packet = new PacketEncoder();

			Packet.Add((UInt16)0xBEEF);
			Packet.Add((UInt32)CalData.Length);
			Packet.Add(CalData);

			CalData = Packet.ToArray();

			Packet = new PacketEncoder();

			// The CRC is computed over the marker, length and text only, so it does not cover
			// itself.
			Packet.Add(CRC16.ComputeCRC16(CalData, 0));
			Packet.Add(CalData);

			CalData = Packet.ToArray();

			// The image is always written from address 0 of the calibration storage, replacing
			// what was at the start.
			if (!CalibrationWrite(0, CalData))
				return false;

			// Read back calibration data
			byte[] WriteData = CalibrationRead(0, (uint)CalData.Length);
			if (WriteData.Length != CalData.Length)
				return false;

			// The first differing byte returns false; the data written to the device is left in
			// place.
			for (int i = 0; i < WriteData.Length; i++)
				if (CalData[i] != WriteData[i])
					return false;

			return true;
		}

		/// <summary>
		/// The same 8192-byte chunking as the other writes, addressed within calibration storage.
		/// </summary>
		internal bool CalibrationWrite (UInt32 Address, byte[] Data)
		{
			const int MaxWriteLength = 8192;

			if (Data.Length <= MaxWriteLength) {
				return CalibrationWriteChunk (Address, Data);
			} else {
				// For long write, send in allowed size chunks
				for (int i = 0; i < Data.Length; ) {
					byte[] ChunkData = new byte[Math.Min (Data.Length - i, MaxWriteLength)];
					Array.Copy (Data, i, ChunkData, 0, ChunkData.Length);

					if (!CalibrationWriteChunk (Address, ChunkData))
						return false;

					i += ChunkData.Length;
					Address += (UInt32)ChunkData.Length;
				}
				return true;
			}
		}

		const ushort CMD_SETCALIBRATION = 0x1A;

		/// <summary>
		/// Sends one calibration chunk with code 0x1A, encoded as a MemoryWriteCommand.
		/// </summary>
		bool CalibrationWriteChunk (UInt32 Address, byte[] Data)
		{
			MemoryWriteCommand Command = new MemoryWriteCommand();

			Command.Address = Address;
			Command.Data = Data;

			return SendCommand<BoolResponse>(CMD_SETCALIBRATION, Command, "CalibrationWrite",
			                                 false).Result;
		}

		/// <summary>
		/// Requests a whole region by number alone, with no address or count, and returns the Data
		/// of the MemoryReadResponse.
		/// </summary>
		public byte[] RegionBlockRead (UInt32 Region)
		{
			RegionBlockReadCommand Command = new RegionBlockReadCommand();

			Command.Region = Region;

			return SendCommand<MemoryReadResponse>(CMD_REGIONBLOCKREAD, Command,
			                                       "RegionBlockRead", false).Data;
		}

		/// <summary>
		/// DeviceInfo serves as the payload; its PacketEncode throws CXException if the MAC address
		/// is not exactly 6 bytes.
		/// </summary>
		public bool SetDeviceInfo (DeviceInfo Info)
		{
			return SendCommand<BoolResponse>(CMD_SETDEVICEINFO, Info,
			                                 "SetDeviceInfo", false).Result;
		}

		/// <summary>
		/// A reply without payload leaves Valid false, so the caller receives null instead of an
		/// object with empty fields.
		/// </summary>
		public DeviceInfo GetDeviceInfo ()
		{
			DeviceInfo Response = SendCommand<DeviceInfo> (CMD_GETDEVICEINFO, "GetDeviceInfo", false);

			return Response.Valid ? Response : null;
		}

		/// <summary>
		/// Used as both the SetDeviceInfo payload and the GetDeviceInfo reply. Valid is internal
		/// and is set only by PacketDecode.
		/// </summary>
		public class DeviceInfo : CommandBase
		{
			internal Boolean Valid = false;

			public String     ProcNumber   = "";
			public String     SerialNumber = "";
			public byte[]     MACAddress   = new byte[6];

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat ("ProcNumber       = {0}\n", ProcNumber);
				Str.AppendFormat ("SerialNumber     = {0}\n", SerialNumber);

				Str.Append ("MACAddress       = ");
				// Tolerates a null or wrong-length MAC address and otherwise prints
				// colon-separated hex, such as 00:1A:2B:3C:4D:5E.
				if (MACAddress == null || MACAddress.Length != 6)
					Str.Append ("invalid address");
				else
					for (int i = 0; i < MACAddress.Length; i++) {
						if (i != 0)
							Str.Append (":");
						Str.AppendFormat ("{0:X2}", MACAddress [i]);
					}
				Str.Append ("\n");

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				// Check for no data
				if (data.Length - idx <= 0) {
					Valid = false;
					return 0;
				}
					
				PacketDecoder Packet = new PacketDecoder();

				// Expects 56 bytes: version, format, a 32-byte processor number, a 16-byte serial
				// number and a 6-byte MAC.
				if (!Packet.SetData (data, idx, 1 + 1 + 32 + 16 + 6))
					throw new CXException ("DeviceInfo.PacketDecode: " +
						"Invalid packet data length.");

				// Extract version and check for valid value
				byte version = Packet.Extract_U8 ();
				byte format = Packet.Extract_U8 ();
				// Either a version other than 1 or a format other than 0 rejects the packet.
				if (version != 1 || format != 0)
					throw new CXException ("DeviceInfo.PacketDecode: " +
						"Unsupported packet format.");

				// Retrieve response data
				ProcNumber   = Packet.Extract_String (32);
				SerialNumber = Packet.Extract_String (16);
				MACAddress   = Packet.Extract_U8Array (6);
				// Valid is set only after every field has been extracted, so a throw midway leaves
				// it false.
				Valid = true;

				return 1 + 1 + 32 + 16 + 6;
			}

			internal override byte[] PacketEncode()
			{
				// The MAC field is written raw with no width of its own, so only an array of
				// exactly 6 bytes fills the field that decoding expects.
				if (MACAddress == null || MACAddress.Length != 6)
					throw new CXException ("DeviceInfo.PacketEncode: Invalid MAC Address.");

				PacketEncoder Packet = new PacketEncoder ();

				Packet.Add ((byte)1);
				Packet.Add ((byte)0);
				Packet.Add (ProcNumber, 32);
				Packet.Add (SerialNumber, 16);
				Packet.Add (MACAddress);

				return Packet.ToArray();
			}
		}

		const ushort CMD_SETDEVICEINFO = 0x13;
		const ushort CMD_GETDEVICEINFO = 0x14;

		/// <summary>
		/// Request-only, encoded as version 1 followed by the region, address and count, each as a
		/// UInt32.
		/// </summary>
		internal class RegionReadCommand : CommandBase
		{
			private UInt32 _Region = 0;
			private UInt32 _Address = 0;
			private UInt32 _Count = 0;

			public UInt32 Region
			{
				get { return _Region; }
				set { _Region = value; }
			}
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

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("Region  = {0}\n", _Region);
				Str.AppendFormat("Address = {0}\n", _Address);
				Str.AppendFormat("Count   = {0}\n", _Count);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("RegionReadCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add(_Region);
				Packet.Add(_Address);
				Packet.Add(_Count);

				return Packet.ToArray();
			}
		}

		const ushort CMD_FLASHREAD         = 0x08;
		const ushort CMD_REGIONREAD        = 0x0E;

		/// <summary>
		/// Carries only a region number after the version byte; RegionBlockRead and RegionBlockCRC
		/// both use it, with different command codes.
		/// </summary>
		internal class RegionBlockReadCommand : CommandBase
		{
			private uint _Region = 0;

			public UInt32 Region
			{
				get { return _Region; }
				set { _Region = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("Region = {0}\n", _Region);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("RegionBlockCRCCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add(_Region);

				return Packet.ToArray();
			}
		}

		const ushort CMD_REGIONBLOCKCRC    = 0x10;

		const ushort CMD_EEPROMREAD        = 0x0C;

		/// <summary>
		/// Encoded as version 1, region, UInt32 data length and the data itself, with no chunking.
		/// </summary>
		internal class RegionBlockWriteCommand : CommandBase
		{
			private uint _Region = 0;
			private byte[] _Data = new byte[0];

			public uint Region
			{
				get { return _Region; }
				set { _Region = value; }
			}
			public byte[] Data
			{
				get { return _Data; }
				set { _Data = value; }
			}

			public override String ToString() {
				StringBuilder Str = new StringBuilder();

				Str.AppendFormat("Region      = {0}\n", _Region);
				Str.AppendFormat("Data.Length = {0}\n", _Data.Length);

				return Str.ToString();
			}

			internal override int PacketDecode (byte[] data, int idx)
			{
				throw new CXException
					("RegionBlockWriteCommand.PacketDecode: Packet decoding not supported.");
			}

			internal override byte[] PacketEncode()
			{
				PacketEncoder Packet = new PacketEncoder();

				Packet.Add((byte)1);
				Packet.Add(_Region);
				Packet.Add((UInt32)_Data.Length);
				Packet.Add(_Data);

				return Packet.ToArray();
			}
		}

		public byte[] FlashRead (UInt32 Address, UInt32 Count)
		{
			return FlashRead (Address, Count, null, null);
		}

		/// <summary>
		/// Counts up to 8192 return one chunk directly, without calling the progress callback. For
		/// 20000 bytes, the requests are 8192, 8192 and 3616, and the progress calls are 0.4096,
		/// 0.8192 and 1.0.
		/// </summary>
		public byte[] FlashRead (UInt32 Address, UInt32 Count, 
		                         DeviceProgress ProgressCB, Object Context)
		{
			const uint MaxReadLength = 8192;

			if (Count <= MaxReadLength) {
				return FlashReadChunk (Address, Count);
			} else {
				// For long reads, request data in 8K byte chunks
				byte[] ReadData = new byte[Count];

				// The long counter makes Count - i a long, so the Math.Min comparison with the
				// limit cannot underflow an unsigned value.
				for (long i = 0; i < Count; ) {
					byte[] TmpData = FlashReadChunk(Address, 
					        (UInt32)Math.Min(Count - i, MaxReadLength));

					// An empty chunk abandons the whole read and returns an empty array rather
					// than partial data; it also ends the loop, which would otherwise never
					// advance.
					if (TmpData.Length == 0)
						return new byte[0];
					// Only the bytes actually received advance i and Address, so a short chunk
					// causes the remainder to be requested from the next address.
					Array.Copy (TmpData, 0, ReadData, i, TmpData.Length);

					i += TmpData.Length;
					Address += (UInt32)TmpData.Length;

					if (ProgressCB != null)
						ProgressCB((double)i / Count, Context);
				}

				return ReadData;
			}
		}

		/// <summary>
		/// Sends one MemoryReadCommand with the flash read code and returns the Data of the reply.
		/// </summary>
		private byte[] FlashReadChunk (UInt32 Address, UInt32 Count)
		{
			MemoryReadCommand Request = new MemoryReadCommand();

			Request.Address = Address;
			Request.Count = Count;

			return SendCommand<MemoryReadResponse>(CMD_FLASHREAD, Request, "FlashRead",
			                                       false).Data;
		}

		public byte[] RegionRead(UInt32 Region, UInt32 Address, UInt32 Count)
		{
			return RegionRead (Region, Address, Count, null, null);
		}

		/// <summary>
		/// The same chunked loop as FlashRead, with the region number repeated in every request.
		/// </summary>
		public byte[] RegionRead (UInt32 Region, UInt32 Address, UInt32 Count,
		                          DeviceProgress ProgressCB, Object Context)
		{
			const uint MaxReadLength = 8192;

			if (Count <= MaxReadLength) {
				return RegionReadChunk (Region, Address, Count);
			} else {
				// For long reads, request data in 8K byte chunks
				byte[] ReadData = new byte[Count];

				for (long i = 0; i < Count; ) {
					byte[] TmpData = RegionReadChunk(Region, Address, 
						(UInt32)Math.Min(Count - i, MaxReadLength));

					if (TmpData.Length == 0)
						return new byte[0];
					Array.Copy (TmpData, 0, ReadData, i, TmpData.Length);

					i += TmpData.Length;
					Address += (UInt32)TmpData.Length;

					if (ProgressCB != null)
						ProgressCB((double)i / Count, Context);
				}

				return ReadData;
			}
		}

		/// <summary>
		/// Sends one RegionReadCommand for up to 8192 bytes and returns the Data of the reply.
		/// </summary>
		private byte[] RegionReadChunk (UInt32 Region, UInt32 Address, UInt32 Count)
		{
			RegionReadCommand Request = new RegionReadCommand();

			Request.Address = Address;
			Request.Count = Count;
			Request.Region = Region;

			return SendCommand<MemoryReadResponse>(CMD_REGIONREAD, Request, "RegionRead",
			                                       false).Data;
		}

		/// <summary>
		/// Sends the region number with the block CRC code and returns the device's boolean reply.
		/// </summary>
		public bool RegionBlockCRC (UInt32 Region)
		{
			RegionBlockReadCommand Command = new RegionBlockReadCommand();

			Command.Region = Region;

			return SendCommand<BoolResponse>(CMD_REGIONBLOCKCRC, Command,
			                                 "RegionBlockCRC", false).Result;
		}

		public byte[] EEPromRead(UInt32 Address, UInt32 Count)
		{
			return EEPromRead (Address, Count, null, null);
		}

		/// <summary>
		/// The same chunking, progress reporting and empty-chunk abort as FlashRead, applied to
		/// EEPROM addresses.
		/// </summary>
		public byte[] EEPromRead (UInt32 Address, UInt32 Count, DeviceProgress ProgressCB, Object Context)
		{
			const uint MaxReadLength = 8192;

			if (Count <= MaxReadLength) {
				return EEPromReadChunk (Address, Count);
			} else {
				// For long reads, request data in 8K byte chunks
				byte[] ReadData = new byte[Count];

				for (long i = 0; i < Count; ) {
					byte[] TmpData = EEPromReadChunk (Address, 
					                                  (UInt32)Math.Min(Count - i, MaxReadLength));

					if (TmpData.Length == 0)
						return new byte[0];
					Array.Copy (TmpData, 0, ReadData, i, TmpData.Length);

					i += TmpData.Length;
					Address += (UInt32)TmpData.Length;

					if (ProgressCB != null)
						ProgressCB((double)i / Count, Context);
				}

				return ReadData;
			}
		}

		/// <summary>
		/// Builds a MemoryReadCommand like FlashReadChunk, but sends it with the EEPROM read code
		/// 0x0C.
		/// </summary>
		private byte[] EEPromReadChunk (UInt32 Address, UInt32 Count)
		{
			MemoryReadCommand Request = new MemoryReadCommand();

			Request.Address = Address;
			Request.Count = Count;

			return SendCommand<MemoryReadResponse>(CMD_EEPROMREAD, Request, "FlashRead",
			                                       false).Data;
		}

		/// <summary>
		/// Sends all of Data in a single command without the 8192-byte split that RegionWrite
		/// applies.
		/// </summary>
		public bool RegionBlockWrite (UInt32 Region, byte[] Data)
		{
			RegionBlockWriteCommand Command = new RegionBlockWriteCommand();
			Command.Region = Region;
			Command.Data = Data;

			return SendCommand<BoolResponse>(CMD_REGIONBLOCKWRITE, Command, "RegionWrite",
			                                 false).Result;
		}

		const ushort CMD_REGIONBLOCKREAD   = 0x11;
		const ushort CMD_REGIONBLOCKWRITE  = 0x12;

		const ushort CMD_PROGRESS          = 0x05;
	}
}
