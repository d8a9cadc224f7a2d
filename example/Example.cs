// Lists the devices in CX_DEVICE_DIR, connects to the first, logs in with the password given,
// stores and prints device info, writes and reads back flash, and prints a calibrated sample.
// Usage: dotnet run --project example -- PASSWORD
using System;
using System.Text;
using Dormelia.CX;

class Example
{
	static void Main (String[] Args)
	{
		CXFactory Factory = new CXFactory ();

		foreach (String Device in Factory.ListRawDevices ())
			Console.WriteLine ("Device: {0}", Device);
		Factory.RawConnect (Factory.ListRawDevices ()[0]);
		Console.WriteLine ("Login: {0}", Factory.LoginCore (Args[0]));

		CXFactory.DeviceInfo Info = new CXFactory.DeviceInfo ();
		Info.ProcNumber = "P-100";
		Info.SerialNumber = "SN-0001";
		Info.MACAddress = new byte[] { 0x02, 0x00, 0x00, 0x12, 0x34, 0x56 };
		Factory.SetDeviceInfo (Info);
		Console.Write (Factory.GetDeviceInfo ());

		Factory.FlashWrite (0x1000, Encoding.UTF8.GetBytes ("Hello, flash"));
		Console.WriteLine ("Flash: {0}", Encoding.UTF8.GetString (Factory.FlashRead (0x1000, 12)));

		Sample Reading = Factory.CalibrateSample ("2048,1024,2048,1024,2048,1024",
		                                          3072, 2048, 1024, 21.5);
		Console.WriteLine ("Sample: X {0} g, Y {1} g, Z {2} g, {3} °C",
		                   Reading.Acceleration_X, Reading.Acceleration_Y, Reading.Acceleration_Z,
		                   Reading.Temperature);
	}
}
