/*
 * Three combinable bit flags, each a distinct power of two.
 */
using System;

namespace HardCore.Base
{
	[Flags]
	public enum Channel
	{
		FileSys		= 0x01,
		BuildHelpers	= 0x02,
		BackupDepot	= 0x04
	}
}
