/*
 * Persists a license record and a trial record as protected JSON files in the same directory. Each
 * load reads the file, passes the bytes through the injected protector, then deserializes them. A
 * missing file, an unsupported protector or any failure yields the matching Empty record instead
 * of throwing. Saves run the same path in reverse: they create the directory, protect the
 * serialized bytes, write atomically and report failure as false. Clear loads the current record
 * first so that the installation id and the forfeit flag survive the reset.
 */
using System.Text.Json;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Reads, writes, and clears the protected license and local trial records.
/// </summary>
public sealed class LicenseStateStore : ILicenseStateStore
{
	private static readonly string DefaultLicenseDirectory = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"Elvoro");

	private static readonly string DefaultLicenseFilePath = Path.Combine(
		DefaultLicenseDirectory,
		"license.dat");

	/// <summary>
	/// Web defaults write camelCase names and read names case-insensitively; the JsonPropertyName
	/// on IssuedMajor overrides its name either way.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	private const string TrialFileName = "trial.dat";

	private readonly string _licenseFilePath;
	private readonly string _trialFilePath;
	private readonly ILicenseStateProtector _protector;

	public LicenseStateStore(ILicenseStateProtector protector)
		: this(DefaultLicenseFilePath, protector)
	{
	}

	public LicenseStateStore(string licenseFilePath, ILicenseStateProtector protector)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(licenseFilePath);
		ArgumentNullException.ThrowIfNull(protector);

		_licenseFilePath = licenseFilePath;
		_protector = protector;
		var directory = Path.GetDirectoryName(licenseFilePath);
		// The trial file sits beside the license file: "/a/license.dat" gives "/a/trial.dat",
		// while a bare "license.dat" has an empty directory and gives the relative "trial.dat".
		_trialFilePath = string.IsNullOrEmpty(directory)
			? TrialFileName
			: Path.Combine(directory, TrialFileName);
	}

	public LicenseState Load()
	{
		// Without a usable protector the file cannot be decrypted, so the store reports no record
		// without touching the disk.
		if (!_protector.IsSupported)
		{
			return LicenseState.Empty;
		}

		try
		{
			if (!File.Exists(_licenseFilePath))
			{
				return LicenseState.Empty;
			}

			var protectedBytes = File.ReadAllBytes(_licenseFilePath);
			var plainBytes = _protector.Unprotect(protectedBytes);
			var state = JsonSerializer.Deserialize<LicenseState>(plainBytes, JsonOptions);
			// Deserialize returns null when the decrypted JSON is the literal null.
			return state ?? LicenseState.Empty;
		}
		catch (Exception)
		{
			// Unreadable, undecryptable and malformed files all end here, so callers cannot tell a
			// corrupt record from a missing one.
			return LicenseState.Empty;
		}
	}

	public bool Save(LicenseState state)
	{
		ArgumentNullException.ThrowIfNull(state);
		if (!_protector.IsSupported)
		{
			return false;
		}

		try
		{
			var directory = Path.GetDirectoryName(_licenseFilePath);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			var plainBytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
			var protectedBytes = _protector.Protect(plainBytes);
			AtomicFileWriter.WriteAllBytes(_licenseFilePath, protectedBytes);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public bool Clear()
	{
		// If Load fails, the carried-over fields come from Empty, so the installation id becomes
		// null and the forfeit flag becomes false.
		var current = Load();
		return Save(
			LicenseState.Empty with
			{
				FallbackInstallationId = current.FallbackInstallationId,
				TrialForfeitedByRevocation = current.TrialForfeitedByRevocation,
			});
	}

	public TrialState LoadTrial()
	{
		return LoadTrialFile();
	}

	public bool SaveTrial(TrialState state)
	{
		ArgumentNullException.ThrowIfNull(state);
		if (!_protector.IsSupported)
		{
			return false;
		}

		try
		{
			var directory = Path.GetDirectoryName(_trialFilePath);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			var plainBytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
			var protectedBytes = _protector.Protect(plainBytes);
			AtomicFileWriter.WriteAllBytes(_trialFilePath, protectedBytes);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	private TrialState LoadTrialFile()
	{
		if (!_protector.IsSupported)
		{
			return TrialState.Empty;
		}

		try
		{
			if (!File.Exists(_trialFilePath))
			{
				return TrialState.Empty;
			}

			var protectedBytes = File.ReadAllBytes(_trialFilePath);
			var plainBytes = _protector.Unprotect(protectedBytes);
			var state = JsonSerializer.Deserialize<TrialState>(plainBytes, JsonOptions) ?? TrialState.Empty;
			return NormalizeTrialState(state);
		}
		catch (Exception)
		{
			return TrialState.Empty;
		}
	}

	private static TrialState NormalizeTrialState(TrialState state)
	{
		// A trial record without a non-blank LeaseReceipt is discarded, and its other fields are
		// dropped with it.
		if (!string.IsNullOrWhiteSpace(state.LeaseReceipt))
		{
			return state;
		}

		return TrialState.Empty;
	}
}
