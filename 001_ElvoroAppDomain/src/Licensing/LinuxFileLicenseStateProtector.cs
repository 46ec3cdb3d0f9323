/*
 * Encrypts license bytes with AES-256-GCM under a key derived by PBKDF2-SHA256 from the OS machine
 * id and a random 32-byte salt kept in a file. The key is resolved lazily on first use and then
 * cached for the life of the instance. IsSupported, Protect and Unprotect all go through that
 * resolution. Protect emits nonce, tag and ciphertext in that order, and Unprotect splits the same
 * layout. A change of machine id or salt file gives a different key, so earlier payloads then fail
 * authentication.
 */
using System.Security.Cryptography;
using System.Text;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Protects and recovers persisted license bytes on Linux via AES-256-GCM with a persisted
/// installation salt plus the OS machine id, without using LibSecret or adding dependencies.
/// </summary>
public sealed class LinuxFileLicenseStateProtector : ILicenseStateProtector
{
	private const int AesKeyLengthBytes = 32;
	private const int SaltLengthBytes = 32;
	private const int NonceLengthBytes = 12;
	private const int TagLengthBytes = 16;
	private const int KeyDerivationIterationCount = 210_000;

	private static readonly string DefaultSaltFilePath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"Elvoro",
		"license.salt");

	private readonly IPlatformMachineIdReader _machineIdReader;
	private readonly string _saltFilePath;
	/// <summary>
	/// Null until a key has been derived successfully; only success is cached, so a failed lookup
	/// is retried on the next call.
	/// </summary>
	private byte[] _cachedKey;

	public LinuxFileLicenseStateProtector(IPlatformMachineIdReader machineIdReader)
		: this(machineIdReader, DefaultSaltFilePath)
	{
	}

	public LinuxFileLicenseStateProtector(IPlatformMachineIdReader machineIdReader, string saltFilePath)
	{
		_machineIdReader = machineIdReader ?? throw new ArgumentNullException(nameof(machineIdReader));
		ArgumentException.ThrowIfNullOrWhiteSpace(saltFilePath);
		_saltFilePath = saltFilePath;
	}

	/// <summary>
	/// The first call can run 210,000 PBKDF2 iterations and create the salt file, so this property
	/// has side effects and a real cost.
	/// </summary>
	public bool IsSupported => TryResolveKey() is not null;

	public byte[] Protect(byte[] plainBytes)
	{
		var key = RequireKey();
		// A fresh random nonce per call means the same plaintext encrypts differently each time,
		// and no nonce is reused under the cached key.
		var nonce = RandomNumberGenerator.GetBytes(NonceLengthBytes);
		var ciphertext = new byte[plainBytes.Length];
		var tag = new byte[TagLengthBytes];

		using var aes = new AesGcm(key, TagLengthBytes);
		aes.Encrypt(nonce, plainBytes, ciphertext, tag);

		// GCM ciphertext is as long as the plaintext, so a 100-byte input yields 12 + 16 + 100 =
		// 128 bytes.
		var payload = new byte[NonceLengthBytes + TagLengthBytes + ciphertext.Length];
		Buffer.BlockCopy(nonce, 0, payload, 0, NonceLengthBytes);
		Buffer.BlockCopy(tag, 0, payload, NonceLengthBytes, TagLengthBytes);
		Buffer.BlockCopy(ciphertext, 0, payload, NonceLengthBytes + TagLengthBytes, ciphertext.Length);
		return payload;
	}

	public byte[] Unprotect(byte[] protectedBytes)
	{
		var key = RequireKey();
		// The minimum is 28 bytes; exactly 28 decrypts to an empty array.
		if (protectedBytes.Length < NonceLengthBytes + TagLengthBytes)
		{
			throw new ArgumentException(
				"Protected bytes are too short to contain a nonce and an authentication tag.",
				nameof(protectedBytes));
		}

		var nonce = protectedBytes.AsSpan(0, NonceLengthBytes);
		var tag = protectedBytes.AsSpan(NonceLengthBytes, TagLengthBytes);
		var ciphertext = protectedBytes.AsSpan(NonceLengthBytes + TagLengthBytes);
		var plainBytes = new byte[ciphertext.Length];

		using var aes = new AesGcm(key, TagLengthBytes);
		// Decrypt throws a CryptographicException when the tag does not match, for example after a
		// key change or a modified file.
		aes.Decrypt(nonce, ciphertext, tag, plainBytes);
		return plainBytes;
	}

	private byte[] RequireKey()
	{
		return TryResolveKey()
			?? throw new InvalidOperationException(
				"LinuxFileLicenseStateProtector has no derivable key on this platform; callers must check IsSupported first.");
	}

	private byte[] TryResolveKey()
	{
		if (_cachedKey is not null)
		{
			return _cachedKey;
		}

		// Both the machine id and the salt are required; if either is missing the protector counts
		// as unsupported.
		var machineId = _machineIdReader.TryReadStableMachineId();
		if (machineId is null)
		{
			return null;
		}

		var salt = TryGetOrCreateSalt();
		if (salt is null)
		{
			return null;
		}

		var password = Encoding.UTF8.GetBytes(machineId);
		_cachedKey = Rfc2898DeriveBytes.Pbkdf2(
			password,
			salt,
			KeyDerivationIterationCount,
			HashAlgorithmName.SHA256,
			AesKeyLengthBytes);
		return _cachedKey;
	}

	private byte[] TryGetOrCreateSalt()
	{
		try
		{
			if (File.Exists(_saltFilePath))
			{
				var existing = File.ReadAllBytes(_saltFilePath);
				// A salt of the wrong length is replaced by a new one, which changes the key and
				// makes existing payloads undecryptable.
				if (existing.Length == SaltLengthBytes)
				{
					return existing;
				}
			}

			var generated = RandomNumberGenerator.GetBytes(SaltLengthBytes);
			var directory = Path.GetDirectoryName(_saltFilePath);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}

			AtomicFileWriter.WriteAllBytes(_saltFilePath, generated);
			return generated;
		}
		catch (Exception)
		{
			// An I/O failure here makes TryResolveKey return null, so IsSupported becomes false.
			return null;
		}
	}
}
