using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.SceneReading;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows
{
    /// <summary>
    /// One metric row inside a node's metrics drawer, driving a central <see
    /// cref="SceneData"/> MetricValue. The number is host-owned presentation state:
    /// typing, buttons, and the stepper sync from the value, and a change only becomes a
    /// command ON COMMIT (blur / Enter / a completed change), not per keystroke, so
    /// partial input never clamps under the cursor and undo stays coherent.
    /// </summary>
    public partial class SceneMetricRowVm :
        ViewModelBase, ISceneMetricReadPresentation
    {
        private readonly SceneData _scene;
        private readonly MetricKey _key;
        private readonly Action<Command> _executeValue;
        private readonly Action<Command> _executeRemove;
        private readonly Func<MetricKeyId, bool> _definitionExists;

        public SceneMetricRowVm(
            SceneData scene,
            MetricKey key,
            double currentValue,
            Action<Command> executeValue,
            Action<Command> executeRemove,
            Func<MetricKeyId, bool> definitionExists)
        {
            _scene = scene;
            _key = key;
            _executeValue = executeValue;
            _executeRemove = executeRemove;
            _definitionExists = definitionExists;
            // The draft starts as the rounded whole number, so 3.6 shows as "4"; the slider and
            // stepper only ever handle integers.
            _valueText = ((int)Math.Round(currentValue)).ToString();
        }

        public MetricKeyId KeyId => _key.Id;
        public string KeyName => _key.Name;
        public string IconGlyph => "gauge";
        public string ColorHex => _key.ColorHex;
        public string RangeHint => $"{SliderMin}–{SliderMax}";

        /// <summary>
        /// Bounds are truncated, not rounded: a key range of 0.5–9.9 gives a slider of 0–9.
        /// </summary>
        public int SliderMin => (int)_key.Min;
        public int SliderMax => (int)_key.Max;

        /// <summary>The slider's two-way home: reads the draft, writes a clamped value into it.</summary>
        public int SliderValue
        {
            // An empty or half-typed draft reads as the minimum, so the slider sits at the low end
            // until the text parses.
            get => int.TryParse(ValueText, out var v) ? v : SliderMin;
            set
            {
                var clamped = Math.Clamp(value, SliderMin, SliderMax);
                var text = clamped.ToString();
                // Skipping an unchanged text avoids a property-change loop between the slider and
                // the draft.
                if (text == ValueText)
                {
                    return;
                }
                ValueText = text;
            }
        }

        [ObservableProperty]
        private string _valueText;

        /// <summary>
        /// Every draft change re-announces SliderValue so the slider follows typing without
        /// committing anything.
        /// </summary>
        partial void OnValueTextChanged(string value) => OnPropertyChanged(nameof(SliderValue));

        /// <summary>
        /// Commits the typed draft: parsed and clamped into range, already-synced zero
        /// domain effect. A non-numeric draft snaps back to the domain value.
        /// </summary>
        public void CommitText()
        {
            if (int.TryParse(ValueText, out var typed))
            {
                // Out-of-range typing is clamped at commit, not while typing: with a range of
                // 0–10, "42" commits as 10.
                Commit(Math.Clamp(typed, SliderMin, SliderMax));
                return;
            }
            // When the scene holds no value for this key, a non-numeric draft is left as typed.
            if (DomainValue() is { } domain)
            {
                SyncFromDomain(domain);
            }
        }

        [RelayCommand]
        private void Increment()
        {
            // An unparsable draft steps up from the minimum, so "+" on empty text commits min+1,
            // capped at the maximum.
            var current = int.TryParse(ValueText, out var v) ? v : SliderMin;
            Commit(Math.Min(current + 1, SliderMax));
        }

        [RelayCommand]
        private void Decrement()
        {
            // Decrement falls back to the maximum instead, so "−" on empty text commits max−1.
            var current = int.TryParse(ValueText, out var v) ? v : SliderMax;
            Commit(Math.Max(current - 1, SliderMin));
        }

        [RelayCommand]
        private void Remove() =>
            _executeRemove(new RemoveSceneMetricValueCommand(_scene, _key.Id));

        /// <summary>Aligns the draft with the domain value (graph re-render after undo/redo).</summary>
        public void SyncFromDomain(double value) =>
            ValueText = ((int)Math.Round(value)).ToString();

        private void Commit(int value)
        {
            // The draft shows the committed number even when no command runs, so clamped input
            // always snaps visibly.
            ValueText = value.ToString();
            // A missing domain value (null) never equals an int, so the first commit for an absent
            // metric always issues a command.
            if (value == DomainValue())
            {
                return;
            }
            // One command per commit keeps undo steps at whole confirmed edits rather than
            // keystrokes.
            _executeValue(new SetSceneMetricValueCommand(_scene, _key.Id, value, _definitionExists));
        }

        private int? DomainValue() =>
            _scene.GetMetricValue(_key.Id) is { } mv ? (int)Math.Round(mv.Value) : null;
    }

    /// <summary>
    /// A pickable entity-type row for the Tags library node: one reference per
    /// library TagType, identity-stable (the underlying type instance).
    /// </summary>
    public sealed class TagTypePickerChoice : IPickerEntity, IEquatable<TagTypePickerChoice>
    {
        public TagTypePickerChoice(TagType type)
        {
            Type = type;
        }

        public TagType Type { get; }

        public string Name => Type.Name;
        public string TypeName => "Tag types";
        public string Display => Type.Name;
        ImageAsset? IPickerEntity.IconAsset => Type.IconAsset;
        /// <summary>
        /// The glyph is offered only when there is no image icon, so an asset icon always wins.
        /// </summary>
        string? IPickerEntity.IconGlyph =>
            Type.IconAsset == null ? TagIconLadder.Glyph(Type) : null;
        PhosphorWeight IPickerEntity.IconWeight => TagIconLadder.Weight(Type);
        string? IPickerEntity.IconColorHex => Type.Color.BodyColor;

        /// <summary>
        /// Equality goes by type id only, so two choices wrapping different instances of one id
        /// count as the same pick.
        /// </summary>
        public bool Equals(TagTypePickerChoice? other) =>
            other is not null && Type.Id == other.Type.Id;

        public override bool Equals(object? obj) => Equals(obj as TagTypePickerChoice);
        public override int GetHashCode() => Type.Id.GetHashCode();
    }
}
