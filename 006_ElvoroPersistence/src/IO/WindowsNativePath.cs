namespace Elvoro.Persistence.IO;

// On Windows the ordinary 'MAX_PATH' ceiling (about 260 characters) can make long paths fail.
// The long-path namespace syntax lifts that ceiling.

using System;
using System.IO;

internal static class WindowsNativePath
{
	// Returns the full path with the \\?\ prefix (\\?\UNC\ for network shares); a path that
	// already carries the prefix is returned unchanged.
	internal static string ToExtended(string path)
	{
		// Null, empty or whitespace-only paths throw here, before GetFullPath can resolve them
		// against the current directory.
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		string fullPath = Path.GetFullPath(path);

		// Re-prefixing a path that already has the prefix would produce an invalid path, so it
		// passes through as is.
		if (fullPath.StartsWith(@"\\?\", StringComparison.Ordinal))
		{
			return fullPath;
		}

		if (!fullPath.StartsWith(@"\\", StringComparison.Ordinal))
		{
			return @"\\?\" + fullPath;
		}

		// A share path such as \\server\share\a becomes \\?\UNC\server\share\a; only the two
		// leading slashes are dropped.
		return @"\\?\UNC\" + fullPath[2..];
	}
}
