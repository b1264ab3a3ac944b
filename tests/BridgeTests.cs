// The bridge that the native caller uses: object slots, list handles, EDP checks, callbacks,
// path helpers and the conversion of a picked entry.
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using CloudStoragePicker;
using WebDAVService;
using Xunit;
using V205 = CloudStoragePicker.V205;

/// <summary>
/// Drives the bridge through raw pointers to slot structs on the stack, so each test destroys or
/// releases what it constructs; HandleOf shows whether a slot's handle was kept, duplicated or
/// zeroed.
/// </summary>
public unsafe class BridgeTests
{
    /// <summary>
    /// Reads the slot's first eight bytes as a long; 0 is what the tests expect after a slot is
    /// destroyed or released.
    /// </summary>
    private static long HandleOf(void* slot) => *(long*)slot;

    [Fact]
    public void ObjectSlotsHoldRebindCopyAndRelease()
    {
        var picker = new V205.Picker();
        var other = new V205.Picker();
        GcrootPicker slot, source;
        Module1.Construct(&slot);
        Module1.Construct(&source);
        Module1.Assign(&source, picker);
        // Taken right after Construct, so the check below proves the handle survived both the
        // slot-to-slot copy and the value assignment, with only its target changing.
        long handle = HandleOf(&slot);
        Module1.Assign(&slot, &source);
        Assert.Same(picker, Module1.ToValue(&slot));
        Module1.Assign(&slot, other);
        Assert.Equal(handle, HandleOf(&slot));
        Assert.Same(other, Module1.GetTarget(&slot));
        // Each slot owns its own handle, so both are destroyed; Destroy writes 0 into the slot.
        Module1.Destroy(&slot);
        Module1.Destroy(&source);
        Assert.Equal(0, HandleOf(&slot));

        var host = new V205.PickerHost();
        GcrootPickerHost hostSlot, copy;
        Module1.Construct(&hostSlot);
        Module1.Assign(&hostSlot, host);
        // ConstructCopy allocates a second handle to the same host, so the copy still reaches the
        // host after the original is destroyed.
        Module1.ConstructCopy(&copy, &hostSlot);
        Assert.NotEqual(HandleOf(&hostSlot), HandleOf(&copy));
        Module1.Destroy(&hostSlot);
        Assert.Same(host, Module1.GetTarget(&copy));
        Module1.Destroy(&copy);

        var list = new V205.SharedList();
        GcrootSharedList listSlot;
        Module1.Construct(&listSlot, list);
        Assert.Same(list, Module1.ToValue(&listSlot));
        Module1.Destroy(&listSlot);
    }

    [Fact]
    public void ListHandlesAllocateAssignReadAndRelease()
    {
        var first = new V205.DownloadList();
        var second = new V205.DownloadList();
        DownloadListHandle slot;
        Module1.Construct(&slot, first);
        long handle = HandleOf(&slot);
        Assert.Same(first, Module1.ReadDownloadList(&slot));
        // Rebinds in place: the handle taken after Construct stays the same while Peek now gives
        // the second list.
        Module1.AssignDownloadList(&slot, second);
        Assert.Equal(handle, HandleOf(&slot));
        Assert.Same(second, Module1.PeekDownloadList(&slot));
        Module1.ReleaseDownloadListHandle(&slot);
        Assert.Equal(0, HandleOf(&slot));

        var renames = new RenameList();
        RenameListHandle renameSlot;
        Module1.AllocateRenameListHandle(&renameSlot, renames);
        Assert.Same(renames, Module1.ReadRenameList(&renameSlot));
        Module1.ReleaseRenameListHandle(&renameSlot);
        Assert.Equal(0, HandleOf(&renameSlot));
    }

