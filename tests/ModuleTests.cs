// Start-up, shut-down, the global lock, the exit lists and ResolveMethod. Module1's static
// constructor has run the start before any test touches it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

/// <summary>
/// Checks Module1's shared statics; tests that change exit lists, reason fields, lock counts or
/// domain counts put them back, since every test here sees the same state.
/// </summary>
public unsafe class ModuleTests
{
    /// <summary>
    /// Records the order in which exit entries run.
    /// </summary>
    private static readonly List<string> Ran = new List<string>();

    private static void First() => Ran.Add("first");
    private static void Second() => Ran.Add("second");
    private static void Process() => Ran.Add("process");
    private static void Fails() => throw new InvalidOperationException("exit entry failed");

    /// <summary>
    /// The list end is kept XOR-encoded: it is decoded to the real next slot, the raw function
    /// pointer goes there, and the end moves one pointer on and is encoded again.
    /// </summary>
    private static void AddExitEntry(ref void* end, delegate*<void> entry)
    {
        void** slot = (void**)Module1.XorWithExitListKey(end);
        *slot = (void*)entry;
        end = Module1.XorWithExitListKey(slot + 1);
    }

    [Fact]
    public void FirstUseStartsTheModule()
    {
        Assert.False(Module1.NeedsInitialization());
        Assert.True(Module1.NeedsUninitialization());
        Assert.Equal(LanguageSupportState.Initialized, Module1.vtablesState);
        Assert.Equal(LanguageSupportState.Initialized, Module1.perProcessState);
        Assert.Equal(LanguageSupportState.Initialized, Module1.nativeState);
        Assert.Equal(LanguageSupportState.Initialized, Module1.perAppDomainState);
        Assert.Equal(NativeStartupState.Initialized, Module1.nativeStartupState);
        Assert.True(Module1.defaultDomainInitialized && Module1.nativeInitialized && Module1.nativeReady);
        Assert.True(Module1.exitListStart != null && Module1.appDomainExitListStart != null);
    }

    [Fact]
    public void StateQueriesFollowDllMainAndVcclrit()
    {
        Assert.False(Module1.IsInDllMain());
        Assert.True(Module1.IsSafeForManagedCode());
        try
        {
            // Reason 1 is process attach, where managed code is unsafe; a vcclrit reason of 0
            // makes it safe again, and reason 0 with vcclrit at uint.MaxValue is process detach,
            // unsafe once more.
            Module1.nativeDllMainReason = 1;
            Assert.True(Module1.IsInProcessAttach());
            Assert.False(Module1.IsSafeForManagedCode());
            Module1.nativeVcclritReason = 0;
            Assert.True(Module1.IsInVcclrit());
            Assert.True(Module1.IsSafeForManagedCode());
            Module1.nativeDllMainReason = 0;
            Module1.nativeVcclritReason = uint.MaxValue;
            Assert.True(Module1.IsInProcessDetach());
            Assert.False(Module1.IsSafeForManagedCode());
        }
        finally
        {
            // uint.MaxValue is the value both fields had when the first assertions passed, so it
            // is restored here.
            Module1.nativeDllMainReason = uint.MaxValue;
            Module1.nativeVcclritReason = uint.MaxValue;
        }
    }

    [Fact]
    public void DomainUnloadRunsExitEntriesLastFirstOnce()
    {
        Ran.Clear();
        AddExitEntry(ref Module1.appDomainExitListEnd, &First);
        AddExitEntry(ref Module1.appDomainExitListEnd, &Second);
        AddExitEntry(ref Module1.exitListEnd, &Process);

        // The second call finds both lists emptied and runs nothing, so each entry runs once: the
        // app-domain list newest first, then the process list.
        Module1.DomainUnload(null, EventArgs.Empty);
        Module1.DomainUnload(null, EventArgs.Empty);

        Assert.Equal(new[] { "second", "first", "process" }, Ran);
        Assert.True(Module1.appDomainExitListStart == null && Module1.exitListStart == null);
        Assert.False(Module1.defaultDomainInitialized || Module1.nativeInitialized || Module1.nativeReady);
        Assert.Equal(NativeStartupState.Uninitialized, Module1.nativeStartupState);
        Assert.Equal(LanguageSupportState.Uninitialized, Module1.perAppDomainState);
        Assert.Equal(LanguageSupportState.Uninitialized, Module1.perProcessState);
        Assert.True(Module1.NeedsInitialization());

        // The module starts again, as the native loader starts it.
        Module1.ResetUnloadedFlag();
        // Constructing, initializing and destroying a LanguageSupport starts the module again and
        // refills both exit lists.
        LanguageSupport languageSupport;
        Module1.Construct(&languageSupport);
        Module1.Initialize(&languageSupport);
        Module1.Destroy(&languageSupport);
        Assert.False(Module1.NeedsInitialization());
        Assert.True(Module1.exitListStart != null && Module1.appDomainExitListStart != null);
    }

