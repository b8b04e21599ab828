namespace HardCore
{
	/// <summary>
	/// Enumerated type.
	/// </summary>
	public enum PathMatchStyle
	{
		/// <summary>
		/// Change all paths to lower case, strip any rooting slash
		/// before storage, and use EndsWith matching when Match( ) is called.
		/// Generally more for speed than making sense, but sometimes useful too.
		/// </summary>
		RootStartsBelow,
		/// <summary>
		/// Only lower-case the path storage, maintain the rooting slash details,
		/// and use EndsWith matching when Match( ) is called.
		/// </summary>
		RootStartsAt,
		/// <summary>
		/// Root directories are stored as either strict regular expressions to match
		/// files either at the very start of a directory structure (^ at the beginning),
		/// or on every part of their path (^ at the beginning, but /.../).  Also, lower-case
		/// the storage, maintain the rooting slash details, and use EndsWith matching when
		/// Match( ) is called.
		/// </summary>
		RootStartsAtWithMeta,
		/// <summary>
		/// Only lower-case the path storage, maintain the rooting slash details,
		/// and use IndexOf matching (ie: substring match) when Match( ) is called.
		/// x	(match)
		/// Example.cs	matches 'x'
		/// src/x	matches 'x'
		/// tem/ski/xmi	matches x
		/// c:\dev\pro\x\abc.cs	matches 'x'
		/// ie: Generally avoid this one, it looks at front adn end names...
		/// </summary>
		AnySubstring,
		/// <summary>
		/// Case-insensitive match of the whole directory: the path is the directory
		/// itself or lies below it.
		/// </summary>
		Full,
		/// <summary>
		/// Only lower-case the directory's name, and match when the path or a
		/// directory it lies in has that name.
		/// </summary>
		NameMatch
	}
}
