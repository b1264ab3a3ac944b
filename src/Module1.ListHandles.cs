/*
 * Lets native code hold managed DownloadList, UploadList, SharedList, RenameList and MoveCopyList
 * objects through handle slots, where each *Handle pointer addresses a pointer-sized slot holding
 * a GCHandle value. Allocate writes a new handle into the slot, and Read and Peek cast its target
 * back to the list type. Assign rebinds an existing handle to another object, and Release frees
 * the handle and zeroes the slot. A slot is expected to go through one allocation, any number of
 * reads or assigns, then exactly one release. ForwardPickerEntry is separate: it passes a picked
 * cloud entry onward together with the picker's account fields.
 */
using System;
using System.Runtime.InteropServices;
using CloudStoragePicker;

internal partial class Module1
{
    // Native code wrappers
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void ReleaseDownloadListHandle(DownloadListHandle* ppDownloadList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppDownloadList);
        // The slot holds the value of a GCHandle turned into an IntPtr, so casting it back yields
        // that same handle; the slot must still hold a live handle when this runs.
        GCHandle gcHandle = (GCHandle)handlePtr;
        // Free and release the GCHandle (handle to the managed object)
        gcHandle.Free();
        // Zero the handle to the object, so that it cannot be freed again
        *(void**)ppDownloadList = (void*)IntPtr.Zero;
    }

    /// <summary>
    /// Rebinds an already allocated handle to a new DownloadList instead of allocating one. The
    /// slot's value stays the same, so every native holder of it now reaches the new object, and
    /// the old list becomes collectible unless something else references it.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe DownloadListHandle* AssignDownloadList(DownloadListHandle* ppDownloadList, DownloadList ppDownloadListManaged)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppDownloadList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        // GCHandle is a struct, but setting Target on this local copy updates the handle entry
        // itself, so nothing needs to be written back to the slot.
        gcHandle.Target = ppDownloadListManaged;
        // Returns the same slot pointer it was given, unchanged.
        return ppDownloadList;
    }

    /// <summary>
    /// Casts the handle's current target to DownloadList, so a rebound target is seen at once; if
    /// the target was set to null, the result is null.
    /// </summary>
    internal static unsafe DownloadList ReadDownloadList(DownloadListHandle* ppDownloadList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppDownloadList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        return (DownloadList)gcHandle.Target;
    }
    /// <summary>
    /// Gives the same result as ReadDownloadList in one expression; neither method frees or changes
    /// the handle.
    /// </summary>
    internal static unsafe DownloadList PeekDownloadList(DownloadListHandle* ppDownloadList)
    {
        return (DownloadList)((GCHandle)(new IntPtr(*(void**)ppDownloadList))).Target;
    }

    /// <summary>
    /// GCHandle.Alloc makes a Normal handle, which keeps the UploadList alive without pinning it.
    /// The slot's previous contents are overwritten without being freed, so a slot that holds a
    /// live handle must be released first or that handle stays allocated.
    /// </summary>
    internal static unsafe UploadListHandle* AllocateUploadListHandle(UploadListHandle* ppUploadList, UploadList ppUploadListManaged)
    {
        *(void**)ppUploadList = ((IntPtr)GCHandle.Alloc(ppUploadListManaged)).ToPointer();
        return ppUploadList;
    }

    /// <summary>
    /// Must run once for each AllocateUploadListHandle call; until then the UploadList stays
    /// reachable even when no managed reference to it remains.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void ReleaseUploadListHandle(UploadListHandle* ppUploadList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppUploadList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        // Free and release the GCHandle (handle to the managed object)
        gcHandle.Free();
        // Zero the handle to the object, so that it cannot be freed again
        *(void**)ppUploadList = (void*)IntPtr.Zero;
    }

    internal static unsafe UploadList ReadUploadList(UploadListHandle* ppUploadList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppUploadList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        return (UploadList)gcHandle.Target;
    }
    internal static unsafe UploadList PeekUploadList(UploadListHandle* ppUploadList)
    {
        return (UploadList)((GCHandle)(new IntPtr(*(void**)ppUploadList))).Target;
    }

    /// <summary>
    /// Each call creates a fresh handle, so allocating into two slots gives two handles, and each
    /// must be released separately.
    /// </summary>
    internal static unsafe SharedListHandle* AllocateSharedListHandle(SharedListHandle* ppSharedList, SharedList ppSharedListManaged)
    {
        *(void**)ppSharedList = ((IntPtr)GCHandle.Alloc(ppSharedListManaged)).ToPointer();
        return ppSharedList;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void ReleaseSharedListHandle(SharedListHandle* ppSharedList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppSharedList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        // Free and release the GCHandle (handle to the managed object)
        gcHandle.Free();
        // Zero the handle to the object, so that it cannot be freed again
        *(void**)ppSharedList = (void*)IntPtr.Zero;
    }

    /// <summary>
    /// Works like AssignDownloadList: the SharedList behind the existing handle is swapped, and the
    /// slot's value is left unchanged.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe SharedListHandle* AssignSharedList(SharedListHandle* ppSharedList, SharedList ppSharedListManaged)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppSharedList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        gcHandle.Target = ppSharedListManaged;
        return ppSharedList;
    }

    internal static unsafe SharedList ReadSharedList(SharedListHandle* ppSharedList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppSharedList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        return (SharedList)gcHandle.Target;
    }
    internal static unsafe SharedList PeekSharedList(SharedListHandle* ppSharedList)
    {
        return (SharedList)((GCHandle)(new IntPtr(*(void**)ppSharedList))).Target;
    }

    /// <summary>
    /// Stores a new Normal handle to the RenameList in the slot, overwriting whatever value the
    /// slot held before.
    /// </summary>
    internal static unsafe RenameListHandle* AllocateRenameListHandle(RenameListHandle* ppRenameList, RenameList ppRenameListManaged)
    {
        *(void**)ppRenameList = ((IntPtr)GCHandle.Alloc(ppRenameListManaged)).ToPointer();
        return ppRenameList;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void ReleaseRenameListHandle(RenameListHandle* ppRenameList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppRenameList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        // Free and release the GCHandle (handle to the managed object)
        gcHandle.Free();
        // Zero the handle to the object, so that it cannot be freed again
        *(void**)ppRenameList = (void*)IntPtr.Zero;
    }

    /// <summary>
    /// Rebinds the existing handle; this assumes the slot was filled by AllocateRenameListHandle
    /// and has not yet been released.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe RenameListHandle* AssignRenameList(RenameListHandle* ppRenameList, RenameList ppRenameListManaged)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppRenameList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        gcHandle.Target = ppRenameListManaged;
        return ppRenameList;
    }

    internal static unsafe RenameList ReadRenameList(RenameListHandle* ppRenameList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppRenameList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        return (RenameList)gcHandle.Target;
    }
    internal static unsafe RenameList PeekRenameList(RenameListHandle* ppRenameList)
    {
        return (RenameList)((GCHandle)(new IntPtr(*(void**)ppRenameList))).Target;
    }

    /// <summary>
    /// Stores a new Normal handle to the MoveCopyList in the slot; ReleaseMoveCopyListHandle is the
    /// matching release.
    /// </summary>
    internal static unsafe MoveCopyListHandle* AllocateMoveCopyListHandle(MoveCopyListHandle* ppMoveCopyList, MoveCopyList ppMoveCopyListManaged)
    {
        *(void**)ppMoveCopyList = ((IntPtr)GCHandle.Alloc(ppMoveCopyListManaged)).ToPointer();
        return ppMoveCopyList;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void ReleaseMoveCopyListHandle(MoveCopyListHandle* ppMoveCopyList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppMoveCopyList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        // Free and release the GCHandle (handle to the managed object)
        gcHandle.Free();
        // Zero the handle to the object, so that it cannot be freed again
        *(void**)ppMoveCopyList = (void*)IntPtr.Zero;
    }

    internal static unsafe MoveCopyList ReadMoveCopyList(MoveCopyListHandle* ppMoveCopyList)
    {
        // Cast the pointer to IntPtr and then to GCHandle
        IntPtr handlePtr = new IntPtr(*(void**)ppMoveCopyList);
        GCHandle gcHandle = (GCHandle)handlePtr;
        return (MoveCopyList)gcHandle.Target;
    }
    internal static unsafe MoveCopyList PeekMoveCopyList(MoveCopyListHandle* ppMoveCopyList)
    {
        return (MoveCopyList)((GCHandle)(new IntPtr(*(void**)ppMoveCopyList))).Target;
    }

    /// <summary>
    /// The flag is marshaled as a single byte (U1); nativeBlock points to a 10064-byte
    /// NativePickerEntry that this method passes on without reading.
    /// </summary>
    internal static unsafe void ForwardPickerEntry(Picker picker, CloudStorageService.ICloudEntry entry, [MarshalAs(UnmanagedType.U1)] bool flag, NativePickerEntry* nativeBlock)
    {
        // Only the picker's creator id, auth id and auth nickname are read from picker, so the
        // picker object itself is not handed to WritePickerEntry.
        WritePickerEntry(picker.PickerCreatorId, picker.PickerAuthId, picker.AuthNickName, entry, flag, nativeBlock);
    }
}
