using System;

namespace Dormelia.Utils
{
	public static class CRC16
	{
		// CRC-16/CCITT-FALSE (polynomial 0x1021, initial 0xFFFF) over Data from Start to its end.
		public static UInt16 ComputeCRC16 (byte[] Data, int Start)
		{
			UInt16 CRC = 0xFFFF;

			for (int i = Start; i < Data.Length; i++) {
				CRC ^= (UInt16)(Data[i] << 8);
				for (int Bit = 0; Bit < 8; Bit++)
					CRC = (UInt16)((CRC & 0x8000) != 0 ? (CRC << 1) ^ 0x1021 : CRC << 1);
			}

			return CRC;
		}
	}
}
