/*
 * Reads the platform UUID through IOKit. It builds a matching dictionary, looks up the single
 * matching service, creates the property key as a CFString, copies the property and decodes it as
 * a UTF-8 string. Each failed step returns null instead of throwing. The finally block releases
 * every CF object and the service handle this method obtained, whichever step failed.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Reads the stable macOS <c>IOPlatformUUID</c> from IOKit's <c>IOPlatformExpertDevice</c>
/// service registry entry. Uses IOKit directly rather than invoking <c>ioreg</c> so the read
/// does not depend on spawning an external binary with an implicit PATH.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacIoKitMachineIdReader : IPlatformMachineIdReader
{
	/// <summary>
	/// Port 0 selects the default IOKit port.
	/// </summary>
	private const uint IoKitDefaultMasterPort = 0u;
	private const string PlatformExpertDeviceServiceName = "IOPlatformExpertDevice";
	private const string PlatformUuidPropertyKey = "IOPlatformUUID";

	[DllImport(
		MacCoreFoundationInterop.IoKitLibrary,
		EntryPoint = "IOServiceMatching",
		CharSet = CharSet.Ansi)]
	private static extern nint IOServiceMatching(string name);

	[DllImport(
		MacCoreFoundationInterop.IoKitLibrary,
		EntryPoint = "IOServiceGetMatchingService")]
	private static extern uint IOServiceGetMatchingService(uint masterPort, nint matching);

	[DllImport(
		MacCoreFoundationInterop.IoKitLibrary,
		EntryPoint = "IORegistryEntryCreateCFProperty")]
	private static extern nint IORegistryEntryCreateCFProperty(
		uint entry,
		nint key,
		nint allocator,
		uint options);

	[DllImport(
		MacCoreFoundationInterop.IoKitLibrary,
		EntryPoint = "IOObjectRelease")]
	private static extern int IOObjectRelease(uint ioObject);

	public string TryReadStableMachineId()
	{
		var serviceObject = 0u;
		// Zero starting values let the finally block tell which handles were actually obtained;
		// SafeRelease skips zero.
		var keyCfString = nint.Zero;
		var propertyValue = nint.Zero;

		try
		{
			var matching = IOServiceMatching(PlatformExpertDeviceServiceName);
			if (matching == nint.Zero)
			{
				return null;
			}

			// IOServiceGetMatchingService releases the matching dictionary it consumes.
			serviceObject = IOServiceGetMatchingService(IoKitDefaultMasterPort, matching);
			// A zero handle means no service matched.
			if (serviceObject == 0)
			{
				return null;
			}

			if (!MacCoreFoundationInterop.TryCreateCFString(PlatformUuidPropertyKey, out keyCfString))
			{
				return null;
			}

			propertyValue = IORegistryEntryCreateCFProperty(
				serviceObject,
				keyCfString,
				nint.Zero,
				0);
			if (propertyValue == nint.Zero)
			{
				return null;
			}

			// Decoding goes through a 512-byte buffer; if the CF string conversion fails, the
			// method returns null.
			return MacCoreFoundationInterop.TryReadCFStringValue(propertyValue, out var uuid)
				? uuid
				: null;
		}
		catch (Exception)
		{
			return null;
		}
		finally
		{
			MacCoreFoundationInterop.SafeRelease(keyCfString);
			MacCoreFoundationInterop.SafeRelease(propertyValue);
			// The service is an IOKit object rather than a CF object, so it is released with
			// IOObjectRelease, guarded separately.
			if (serviceObject != 0)
			{
				try
				{
					IOObjectRelease(serviceObject);
				}
				catch
				{
				}
			}
		}
	}
}
