/*
 * Moves raw frame bytes between the library and a device over a socket opened at construction.
 * Read returns exactly Count bytes or throws CXException, so SendCommand can read a 6-byte header
 * and then its payload.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using Dormelia.CX;

namespace Dormelia.WinUSB
{
	// The device link: a Unix-domain stream socket at the device path.
	public class CXWinUsb
	{
		private NetworkStream _Stream;

		// The devices are the paths in the folder that CX_DEVICE_DIR names.
		public static List<String> ListDevices ()
		{
			List<String> Devices = new List<String> ();
			String Folder = Environment.GetEnvironmentVariable ("CX_DEVICE_DIR");

			if (!String.IsNullOrEmpty (Folder) && Directory.Exists (Folder))
				Devices.AddRange (Directory.GetFiles (Folder));
			// Ordinal sorting gives a fixed order, so index 0 picks the same device on each run;
			// an unset or missing folder yields an empty list.
			Devices.Sort (StringComparer.Ordinal);

			return Devices;
		}

		public CXWinUsb (String DevicePath)
		{
			Socket Link = new Socket (AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

			Link.Connect (new UnixDomainSocketEndPoint (DevicePath));
			_Stream = new NetworkStream (Link, true);
		}

		public void Write (byte[] Data)
		{
			_Stream.Write (Data);
		}

		public byte[] Read (int Count)
		{
			byte[] Data = new byte[Count];

			// With false, a stream that ends early returns a short count instead of throwing.
			if (_Stream.ReadAtLeast (Data, Count, false) < Count)
				throw new CXException ("CXWinUsb.Read: Device closed the link.");

			return Data;
		}
	}
}