    [Fact]
    public void EdpChecksDecideOnManagedFolders()
    {
        // PickerManager.Instance is one shared object, so the folder added here would reach other
        // tests; the finally block clears the list again.
        PickerManager.Instance.ManagedFolders.Add("/Finance");
        NativePicker bridge;
        // The bridge's leading field is a string slot, built and destroyed through the
        // GcrootString overloads; a failing check leaves its message there.
        Module1.Construct((GcrootString*)&bridge);
        try
        {
            fixed (char* beneath = "/finance/Reports", elsewhere = "/Financed", intoManaged = "https://cloud.test/Finance/q3.xlsx", outside = "https://cloud.test/Public/q3.xlsx")
            {
                // With the root /Finance, /finance/Reports counts as managed: case is ignored and
                // a folder matches the root itself or anything under root plus a slash.
                Assert.True(Module1.IsCloudFolderManaged(&bridge, beneath));
                // /Financed starts with /Finance but not with /Finance/, so the separator keeps a
                // bare name prefix from matching.
                Assert.False(Module1.IsCloudFolderManaged(&bridge, elsewhere));
                // The link's path /Finance/q3.xlsx lies under a managed folder, so sharing is
                // refused; the Public path does not, so it is allowed.
                Assert.False(Module1.IsSharedLinkAllowed(&bridge, intoManaged));
                Assert.True(Module1.IsSharedLinkAllowed(&bridge, outside));
            }
            Assert.Null(Module1.GetTarget((GcrootString*)&bridge));
        }
        finally
        {
            PickerManager.Instance.ManagedFolders.Clear();
            Module1.Destroy((GcrootString*)&bridge);
        }
    }

    [Fact]
    public void FailingEdpCheckAnswersFalseAndLeavesItsMessage()
    {
        NativePicker bridge;
        Module1.Construct((GcrootString*)&bridge);
        // A null folder makes the check throw; the bridge answers false and keeps the exception
        // message, which names the cloudFolder parameter.
        Assert.False(Module1.IsCloudFolderManaged(&bridge, null));
        Assert.Contains("cloudFolder", Module1.GetTarget((GcrootString*)&bridge));
        fixed (char* noUrl = "no link")
            Assert.False(Module1.IsSharedLinkAllowed(&bridge, noUrl));
        Assert.Contains("URI", Module1.GetTarget((GcrootString*)&bridge));
        Module1.Destroy((GcrootString*)&bridge);
    }

    [Fact]
    public void ToCallbackHandleGivesTheStructureOnlyWhenItHoldsACallback()
    {
        // Only the first eight bytes decide: a null pointer or zero there gives IntPtr.Zero, and
        // any nonzero value gives the structure's own address.
        NativeCallbackStructure callback = default;
        Assert.Equal(IntPtr.Zero, Module1.ToCallbackHandle(null, null));
        Assert.Equal(IntPtr.Zero, Module1.ToCallbackHandle(null, &callback));
        *(long*)&callback = 0x1000;
        Assert.Equal(new IntPtr(&callback), Module1.ToCallbackHandle(null, &callback));

        Assert.True(Module1.GetNullPointer(null, &callback) == null);
        Assert.False(Module1.Unsupported(null, (void*)null, null, null, (ulong*)null));
        Assert.False(Module1.Unsupported(null, &callback, null, null, (void*)null));
        Assert.False(Module1.Unsupported(null, null, null, 0, null));
    }

    [Fact]
    public void PathAndListHelpers()
    {
        bool hadWildcard;
        // Worked inputs: \Docs\*.* loses its wildcard and sets the flag, \Docs comes back
        // unchanged with the flag false, and ;a;;b; drops its empty items.
        fixed (char* wildcard = "\\Docs\\*.*", plain = "\\Docs", list = ";a;;b;")
        {
            Assert.Equal("\\Docs", Module1.TrimWildcardSuffix(wildcard, &hadWildcard));
            Assert.True(hadWildcard);
            Assert.Equal("\\Docs", Module1.TrimWildcardSuffix(plain, &hadWildcard));
            Assert.False(hadWildcard);
            Assert.Equal(new[] { "a", "b" }, Module1.SplitSemicolonList(list));
        }
        Assert.Null(Module1.TrimWildcardSuffix(null, &hadWildcard));
        Assert.False(hadWildcard);
        Assert.Null(Module1.SplitSemicolonList(null));
    }

