/*
 * Shared enums for transfer conflict choices, undoable operation kinds and
 * drag-drop outcomes.
 */
using System.Runtime.InteropServices.ComTypes;

namespace ZenneDor.Core;

public enum TransferConflictAction { Replace, Skip, Rename, Cancel }

public enum FileUndoKind { Move, Created, Recycled }

public enum FileDropOperation { None, Copy, Move, Shortcut, OpenWith }
