/*
 * Runs payload decoding and encoding directly on byte arrays, without a device. Each case checks
 * either the decoded result or that a CXException is thrown.
 */
using System;
using System.Text;
using Xunit;
using Dormelia.CX;
using Dormelia.Utils;

public class PacketTests
{
	static void Refused (CommandBase Command, byte[] Data, int Index)
	{
		Assert.Throws<CXException> (() => Command.PacketDecode (Data, Index));
	}

	static byte[] DeviceInfoPacket (byte Version, byte Format)
	{
		byte[] Packet = new byte[56];

		Packet[0] = Version;
		Packet[1] = Format;
		return Packet;
	}

	[Fact]
	public void DecodersRefuseShortPacketsAndOtherVersions ()
	{
		// Each case is either too short from its index or carries a format byte other than 1. The
		// MemoryReadResponse case claims 3 data bytes but holds 2.
		Refused (new CXFactory.TestCommandData (), new byte[] { 1, 0, 0, 0, 0, 0, 0, 0, 0 }, 1);
		Refused (new CXFactory.TestProcNumberResponse (), new byte[73], 0);
		Refused (new CXFactory.DeviceInfo (), new byte[56], 1);
		Refused (new BoolResponse (), new byte[] { 2, 1 }, 0);
		Refused (new MemoryReadResponse (), new byte[] { 1, 3, 0, 0, 0, 7, 7 }, 0);
	}

	[Fact]
	public void DeviceInfoRefusesOtherVersionOrFormat ()
	{
		Refused (new CXFactory.DeviceInfo (), DeviceInfoPacket (2, 0), 0);
		Refused (new CXFactory.DeviceInfo (), DeviceInfoPacket (1, 1), 0);
		// A 56-byte packet with version 1 and format 0 decodes and reports all 56 bytes consumed.
		Assert.Equal (56, new CXFactory.DeviceInfo ().PacketDecode (DeviceInfoPacket (1, 0), 0));
	}

	[Fact]
	public void DeviceInfoCutsSerialNumberToItsField ()
	{
		CXFactory.DeviceInfo Info = new CXFactory.DeviceInfo ();
		Info.ProcNumber = "P-1";
		Info.SerialNumber = "SN-0123456789ABCDEF";

		CXFactory.DeviceInfo Decoded = new CXFactory.DeviceInfo ();
		Decoded.PacketDecode (Info.PacketEncode (), 0);

		Assert.Equal ("P-1", Decoded.ProcNumber);
		// The 19-character serial number comes back as its first 16 characters, the width of its
		// fixed field.
		Assert.Equal ("SN-0123456789ABC", Decoded.SerialNumber);
	}

	[Fact]
	public void CRC16IsCCITTFalse ()
	{
		// 0x29B1 is the standard CRC-16/CCITT-FALSE check value for the ASCII digits 123456789.
		// Start 2 skips the two leading x bytes.
		Assert.Equal (0x29B1, CRC16.ComputeCRC16 (Encoding.ASCII.GetBytes ("xx123456789"), 2));
	}
}