    [Fact]
    public void ForwardPickerEntryFillsTheNativeRecord()
    {
        var picker = new V205.Picker { PickerCreatorId = "creator", PickerAuthId = null, AuthNickName = "Nick" };
        // Ten characters over a record field, so the name is cut to FieldLength minus 1
        // characters, leaving the last place for the zero at which new string(char*) stops.
        string longName = new string('n', PickerEntryRecord.FieldLength + 10);
        PickerEntryRecord record;
        Module1.ForwardPickerEntry(picker, new WebDAVEntry("id-7", longName), true, (NativePickerEntry*)&record);
        Assert.Equal("creator", new string(record.CreatorId));
        Assert.Equal("", new string(record.AuthId));
        Assert.Equal("Nick", new string(record.NickName));
        Assert.Equal("id-7", new string(record.EntryId));
        Assert.Equal(longName.Substring(0, PickerEntryRecord.FieldLength - 1), new string(record.EntryName));
        Assert.Equal(1, record.Flag);
    }

    // Reads the holder's private callback pointer (Mono's reflection reads pointer fields wrongly).
    private static readonly Func<CallbackHolder, IntPtr> Current = ReadCallbackField();

    /// <summary>
    /// Owning the dynamic method by CallbackHolder with visibility checks skipped lets its IL load
    /// the private callback field directly.
    /// </summary>
    private static Func<CallbackHolder, IntPtr> ReadCallbackField()
    {
        var read = new DynamicMethod("ReadCallback", typeof(IntPtr), new[] { typeof(CallbackHolder) }, typeof(CallbackHolder), true);
        ILGenerator il = read.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, typeof(CallbackHolder).GetField("callback", BindingFlags.Instance | BindingFlags.NonPublic));
        il.Emit(OpCodes.Ret);
        return (Func<CallbackHolder, IntPtr>)read.CreateDelegate(typeof(Func<CallbackHolder, IntPtr>));
    }

    [Fact]
    public void CallbackHolderSuspendsAndRestoresItsHandle()
    {
        NativeCallbackStructure callback;
        *(long*)&callback = 0x2000;
        var handle = (NativeCallbackStructure*)Module1.ToCallbackHandle(null, &callback);
        var holder = new CallbackHolder();
        holder.SetCallbackHandle(handle);
        // ClearCallback zeroes the live field, and RestoreCallback brings back the handle set
        // before it.
        holder.ClearCallback();
        Assert.Equal(IntPtr.Zero, Current(holder));
        holder.RestoreCallback();
        Assert.Equal((IntPtr)handle, Current(holder));
        holder.ClearCallback();
        // ClearCallbackHandle after a fresh set still leaves RestoreCallback able to put that
        // handle back.
        holder.SetCallbackHandle(handle);
        holder.ClearCallbackHandle();
        holder.RestoreCallback();
        Assert.Equal((IntPtr)handle, Current(holder));
    }

    [Fact]
    public void CallbackHolderSlotIsCopiedAndReleased()
    {
        var holder = new CallbackHolder();
        GcHandleRef slot, copy;
        *(IntPtr*)&slot = GCHandle.ToIntPtr(GCHandle.Alloc(holder));
        // CopyGcHandleRef allocates a separate handle to the same holder, so each slot is released
        // on its own: Destroy zeroes the original and ReleaseGcHandleRef zeroes the copy.
        GcHandleRef.CopyGcHandleRef(&copy, &slot);
        Assert.NotEqual(HandleOf(&slot), HandleOf(&copy));
        Assert.Same(holder, GCHandle.FromIntPtr(*(IntPtr*)&copy).Target);
        Module1.Destroy((CallbackHolder*)&slot);
        Assert.Equal(0, HandleOf(&slot));
        GcHandleRef.ReleaseGcHandleRef(&copy);
        Assert.Equal(0, HandleOf(&copy));
    }
}
