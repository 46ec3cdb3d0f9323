/*
 * Builds one startup argument and starts another copy of the running executable with it. The
 * argument is a plain project root path, "--open-rootless=<path>",
 * "--open-rootless-save-as=<path>" or "--new-project=<catalog index>". The TryRead methods parse
 * the prefixed forms back into a path, a save-as flag or a NewProjectSelection. Launch failures
 * are reported as false rather than thrown, so the calling window stays usable.
 */
using System.Diagnostics;
using System.Reflection;
using Elvoro.AvaloniaUI.Dialogs;

namespace Elvoro.AvaloniaUI.Shell.Files;

/// <summary>
/// Starts a new Avalonia process for document-window commands without inheriting any
/// startup document argument from the current process.
/// </summary>
internal static class AppRelauncher
{
    private const string NewProjectStartupPrefix = "--new-project=";
    private const string RootlessProjectStartupPrefix = "--open-rootless=";
    private const string RootlessProjectSaveAsStartupPrefix = "--open-rootless-save-as=";

    internal static bool TryLaunchNewWindow(string projectRootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRootPath);
        return TryLaunch(projectRootPath);
    }

    internal static bool TryLaunchNewRootlessWindow(string rootlessRootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootlessRootPath);
        return TryLaunch(RootlessProjectStartupPrefix + rootlessRootPath);
    }

    internal static bool TryLaunchNewRootlessWindowForSaveAs(string rootlessRootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootlessRootPath);
        return TryLaunch(RootlessProjectSaveAsStartupPrefix + rootlessRootPath);
    }

    /// <summary>
    /// The selection is encoded as its position in NewProjectChoice.Catalog, found by ==
    /// comparison. If no catalog entry matches, nothing is launched and the method returns false.
    /// </summary>
    internal static bool TryLaunchNewProjectWindow(NewProjectSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        for (int index = 0; index < NewProjectChoice.Catalog.Count; index++)
        {
            if (NewProjectChoice.Catalog[index].Selection == selection)
                return TryLaunch($"{NewProjectStartupPrefix}{index}");
        }

        return false;
    }

    internal static bool TryReadNewProjectSelection(
        string? startupArgument,
        out NewProjectSelection? selection)
    {
        selection = null;
        // Fails on null, a different prefix, a non-integer suffix or an out-of-range index. For
        // example, with a three-entry catalog, "--new-project=2" yields entry 2, while
        // "--new-project=3" or "--new-project=x" returns false with selection left null.
        if (startupArgument is null ||
            !startupArgument.StartsWith(NewProjectStartupPrefix, StringComparison.Ordinal) ||
            !int.TryParse(startupArgument.AsSpan(NewProjectStartupPrefix.Length), out int index) ||
            index < 0 ||
            index >= NewProjectChoice.Catalog.Count)
        {
            return false;
        }

        selection = NewProjectChoice.Catalog[index].Selection;
        return true;
    }

    internal static bool TryReadRootlessProjectPath(
        string? startupArgument,
        out string? rootlessRootPath,
        out bool presentSaveAsImmediately)
    {
        // The save-as form is tried first. Only that form sets presentSaveAsImmediately to true.
        // On the fallback path, rootlessRootPath is set by the second call, whether or not it
        // succeeds.
        if (TryReadPrefixedPath(startupArgument, RootlessProjectSaveAsStartupPrefix, out rootlessRootPath))
        {
            presentSaveAsImmediately = true;
            return true;
        }

        presentSaveAsImmediately = false;
        return TryReadPrefixedPath(startupArgument, RootlessProjectStartupPrefix, out rootlessRootPath);
    }

    private static bool TryReadPrefixedPath(
        string? startupArgument,
        string prefix,
        out string? value)
    {
        value = null;
        if (startupArgument is null || !startupArgument.StartsWith(prefix, StringComparison.Ordinal))
            return false;

        // Everything after the prefix is taken as the path, unchanged. An argument that is only
        // the prefix, or the prefix followed by whitespace, is rejected.
        string candidate = startupArgument[prefix.Length..];
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        value = candidate;
        return true;
    }

    private static bool TryLaunch(string startupArgument)
    {
        try
        {
            string? processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
                return false;

            ProcessStartInfo startInfo = new()
            {
                FileName = processPath,
                UseShellExecute = false,
            };

            // Under the dotnet host, the process path points at dotnet itself. So the entry
            // assembly's dll from the base directory is passed as the first argument, giving
            // "dotnet <name>.dll <startup argument>". A missing assembly name or dll returns
            // false.
            if (IsDotNetHost(processPath))
            {
                string? assemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
                if (string.IsNullOrWhiteSpace(assemblyName))
                    return false;

                string appHostPath = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
                if (!File.Exists(appHostPath))
                    return false;

                startInfo.ArgumentList.Add(appHostPath);
            }

            // ArgumentList passes the argument as a single element, so a path containing spaces
            // reaches the new process intact.
            startInfo.ArgumentList.Add(startupArgument!);
            using Process? process = Process.Start(startInfo);
            // True only means Process.Start returned a process object, not that the new window
            // finished starting.
            return process is not null;
        }
        catch (Exception)
        {
            // Multi-window is an additive action; the source window must remain usable.
            return false;
        }
    }

    /// <summary>
    /// The file name is compared without its extension and ignoring case, so "dotnet" and
    /// "DOTNET.exe" both count as the host.
    /// </summary>
    private static bool IsDotNetHost(string processPath)
        => string.Equals(
            Path.GetFileNameWithoutExtension(processPath),
            "dotnet",
            StringComparison.OrdinalIgnoreCase);
}
