/*
 * Carries the message of a failed device command or payload check.
 */
using System;

namespace Dormelia.CX
{
	public class CXException : Exception
	{
		public CXException (String Message) : base (Message)
		{
		}
	}
}
