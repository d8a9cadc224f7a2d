/*
 * Runs CXFactory's commands end to end against CXDevice, which serves the frame protocol on a
 * Unix-domain socket and keeps its memories in RAM. xUnit builds a new DeviceTests for each test,
 * so no test sees another test's password, flash, regions or flags. Progress collects every
 * fraction a callback receives, so tests can compare the exact sequence.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Xunit;
using Dormelia.CX;

// Each test starts its own stand-in device on a new socket path and connects to it.
public class DeviceTests
{
	CXFactory Factory = new CXFactory ();
	List<double> Progress = new List<double> ();

	/// <summary>
	/// The CXDevice constructor binds and listens before it returns, so a client can connect
	/// immediately. The accept loop runs on a background thread, which does not keep the test
	/// process alive. Its password is factory.
	/// </summary>
	static String StartDevice (String Folder, String Name)
	{
		String DevicePath = Path.Combine (Folder, Name);

		new Thread (new CXDevice (DevicePath, "factory").Run) { IsBackground = true }.Start ();
		return DevicePath;
	}

	public DeviceTests ()
	{
		Factory.RawConnect (StartDevice (Path.GetTempPath (), Path.GetRandomFileName ()));
	}

	/// <summary>
	/// Checks that the context object passed with each call reaches the callback unchanged.
	/// </summary>
	void OnProgress (double Value, Object Context)
	{
		Assert.Equal ("context", Context);
		Progress.Add (Value);
	}

	[Fact]
	public void ListRawDevicesGivesTheSocketsInTheFolder ()
	{
		String Folder = Directory.CreateTempSubdirectory ().FullName;
		// Starting usb1 before usb0 means the expected order, usb0 first, cannot come from
		// creation order.
		String Second = StartDevice (Folder, "usb1");
		String First = StartDevice (Folder, "usb0");

		Environment.SetEnvironmentVariable ("CX_DEVICE_DIR", Folder);
		Assert.Equal (new[] { First, Second }, Factory.ListRawDevices ());
	}

	[Fact]
	public void RawConnectNeedsAListeningDevice ()
	{
		Assert.Equal (LoginStatus.Success, Factory.LoginCore ("factory"));
		// A plain temporary file is not a listening socket, so connecting to it must throw. A
		// factory that never connected must throw as well.
		Assert.Throws<CXException> (() => new CXFactory ().RawConnect (Path.GetTempFileName ()));
		Assert.Throws<CXException> (() => new CXFactory ().FlashTest ());
	}

	[Fact]
	public void LoginCoreChecksThePassword ()
	{
		Assert.Equal (LoginStatus.Success, Factory.LoginCore ("factory"));
		// factor is a prefix of the real password, and it must still fail, because the device
		// compares the whole field up to its first zero byte.
		Assert.Equal (LoginStatus.InvalidPassword, Factory.LoginCore ("factor"));
	}

	[Fact]
	public void PasswordCoreReplacesThePassword ()
	{
		Assert.True (Factory.PasswordCore ("new password"));
		Assert.Equal (LoginStatus.Success, Factory.LoginCore ("new password"));
		Assert.Equal (LoginStatus.InvalidPassword, Factory.LoginCore ("factory"));
	}

	[Fact]
	public void TestsAndEraseReportProgress ()
	{
		Assert.True (Factory.FlashTest (OnProgress, "context"));
		Assert.True (Factory.EEPromTest (OnProgress, "context"));
		Assert.True (Factory.FlashWrite (10, new byte[] { 1, 2, 3 }));
		Assert.True (Factory.FlashErase (OnProgress, "context"));

		// Each of the three long operations is expected to report 0.5 and then 1.0. After the
		// erase, flash reads back as 0xFF, including the bytes written at 10.
		Assert.Equal (new[] { 0.5, 1.0, 0.5, 1.0, 0.5, 1.0 }, Progress);
		Assert.Equal (Enumerable.Repeat ((byte)0xFF, 16), Factory.FlashRead (0, 16));
	}

	[Fact]
	public void LongWritesReadBackInChunks ()
	{
		byte[] Data = new byte[20000];
		new Random (7).NextBytes (Data);
		// Reads of 20000 bytes are expected to report after each 8192-byte chunk: 8192 / 20000 =
		// 0.4096, 16384 / 20000 = 0.8192, then 1.0. The same three values repeat for flash, EEPROM
		// and region.
		double[] Chunks = { 8192 / 20000.0, 16384 / 20000.0, 1.0 };

		Assert.True (Factory.FlashWrite (100, Data));
		Assert.Equal (Data, Factory.FlashRead (100, 20000, OnProgress, "context"));
		Assert.True (Factory.EEPromWrite (100, Data));
		Assert.Equal (Data, Factory.EEPromRead (100, 20000, OnProgress, "context"));
		Assert.True (Factory.RegionWrite (3, 100, Data));
		Assert.Equal (Data, Factory.RegionRead (3, 100, 20000, OnProgress, "context"));
		// 50000 + 20000 runs past the 65536-byte EEPROM, so the device sends no data. This read
		// passes no callback, so it adds nothing to Progress.
		Assert.Empty (Factory.EEPromRead (50000, 20000));

		Assert.Equal (Chunks.Concat (Chunks).Concat (Chunks), Progress);
	}

	[Fact]
	public void RegionBlockCRCFollowsTheBlock ()
	{
		Assert.True (Factory.RegionBlockWrite (2, new byte[] { 5, 6, 7 }));
		Assert.Equal (new byte[] { 5, 6, 7 }, Factory.RegionBlockRead (2));
		Assert.True (Factory.RegionBlockCRC (2));

		// One changed byte inside the block leaves the length and CRC stored at block write
		// unchanged, so the CRC check then fails.
		Assert.True (Factory.RegionWrite (2, 1, new byte[] { 9 }));
		Assert.False (Factory.RegionBlockCRC (2));
	}

	[Fact]
	public void EEPromProtectStopsWrites ()
	{
		Assert.False (Factory.EEPromProtectVerify ());
		Assert.True (Factory.EEPromProtect (true));
		Assert.True (Factory.EEPromProtectVerify ());
		Assert.False (Factory.EEPromWrite (0, new byte[] { 1 }));

		Assert.True (Factory.EEPromProtect (false));
		Assert.False (Factory.EEPromProtectVerify ());
		Assert.True (Factory.EEPromWrite (0, new byte[] { 1 }));
	}

	[Fact]
	public void FlashConfigureVerifyFollowsTheConfiguration ()
	{
		// true is expected to report the current state, which is false before any configuration,
		// while false configures flash.
		Assert.False (Factory.FlashConfigureVerify (true));
		Assert.True (Factory.FlashConfigureVerify (false));
		Assert.True (Factory.FlashConfigureVerify (true));
	}

	[Fact]
	public void TestProcNumberGivesTheManufactureInfo ()
	{
		ManufactureInfo Info = new ManufactureInfo ();
		Info.PartNumber = "PN-42";
		Info.Version = 3;
		// An ID above 65535 checks that all four bytes of the U32 field survive the round trip.
		Info.ID = 70000;
		Info.Model = "CX-2";

		Assert.True (Factory.SetManufactureInfo (Info));
		CXFactory.TestProcNumberResponse Response = Factory.TestProcNumber ("P-1");

		Assert.Equal (("PN-42", 3, 70000, "CX-2"),
		              (Response.PartNumber, Response.Version, Response.ID, Response.Model));
	}

	[Fact]
	public void TestCommandEchoesItsValues ()
	{
		CXFactory.TestCommandData Data = new CXFactory.TestCommandData ();
		Data.U8 = 0xA5;
		Data.U16 = 0xBEEF;
		Data.U32 = 0x12345678;

		// A distinct pattern in each field makes a swapped or truncated field show up in the echo.
		CXFactory.TestCommandData Echo = Factory.TestCommand (Data);

		Assert.Equal ((0xA5, 0xBEEF, 0x12345678u), (Echo.U8, Echo.U16, Echo.U32));
	}

	[Fact]
	public void GetCalibrationGivesTheStringWhileItsCRCFits ()
	{
		// A fresh calibration store is all zero, so the 0xBEEF marker check fails and null comes
		// back.
		Assert.Null (Factory.GetCalibration ());
		Assert.True (Factory.SetCalibration ("2048,1024,2048,1024,2048,1024"));
		Assert.Equal ("2048,1024,2048,1024,2048,1024", Factory.GetCalibration ());

		// Offset 9 falls inside the stored string, which starts after the 8-byte header. Changing
		// it breaks the header's CRC, which covers everything from offset 2 onward.
		Assert.True (Factory.CalibrationWrite (9, new byte[] { (byte)'1' }));
		Assert.Null (Factory.GetCalibration ());
	}

	[Fact]
	public void GetDeviceInfoGivesWhatWasSet ()
	{
		CXFactory.DeviceInfo Info = new CXFactory.DeviceInfo ();
		Info.ProcNumber = "P-7";
		Info.SerialNumber = "SN-1";
		Info.MACAddress = new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

		// A fresh device holds an empty device info payload, and GetDeviceInfo is expected to give
		// null for it.
		Assert.Null (Factory.GetDeviceInfo ());
		Assert.True (Factory.SetDeviceInfo (Info));
		CXFactory.DeviceInfo Stored = Factory.GetDeviceInfo ();

		Assert.Equal (("P-7", "SN-1"), (Stored.ProcNumber, Stored.SerialNumber));
		Assert.Equal (Info.MACAddress, Stored.MACAddress);
	}
}