    [Fact]
    public void FailedStartAndFailedCleanupThrowWithTheirCauses()
    {
        var cause = new Exception("cause");
        var failure = Assert.Throws<InvalidOperationException>(() => Module1.ThrowLoadException("The C++ module failed to load.\n", cause));
        Assert.Equal("The C++ module failed to load.\n", failure.Message);
        Assert.Same(cause, failure.InnerException);

        AddExitEntry(ref Module1.appDomainExitListEnd, &Fails);
        try
        {
            // Cleanup runs the failing entry; the exception it throws keeps cause as its inner
            // exception and carries the entry's message.
            var nested = Assert.Throws<InvalidOperationException>(() => Module1.Cleanup(null, cause));
            Assert.Same(cause, nested.InnerException);
            Assert.Contains("exit entry failed", nested.Message);
        }
        finally
        {
            // Empties the app-domain list again and adds one to appDomainCount, leaving the module
            // as the later tests find it.
            Module1.appDomainExitListEnd = Module1.appDomainExitListStart;
            Interlocked.Increment(ref Module1.appDomainCount);
        }
    }

    [Fact]
    public void GlobalLockIsFreedByTheLastReference()
    {
        // One Allocate and one Deallocate cancel out, then exactly this many more Deallocate calls
        // free the lock; with one reference, a single loop pass brings the count to zero.
        int references = Module1.lockRefCount;
        Assert.True(Module1.AllocateGlobalLock());
        Module1.EnterLock();
        Assert.True(Monitor.IsEntered(Module1.GetLockObject()));
        Module1.ExitLock();
        Module1.DeallocateGlobalLock();
        Assert.True(Module1.TryEnterGlobalLock());
        Assert.True(Module1.TryExitGlobalLock());

        for (int i = 0; i < references; i++)
            Module1.DeallocateGlobalLock();
        Assert.False(Module1.IsLockInitialized());
        Assert.Null(Module1.GetLockHandle());
        Assert.False(Module1.TryEnterGlobalLock());
        Assert.False(Module1.TryExitGlobalLock());

        // Recreates the lock and forces the count back to its saved value for other tests.
        Module1.AllocateGlobalLock();
        Module1.lockRefCount = references;
    }

    [Fact]
    public void ExitListsHaveThirtyTwoSlotsKeptEncoded()
    {
        // Both lists hold 32 entries; start equals end while the list is empty, and XOR with the
        // key undoes itself, so applying it twice gives back the raw pointer.
        Assert.Equal(32uL, Module1.exitListCapacity);
        Assert.Equal(32uL, Module1.appDomainExitListCapacity);
        Assert.True(Module1.appDomainExitListStart == Module1.appDomainExitListEnd);
        Assert.True(Module1.XorWithExitListKey(Module1.appDomainExitListStart) != Module1.appDomainExitListStart);
        Assert.True(Module1.XorWithExitListKey(Module1.XorWithExitListKey(Module1.appDomainExitListStart)) == Module1.appDomainExitListStart);
    }

    [Fact]
    public void ResolveMethodGivesACallablePointer()
    {
        // ResolveMethod takes the method's metadata token in a pointer-typed argument and gives a
        // pointer that can be called directly, here on a slot holding "resolved".
        MethodInfo toValue = typeof(Module1).GetMethod("ToValue", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(GcrootString*) }, null);
        var call = (delegate*<GcrootString*, string>)Module1.ResolveMethod((delegate*<void*>)(nint)toValue.MetadataToken);
        GcrootString slot;
        Module1.Construct(&slot, "resolved");
        Assert.Equal("resolved", call(&slot));
        Module1.Destroy(&slot);
    }
}
