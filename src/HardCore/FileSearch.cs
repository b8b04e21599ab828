/*
 * Search option flags where each zero-valued alias names the behavior used when its bit is clear.
 */
using static HardCore.Debug;

namespace HardCore
{
	public enum FileSearch
	{
		/// <summary>
		/// Zero means recursive, files only, junctions included.
		/// </summary>
		Default		= 0x00,
		AttribReadOrWrite	= FileSearch.Default,
		AttribReadOnly		= 0x01,
		AttribWriteable		= 0x02,

		DirectoriesNone		= FileSearch.Default,
		DirectoriesIncluded	= 0x04,

		RecursiveOn		= FileSearch.Default,
		RecursiveOff		= 0x08,

		JunctionsInclude	= Default,
		JunctionsNone		= 0x10,
	}
}
