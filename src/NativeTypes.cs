/*
 * Keeps a native callback pointer for the picker callback interfaces and declares the fixed-size
 * value types that carry native data by pointer. CallbackHolder holds the current
 * NativeCallbackStructure pointer plus one saved copy: ClearCallback followed by RestoreCallback suspends the callback and
 * then puts it back, while SetCallbackHandle installs a pointer directly. GcHandleRef is an
 * eight-byte slot holding a GCHandle value. Its copy operation allocates a second handle to the
 * same object, and its release operation frees the handle and zeroes the slot. The NativeBlock
 * structs expose no members; each one reserves its byte size through StructLayout and declares a
 * single field.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CloudStoragePicker;
using CloudStorageService;
using Microsoft.VisualC;
using WebDAVService;

internal partial class CallbackHolder : IPickerCallback, IPickerRangeDownloadCallback
{
    /// <summary>
    /// Zero means no callback is installed. SetCallbackHandle, ClearCallbackHandle, ClearCallback
    /// and RestoreCallback all write this field.
    /// </summary>
    private unsafe NativeCallbackStructure* callback;
    /// <summary>
    /// Written only by the constructor and by ClearCallback; RestoreCallback copies it back into
    /// callback.
    /// </summary>
    private unsafe NativeCallbackStructure* savedCallback;
    private bool firstFlag;
    private bool secondFlag;
    private bool thirdFlag;

    public unsafe CallbackHolder()
    {
      // Both pointers start at zero, so calling RestoreCallback before any ClearCallback leaves
      // callback at zero.
      callback = (NativeCallbackStructure*) 0;
      savedCallback = (NativeCallbackStructure*) 0;
      firstFlag = false;
      secondFlag = false;
    }

    public unsafe void SetCallbackHandle(NativeCallbackStructure* f)
    {
      // The pointer is stored before it is passed to ResetFlags, so callback already holds f while
      // ResetFlags runs.
      callback = f;
      ResetFlags(f);
    }

    /// <summary>
    /// Drops the current pointer but leaves savedCallback alone, so a later RestoreCallback can
    /// still bring back the pointer saved by the last ClearCallback.
    /// </summary>
    public unsafe void ClearCallbackHandle() => callback = (NativeCallbackStructure*) 0;

    public virtual unsafe void ClearCallback()
    {
      // The save happens every time. If ClearCallback runs twice in a row, the second call saves
      // the zero left by the first, and a following RestoreCallback then restores zero.
      savedCallback = callback;
      callback = (NativeCallbackStructure*) 0;
    }

    /// <summary>
    /// Leaves savedCallback as it is, so calling RestoreCallback twice in a row gives the same
    /// pointer both times.
    /// </summary>
    public virtual unsafe void RestoreCallback() => callback = savedCallback;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct GcHandleRef
{
    /// <summary>
    /// The declared Size fixes the struct at eight bytes; the methods read and write only the first
    /// pointer-sized part, where the handle value lives.
    /// </summary>
    private long value;

    /// <summary>
    /// Reads the source's handle, takes its target and allocates a new Normal handle to it. Target
    /// and source therefore end up with distinct handles to one object, and each must be released
    /// on its own. The target's previous handle value is overwritten without being freed.
    /// </summary>
    [SpecialName]
    public static unsafe void CopyGcHandleRef(GcHandleRef* target, GcHandleRef* source) => *(void**) target = ((IntPtr) GCHandle.Alloc(((GCHandle) new IntPtr(*(void**) source)).Target)).ToPointer();

    [SpecialName]
    public static unsafe void ReleaseGcHandleRef(GcHandleRef* target)
    {
      // Freeing lets the object be collected once nothing else references it; the slot is then
      // zeroed, so it no longer keeps the freed handle's value.
      GCHandle handle = (GCHandle) new IntPtr(*(void**) target);
      handle.Free();
      *(void**) target = (void*) IntPtr.Zero;
    }
}

/// <summary>
/// An opaque 8232-byte block. The declared long names only the first eight bytes, and the explicit
/// Size reserves the rest.
/// </summary>
[UnsafeValueType]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8232)]
[MiscellaneousBits(64)]
[NativeCppClass]
internal struct NativeBlock01
{
    private long data;
}

/// <summary>
/// Here the single long fills the whole declared size of eight bytes, as it does in most of the
/// small blocks below.
/// </summary>
[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
internal struct NativeBlock02
{
    private long data;
}

[NativeCppClass]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct LanguageSupport
{
    private long data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
internal struct GcrootString
{
    private long data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct GcrootPickerHost
{
    private long data;
}

[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct GcrootPicker
{
    private long data;
}

[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct GcrootPickerCreator
{
    private long data;
}

/// <summary>
/// Reserves 4120 bytes with one long declared; NativeBlock23 and NativeBlock26 have this same size.
/// </summary>
[NativeCppClass]
[MiscellaneousBits(64)]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 4120)]
[DebugInfoInPDB]
internal struct NativeBlock08
{
    private long data;
}

/// <summary>
/// Declares an int rather than a long, so only the first four of its 3484 bytes are named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 3484)]
[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
[UnsafeValueType]
internal struct NativeBlock09
{
    private int data;
}

/// <summary>
/// Reserves 8064 bytes, of which only the first eight are named by the field.
/// </summary>
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 8064)]
[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
internal struct NativeBlock10
{
    private long data;
}

[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct NativePicker
{
    private long data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
internal struct NativeCallbackStructure
{
    private long data;
}

[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct GcrootCultureInfo
{
    private long data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct GcrootSynchronizationContext
{
    private long data;
}

[NativeCppClass]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct GcrootDownloadList
{
    private long data;
}

[MiscellaneousBits(65)]
[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct GcrootUploadList
{
    private long data;
}

[DebugInfoInPDB]
[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct GcrootSharedList
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[NativeCppClass]
[DebugInfoInPDB]
internal struct GcrootRenameList
{
    private long data;
}

[DebugInfoInPDB]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct GcrootMoveCopyList
{
    private long data;
}

[MiscellaneousBits(65)]
[DebugInfoInPDB]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct DownloadListHandle
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[NativeCppClass]
internal struct UploadListHandle
{
    private long data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
internal struct SharedListHandle
{
    private long data;
}

[MiscellaneousBits(64)]
[NativeCppClass]
[UnsafeValueType]
[StructLayout(LayoutKind.Sequential, Size = 4120)]
[DebugInfoInPDB]
internal struct NativeBlock23
{
    private long data;
}

[NativeCppClass]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct RenameListHandle
{
    private long data;
}

[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct MoveCopyListHandle
{
    private long data;
}

[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 4120)]
[MiscellaneousBits(64)]
[UnsafeValueType]
[NativeCppClass]
internal struct NativeBlock26
{
    private long data;
}

/// <summary>
/// Reserves 2108 bytes with an int field, so the first four bytes are named and 2104 are reserved
/// space.
/// </summary>
[UnsafeValueType]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 2108)]
[NativeCppClass]
[DebugInfoInPDB]
internal struct NativeBlock27
{
    private int data;
}

[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct ModuleAnchor
{
    private long data;
}

[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
internal struct NativeBlock29
{
    private long data;
}

[MiscellaneousBits(64)]
[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock30
{
    private long data;
}

/// <summary>
/// A 10064-byte block; ForwardPickerEntry receives a pointer to it and passes that pointer straight
/// on.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 10064)]
[MiscellaneousBits(65)]
[UnsafeValueType]
[NativeCppClass]
[DebugInfoInPDB]
internal struct NativePickerEntry
{
    private long data;
}

[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[NativeCppClass]
internal struct NativeBlock32
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
internal struct NativeBlock33
{
    private long data;
}

[MiscellaneousBits(64)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct NativeBlock34
{
    private long data;
}

/// <summary>
/// Reserves 56 bytes, of which the long names the first eight.
/// </summary>
[DebugInfoInPDB]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 56)]
[MiscellaneousBits(64)]
internal struct NativeBlock35
{
    private long data;
}

[NativeCppClass]
[MiscellaneousBits(64)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock36
{
    private long data;
}

/// <summary>
/// Size 49 is not a multiple of eight, yet the field is a long; the declared Size sets the total,
/// which is the long plus 41 more bytes.
/// </summary>
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 49)]
[NativeCppClass]
[UnsafeValueType]
[DebugInfoInPDB]
internal struct NativeBlock37
{
    private long data;
}

/// <summary>
/// Reserves 52 bytes with an int field, leaving 48 bytes unnamed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 52)]
[NativeCppClass]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
internal struct NativeBlock38
{
    private int data;
}

[DebugInfoInPDB]
[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 36)]
internal struct NativeBlock39
{
    private int data;
}

[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct NativeBlock40
{
    private int data;
}

/// <summary>
/// Reserves 4112 bytes with one long declared.
/// </summary>
[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 4112)]
[UnsafeValueType]
[MiscellaneousBits(65)]
internal struct NativeBlock41
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[NativeCppClass]
[DebugInfoInPDB]
internal struct NativeBlock42
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[NativeCppClass]
[DebugInfoInPDB]
internal struct NativeBlock43
{
    private long data;
}

[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
[MiscellaneousBits(65)]
internal struct NativeBlock44
{
    private long data;
}

[MiscellaneousBits(65)]
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
internal struct NativeBlock45
{
    private long data;
}

[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
[MiscellaneousBits(65)]
internal struct NativeBlock46
{
    private long data;
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
internal struct NativeBlock47
{
    private long data;
}

[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct NativeBlock48
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
[NativeCppClass]
[DebugInfoInPDB]
internal struct NativeBlock49
{
    private long data;
}

[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
internal struct NativeBlock50
{
    private long data;
}

/// <summary>
/// Reserves 4208 bytes; NativeBlock53 has the same size and field.
/// </summary>
[MiscellaneousBits(64)]
[NativeCppClass]
[UnsafeValueType]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 4208)]
internal struct NativeBlock51
{
    private long data;
}

/// <summary>
/// Size 4 equals the size of the int, so this block consists of exactly that field.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 4)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct NativeBlock52
{
    private int data;
}

[MiscellaneousBits(64)]
[UnsafeValueType]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 4208)]
[NativeCppClass]
internal struct NativeBlock53
{
    private long data;
}

[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 8)]
[MiscellaneousBits(65)]
internal struct NativeBlock54
{
    private long data;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[NativeCppClass]
internal struct NativeBlock55
{
    private long data;
}

/// <summary>
/// Reserves 12 bytes, room for three ints, of which only the first is named.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 12)]
[MiscellaneousBits(65)]
[DebugInfoInPDB]
internal struct NativeBlock56
{
    private int data;
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(65)]
internal struct NativeBlock57
{
    private int data;
}

[NativeCppClass]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 20)]
[MiscellaneousBits(65)]
internal struct NativeBlock58
{
    private int data;
}

[MiscellaneousBits(65)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct NativeBlock59
{
    private int data;
}

/// <summary>
/// Reserves 55 bytes, an odd size like NativeBlock37, with the long covering the first eight.
/// </summary>
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 55)]
[NativeCppClass]
[MiscellaneousBits(65)]
[UnsafeValueType]
internal struct NativeBlock60
{
    private long data;
}

/// <summary>
/// Reserves 68 bytes with an int naming the first four.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 68)]
[DebugInfoInPDB]
[MiscellaneousBits(65)]
[NativeCppClass]
internal struct NativeBlock61
{
    private int data;
}

/// <summary>
/// Only a two-byte short is declared, while Size reserves 16 bytes.
/// </summary>
[NativeCppClass]
[MiscellaneousBits(65)]
[StructLayout(LayoutKind.Sequential, Size = 16)]
[DebugInfoInPDB]
internal struct NativeBlock62
{
    private short data;
}
