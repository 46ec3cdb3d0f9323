/*
 * A picker entity that also exposes a Guid identity.
 */
namespace Elvoro.AvaloniaUI.Shared.Picker;

public interface IIdentifiedPickerEntity : IPickerEntity
{
    Guid EntityId { get; }
}
