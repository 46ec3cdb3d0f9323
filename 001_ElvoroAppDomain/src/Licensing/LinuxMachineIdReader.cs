/*
 * Returns the machine id from the primary file, or from the fallback file when the primary is
 * missing, unreadable or malformed. After trimming, only exactly 32 lowercase hex characters are
 * accepted; otherwise the result is null.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Reads the stable Linux <c>/etc/machine-id</c> seed used by <see cref="LinuxFileLicenseStateProtector"/>.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed partial class LinuxMachineIdReader : IPlatformMachineIdReader
{
	private const string PrimaryMachineIdFilePath = "/etc/machine-id";
	private const string FallbackMachineIdFilePath = "/var/lib/dbus/machine-id";

	[GeneratedRegex("^[0-9a-f]{32}$")]
	private static partial Regex MachineIdShapePattern();

	public string TryReadStableMachineId()
	{
		return TryReadValidMachineId(PrimaryMachineIdFilePath)
			?? TryReadValidMachineId(FallbackMachineIdFilePath);
	}

	private static string TryReadValidMachineId(string filePath)
	{
		try
		{
			if (!File.Exists(filePath))
			{
				return null;
			}

			var raw = File.ReadAllText(filePath).Trim();
			// Uppercase, dashed or padded-inside values fail the pattern, so they fall through to
			// the fallback file.
			return MachineIdShapePattern().IsMatch(raw) ? raw : null;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
