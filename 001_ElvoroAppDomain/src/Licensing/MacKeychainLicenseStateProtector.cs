using System.Runtime.InteropServices;
using System.Runtime.Versioning;

#pragma warning disable CA1416 // Applies to all APIs in this file, which are mac-version-gated End to End.

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Protects <see cref="LicenseState"/> on macOS by storing the plaintext inside the Keychain — the platform's own service-and-account credential store. The Keychain encrypts the item at rest, so no additional encryption step is applied.
///
/// <para>
/// Apple's <c>SecItemAdd</c>, <c>SecItemCopyMatching</c>, and <c>SecItemDelete</c> are declared with <c>CFDictionaryRef</c> parameters and <c>CF…Ref</c> return types. Those parameters and return values are treated as plain opaque handles on every line of this type — no <c>CFTypeRef</c> derived value is inspected, dereferenced, or marshalled by contents.
/// </para>
///
/// <para>
/// Every Keychain call path catches all exceptions and reports failure to its caller; <see cref="Protect"/> and <see cref="Unprotect"/> turn that failure into an <see cref="InvalidOperationException"/>, which the licence-state store's catch-all handles.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacKeychainLicenseStateProtector : ILicenseStateProtector
{
    /// <summary>A marker byte array returned by <see cref="Protect"/> when its Keychain <c>SecItemAdd</c> call succeeds. The on-disk file exists purely as a small boolean signal that the save succeeded; the real plaintext lives as a single Keychain item this type reads and writes directly through <see cref="MacCoreFoundationInterop"/>. See <see cref="Unprotect"/> for the read side.</summary>
    private static readonly byte[] KeychainBackedMarker = [0x01];
    /// <summary>
    /// The service and account strings together identify the one Keychain item; changing either
    /// orphans every item already saved under the old pair.
    /// </summary>
    private const string KeychainServiceName = "Elvoro.License";
    private const string KeychainAccountName = "license-state";

    // Apple's errSecSuccess status code.
    private const int ErrSecSuccess = 0;

    /// <summary>
    /// Bound by absolute framework path, so no library search is involved; the query and result
    /// handles pass as opaque pointers.
    /// </summary>
    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecItemAdd(nint query, out nint result);

    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport("/System/Library/Frameworks/Security.framework/Security")]
    private static extern int SecItemDelete(nint query);

    public bool IsSupported
    {
        get
        {
            // There is no dedicated Apple API that answers "is the Keychain present", so the cheap signal is that Security.framework's kSecClass export can be resolved on this host. A successful Load/Save is the definitive check; IsSupported is just the cheap pre-flight.
            try
            {
                return MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                    MacCoreFoundationInterop.SecurityLibrary,
                    "kSecClass",
                    out _);
            }
            catch
            {
                return false;
            }
        }
    }

    public byte[] Protect(byte[] plainBytes)
    {
        // Any failure inside the Keychain path surfaces here as false, never as an exception from
        // the helper.
        if (!TrySaveToKeychain(plainBytes))
        {
            throw new InvalidOperationException(
                "MacKeychainLicenseStateProtector could not write to the macOS Keychain; LicenseStateStore.Save's catch-all treats this as a failed save.");
        }

        // The same one-byte array is returned on every call, so callers must not modify it.
        return KeychainBackedMarker;
    }

    /// <summary>
    /// The protected bytes are ignored; whatever the Keychain item holds is returned, even if the
    /// file on disk is different.
    /// </summary>
    public byte[] Unprotect(byte[] protectedBytes)
    {
        // The on-disk file is only a "saved or not" marker; the real plaintext payload lives as a single Keychain item this type reads directly. When the Keychain item cannot be read this throws, and the caller treats that as an empty licence state.
        return TryLoadFromKeychain()
            ?? throw new InvalidOperationException(
                "MacKeychainLicenseStateProtector could not read from the macOS Keychain; LicenseStateStore.Load's catch-all treats this as LicenseState.Empty.");
    }

    // Writes through SecItemAdd, deleting any existing item first so a re-Save never collides with an errSecDuplicateItem status.
    private static bool TrySaveToKeychain(byte[] plainBytes)
    {
        List<nint> ownedHandles = [];
        try
        {
            // Deletion comes first because SecItemAdd refuses to overwrite an item with the same
            // class, service and account.
            DeleteExistingEntry();
            if (!TryBuildIdentityDictionary(ownedHandles, out nint query))
            {
                return false;
            }

            if (!MacCoreFoundationInterop.TryCreateCFData(plainBytes, out nint valueCf))
            {
                return false;
            }
            // Registered before any later step can fail so the finally block still releases it on
            // an early return.
            ownedHandles.Add(valueCf);
            if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                    MacCoreFoundationInterop.SecurityLibrary,
                    "kSecValueData",
                    out nint kSecValueData))
            {
                return false;
            }
            MacCoreFoundationInterop.SetDictionaryValue(query, kSecValueData, valueCf);

            // The add result is released at once; only the status code decides success.
            int status = SecItemAdd(query, out nint addedResult);
            // The out handle may be zero when no attributes are requested, and SafeRelease is
            // relied on to accept that.
            MacCoreFoundationInterop.SafeRelease(addedResult);

            return status == ErrSecSuccess;
        }
        catch
        {
            return false;
        }
        finally
        {
            foreach (nint handle in ownedHandles)
            {
                MacCoreFoundationInterop.SafeRelease(handle);
            }
        }
    }

    // Reads through SecItemCopyMatching with kSecReturnData=true and kSecMatchLimit=kSecMatchLimitOne, matching the single-item retrieval shape. The returned data handle is a CFDataRef, unwrapped through TryReadCFDataBytes.
    private static byte[]? TryLoadFromKeychain()
    {
        List<nint> ownedHandles = [];
        try
        {
            if (!TryBuildIdentityDictionary(ownedHandles, out nint query))
            {
                return null;
            }

            if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                    MacCoreFoundationInterop.SecurityLibrary,
                    "kSecReturnData",
                    out nint returnDataConstant))
            {
                return null;
            }
            if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                    MacCoreFoundationInterop.CoreFoundationLibrary,
                    "kCFBooleanTrue",
                    out nint boolTrue))
            {
                return null;
            }
            MacCoreFoundationInterop.SetDictionaryValue(query, returnDataConstant, boolTrue);
            if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                    MacCoreFoundationInterop.SecurityLibrary,
                    "kSecMatchLimit",
                    out nint matchLimit))
            {
                return null;
            }
            if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                    MacCoreFoundationInterop.SecurityLibrary,
                    "kSecMatchLimitOne",
                    out nint matchLimitOne))
            {
                return null;
            }
            MacCoreFoundationInterop.SetDictionaryValue(query, matchLimit, matchLimitOne);

            int status = SecItemCopyMatching(query, out nint result);
            // A non-success status can still leave result set, so both are checked before the
            // handle is taken into ownership.
            if (status != ErrSecSuccess || result == nint.Zero)
            {
                return null;
            }
            // SecItemCopyMatching hands back a retained CFData, so this caller owns it and must
            // release it.
            ownedHandles.Add(result);

            return MacCoreFoundationInterop.TryReadCFDataBytes(result, out var bytes)
                ? bytes
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            foreach (nint handle in ownedHandles)
            {
                MacCoreFoundationInterop.SafeRelease(handle);
            }
        }
    }

    private static void DeleteExistingEntry()
    {
        List<nint> ownedHandles = [];
        try
        {
            if (!TryBuildIdentityDictionary(ownedHandles, out nint query))
            {
                return;
            }
            // The status is ignored because "no such item" on a first save is the normal case.
            SecItemDelete(query);
        }
        catch
        {
            // DeleteExistingEntry is best-effort by design — a host that can't reach the Keychain at all is caught one level up by Save's SecItemAdd failure path.
        }
        finally
        {
            foreach (nint handle in ownedHandles)
            {
                MacCoreFoundationInterop.SafeRelease(handle);
            }
        }
    }

    // Builds the mutable CFDictionaryRef query Apple's SecItem API consumes: kSecClass = kSecClassGenericPassword, kSecAttrService = this product's service string, kSecAttrAccount = a stable account name this process reads back at any later launch. Every handle created here is added to ownedHandles so the caller releases it.
    private static bool TryBuildIdentityDictionary(List<nint> ownedHandles, out nint dictionary)
    {
        // Cleared first so every early-false return leaves the caller with a zero handle.
        dictionary = nint.Zero;
        if (!MacCoreFoundationInterop.TryCreateMutableDictionary(out nint mutableDictionary))
        {
            return false;
        }
        // Owned by the caller's list from this point, including when the method returns it as the
        // query.
        ownedHandles.Add(mutableDictionary);
        if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                MacCoreFoundationInterop.SecurityLibrary,
                "kSecClass",
                out nint kSecClass))
        {
            return false;
        }
        if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                MacCoreFoundationInterop.SecurityLibrary,
                "kSecClassGenericPassword",
                out nint kSecClassGenericPassword))
        {
            return false;
        }
        // Resolved constants such as kSecClass are framework globals and are not added to
        // ownedHandles, because they must not be released.
        MacCoreFoundationInterop.SetDictionaryValue(mutableDictionary, kSecClass, kSecClassGenericPassword);
        if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                MacCoreFoundationInterop.SecurityLibrary,
                "kSecAttrService",
                out nint kSecAttrService))
        {
            return false;
        }
        if (!MacCoreFoundationInterop.TryCreateCFString(KeychainServiceName, out nint serviceCf))
        {
            return false;
        }
        ownedHandles.Add(serviceCf);
        MacCoreFoundationInterop.SetDictionaryValue(mutableDictionary, kSecAttrService, serviceCf);
        if (!MacCoreFoundationInterop.TryResolveExportedPointerConstant(
                MacCoreFoundationInterop.SecurityLibrary,
                "kSecAttrAccount",
                out nint kSecAttrAccount))
        {
            return false;
        }
        if (!MacCoreFoundationInterop.TryCreateCFString(KeychainAccountName, out nint accountCf))
        {
            return false;
        }
        ownedHandles.Add(accountCf);
        MacCoreFoundationInterop.SetDictionaryValue(mutableDictionary, kSecAttrAccount, accountCf);
        // Assigned only once every attribute is present, so a partial query never reaches SecItem
        // calls.
        dictionary = mutableDictionary;

        return true;
    }
}
