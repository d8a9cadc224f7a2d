using System;
using System.Text;

namespace Dormelia.Utils
{
	// Reads the fields of a little-endian payload in order.
	public class PacketDecoder
	{
		private byte[] _Data = new byte[0];
		private int _Index = 0;

		// False when fewer than Length bytes follow Index.
		public bool SetData (byte[] Data, int Index, int Length)
		{
			if (Data.Length - Index < Length)
				return false;

			_Data = Data;
			_Index = Index;
			return true;
		}

		public byte Extract_U8 ()
		{
			return _Data[_Index++];
		}

		public UInt16 Extract_U16 ()
		{
			return (UInt16)(Extract_U8 () | Extract_U8 () << 8);
		}

		public UInt32 Extract_U32 ()
		{
			return Extract_U16 () | (UInt32)Extract_U16 () << 16;
		}

		public byte[] Extract_U8Array (int Count)
		{
			byte[] Data = new byte[Count];

			Array.Copy (_Data, _Index, Data, 0, Count);
			_Index += Count;
			return Data;
		}

		// A fixed size field holds the string up to its first zero byte.
		public String Extract_String (int Length)
		{
			byte[] Field = Extract_U8Array (Length);
			int End = Array.IndexOf (Field, (byte)0);

			return Encoding.UTF8.GetString (Field, 0, End < 0 ? Length : End);
		}
	}
}
