using System;

namespace Dormelia.CX
{
	// A command or response payload; the side a class doesn't support throws CXException.
	public abstract class CommandBase
	{
		internal abstract int PacketDecode (byte[] data, int idx);

		internal abstract byte[] PacketEncode ();
	}
}
