using System.Text.Json;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// Keeps the user's settings in a JSON file beside the other per-user data. A missing or unreadable
/// file gives the defaults; <see cref="Apply"/> writes the file atomically and reports whether it
/// could, and only a saved change becomes <see cref="Current"/>.
/// </summary>
public sealed class UserSettingsService : ISettingsService
{
    private static readonly string DefaultSettingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Elvoro",
        "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _settingsFilePath;

    public UserSettingsService()
        : this(DefaultSettingsFilePath)
    {
    }

    public UserSettingsService(string settingsFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsFilePath);
        _settingsFilePath = settingsFilePath;
        Current = Load(settingsFilePath);
    }

    public UserSettings Current { get; private set; }

    public event Action<UserSettings>? Changed;

    /// <summary>Shows <paramref name="settings"/> to listeners without storing them.</summary>
    public void Preview(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Changed?.Invoke(settings);
    }

    /// <summary>
    /// Saves <paramref name="settings"/> and makes them current. Returns false, leaving
    /// <see cref="Current"/> as it was, when the file cannot be written.
    /// </summary>
    public bool Apply(UserSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            string? directory = Path.GetDirectoryName(_settingsFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            AtomicFileWriter.WriteAllText(_settingsFilePath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }

        Current = settings;
        Changed?.Invoke(settings);
        return true;
    }

    private static UserSettings Load(string settingsFilePath)
    {
        try
        {
            if (!File.Exists(settingsFilePath))
                return new UserSettings();
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(settingsFilePath), JsonOptions) ?? new UserSettings();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A damaged or unreadable file falls back to the defaults rather than stopping startup.
            return new UserSettings();
        }
    }
}
