/*
 * Enumerates two backup actions, Copy and Move, valued zero and one.
 */
using static HardCore.Debug;

namespace HardCore
{
	public enum BackupAction
	{
		Copy,
		Move
	}
}
