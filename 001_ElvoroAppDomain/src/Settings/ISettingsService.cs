namespace Elvoro.AppDomain.Settings;

/// <summary>
/// Live-preview settings service. <see cref="Preview"/> applies to the running UI
/// without persisting; <see cref="Apply"/> persists and re-sets <see cref="Current"/>;
/// revert = <c>Preview(Current)</c> — the last persisted value. <see cref="Changed"/> fires on
/// every Preview and Apply, so subscribers are idempotent appliers.
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// Always the last value given to Apply, never a preview, so Preview(Current) reverts an
    /// unsaved preview.
    /// </summary>
    UserSettings Current { get; }

    /// <summary>
    /// Changes the running UI without writing the file; Current keeps its old value.
    /// </summary>
    void Preview(UserSettings settings);

    /// <returns><c>true</c> if the file was written; <c>false</c> = in-memory only (unwritable user folder).</returns>
    bool Apply(UserSettings settings);

    /// <summary>
    /// Raised for previews as well as applies, so handlers may get the same settings twice and must
    /// apply them again without side effects.
    /// </summary>
    event Action<UserSettings>? Changed;
}
