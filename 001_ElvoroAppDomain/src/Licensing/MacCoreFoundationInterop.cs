using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Declares the CoreFoundation and Security framework P/Invoke bindings required by
/// <see cref="MacIoKitMachineIdReader"/> and <see cref="MacKeychainLicenseStateProtector"/>
/// to read CF-typed values and build the Keychain query dictionaries.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacCoreFoundationInterop
{
	internal const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
	internal const string SecurityLibrary = "/System/Library/Frameworks/Security.framework/Security";
	internal const string IoKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

	private const uint CfStringEncodingUtf8 = 0x08000100u;
	private const int CfStringReadBufferLength = 512;

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFStringCreateWithCString",
		CharSet = CharSet.Ansi)]
	private static extern nint CFStringCreateWithCString(nint allocator, string cString, uint encoding);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFStringGetCString")]
	[return: MarshalAs(UnmanagedType.I1)]
	private static extern bool CFStringGetCString(
		nint theString,
		byte[] buffer,
		nint bufferSize,
		uint encoding);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFDataCreate")]
	private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFDataGetLength")]
	private static extern nint CFDataGetLength(nint theData);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFDataGetBytePtr")]
	private static extern nint CFDataGetBytePtr(nint theData);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFDictionaryCreateMutable")]
	private static extern nint CFDictionaryCreateMutable(
		nint allocator,
		nint capacity,
		nint keyCallBacks,
		nint valueCallBacks);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFDictionarySetValue")]
	private static extern void CFDictionarySetValue(nint theDict, nint key, nint value);

	[DllImport(
		CoreFoundationLibrary,
		EntryPoint = "CFRelease")]
	private static extern void CFRelease(nint cf);

	/// <summary>
	/// Creates a CoreFoundation <c>CFString</c> from a managed string using UTF-8 encoding.
	/// Returns false without throwing when the CF API is unavailable.
	/// </summary>
	internal static bool TryCreateCFString(string value, out nint cfString)
	{
		try
		{
			cfString = CFStringCreateWithCString(nint.Zero, value, CfStringEncodingUtf8);
			return cfString != nint.Zero;
		}
		catch
		{
			cfString = nint.Zero;
			return false;
		}
	}

	/// <summary>
	/// Decodes a CoreFoundation <c>CFString</c> into a managed string using UTF-8 encoding.
	/// Returns false without throwing when decoding fails.
	/// </summary>
	internal static bool TryReadCFStringValue(nint cfString, out string value)
	{
		try
		{
			if (cfString == nint.Zero)
			{
				value = null;
				return false;
			}

			var buffer = new byte[CfStringReadBufferLength];
			// Fails when the UTF-8 form plus terminator exceeds 512 bytes, so longer strings are
			// reported as unreadable rather than truncated.
			if (!CFStringGetCString(cfString, buffer, buffer.Length, CfStringEncodingUtf8))
			{
				value = null;
				return false;
			}

			// CFStringGetCString writes a NUL-terminated string; if no terminator is found, the
			// whole buffer is decoded.
			var nullIndex = Array.IndexOf(buffer, (byte)0);
			var length = nullIndex >= 0 ? nullIndex : buffer.Length;
			value = Encoding.UTF8.GetString(buffer, 0, length);
			return true;
		}
		catch
		{
			value = null;
			return false;
		}
	}

	/// <summary>
	/// Wraps raw bytes into a CoreFoundation <c>CFData</c> object.
	/// Returns false without throwing when the CF API is unavailable.
	/// </summary>
	internal static bool TryCreateCFData(byte[] bytes, out nint cfData)
	{
		try
		{
			cfData = CFDataCreate(nint.Zero, bytes, bytes.Length);
			return cfData != nint.Zero;
		}
		catch
		{
			cfData = nint.Zero;
			return false;
		}
	}

	/// <summary>
	/// Copies the raw bytes out of a CoreFoundation <c>CFData</c> object into a managed array.
	/// Returns false without throwing when the CF API is unavailable or the data is empty.
	/// </summary>
	internal static bool TryReadCFDataBytes(nint cfData, out byte[] bytes)
	{
		try
		{
			if (cfData == nint.Zero)
			{
				bytes = null;
				return false;
			}

			var length = CFDataGetLength(cfData);
			// CFIndex is signed and pointer-sized; values outside 0..int.MaxValue cannot back a
			// managed array.
			if (length < 0 || length > int.MaxValue)
			{
				bytes = null;
				return false;
			}

			var sourcePtr = CFDataGetBytePtr(cfData);
			if (sourcePtr == nint.Zero)
			{
				bytes = null;
				return false;
			}

			bytes = new byte[length];
			Marshal.Copy(sourcePtr, bytes, 0, (int)length);
			return true;
		}
		catch
		{
			bytes = null;
			return false;
		}
	}

	/// <summary>
	/// Allocates a mutable <c>CFDictionary</c> configured with the standard CF type-dictionary
	/// key and value callbacks. Returns false without throwing when constants cannot be resolved.
	/// </summary>
	internal static bool TryCreateMutableDictionary(out nint dictionary)
	{
		try
		{
			// These are struct globals, so their addresses, not their contents, are passed as the
			// callback arguments.
			var keyCallbacks = ResolveExportedSymbolAddress(
				CoreFoundationLibrary,
				"kCFTypeDictionaryKeyCallBacks");
			var valueCallbacks = ResolveExportedSymbolAddress(
				CoreFoundationLibrary,
				"kCFTypeDictionaryValueCallBacks");
			if (keyCallbacks == nint.Zero || valueCallbacks == nint.Zero)
			{
				dictionary = nint.Zero;
				return false;
			}

			// Capacity zero means the dictionary grows without a fixed limit; the CF type
			// callbacks make it retain keys and values it stores.
			dictionary = CFDictionaryCreateMutable(
				nint.Zero,
				nint.Zero,
				keyCallbacks,
				valueCallbacks);
			return dictionary != nint.Zero;
		}
		catch
		{
			dictionary = nint.Zero;
			return false;
		}
	}

	internal static void SetDictionaryValue(nint dictionary, nint key, nint value)
	{
		CFDictionarySetValue(dictionary, key, value);
	}

	/// <summary>
	/// Resolves an exported pointer-typed CF constant (for example,
	/// <c>kSecClassGenericPassword</c>) at runtime without requiring a complete
	/// hand-maintained set of P/Invoke entry points.
	/// </summary>
	internal static bool TryResolveExportedPointerConstant(string library, string symbolName, out nint value)
	{
		try
		{
			var symbolAddress = ResolveExportedSymbolAddress(library, symbolName);
			if (symbolAddress == nint.Zero)
			{
				value = nint.Zero;
				return false;
			}

			// The exported symbol is a global variable holding a CF object pointer, so its value
			// is read from the address rather than using the address itself.
			value = Marshal.ReadIntPtr(symbolAddress);
			return value != nint.Zero;
		}
		catch
		{
			value = nint.Zero;
			return false;
		}
	}

	/// <summary>
	/// Null handles are skipped because CFRelease must not receive zero; native exceptions are
	/// swallowed so cleanup in finally blocks never throws.
	/// </summary>
	internal static void SafeRelease(nint cf)
	{
		if (cf == nint.Zero)
		{
			return;
		}

		try
		{
			CFRelease(cf);
		}
		catch
		{
		}
	}

	private static nint ResolveExportedSymbolAddress(string library, string symbolName)
	{
		try
		{
			var handle = NativeLibrary.Load(library);
			return NativeLibrary.TryGetExport(handle, symbolName, out var address)
				? address
				: nint.Zero;
		}
		catch
		{
			return nint.Zero;
		}
	}
}
