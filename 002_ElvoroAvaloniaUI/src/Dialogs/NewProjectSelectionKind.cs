/*
 * The four ways a new project can start: a template, one of two imports, or the sample.
 */
namespace Elvoro.AvaloniaUI.Dialogs;

internal enum NewProjectSelectionKind { Template, ManuscriptImport, ScrivenerImport, Sample }
