using System;
using System.Text;
using System.Collections.Generic;

namespace Dormelia.Utils
{
	// Builds a little-endian command or response payload.
	public class PacketEncoder
	{
		private List<byte> _Data = new List<byte> ();

		public void Add (byte Value)
		{
			_Data.Add (Value);
		}

		public void Add (bool Value)
		{
			Add ((byte)(Value ? 1 : 0));
		}

		public void Add (UInt16 Value)
		{
			Add ((byte)Value);
			Add ((byte)(Value >> 8));
		}

		public void Add (UInt32 Value)
		{
			Add ((UInt16)Value);
			Add ((UInt16)(Value >> 16));
		}

		public void Add (byte[] Value)
		{
			_Data.AddRange (Value);
		}

		public void Add (String Value)
		{
			Add (Encoding.UTF8.GetBytes (Value));
		}

		// A fixed size field: the string's bytes cut or zero padded to exactly Length.
		public void Add (String Value, int Length)
		{
			byte[] Field = new byte[Length];
			byte[] Bytes = Encoding.UTF8.GetBytes (Value);

			Array.Copy (Bytes, Field, Math.Min (Bytes.Length, Length));
			Add (Field);
		}

		public byte[] ToArray ()
		{
			return _Data.ToArray ();
		}
	}
}
