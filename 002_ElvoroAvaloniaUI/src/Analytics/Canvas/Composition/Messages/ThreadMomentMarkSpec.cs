/*
 * Value-type record pairing a role colour with a thread event source, compared by value.
 */
using Elvoro.VisualCore.Analytics.Threads;
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
public readonly record struct ThreadMomentMarkSpec(
	RgbaColor RoleColor,
	ThreadEventSource Source);
