/*
 * The result a message dialog returns and the tone it is shown in.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

public enum MessageResult { Cancel, Primary, Secondary }

public enum MessageTone { Info, Warning, Danger }
