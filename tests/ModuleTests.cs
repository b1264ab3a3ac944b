// Start-up, shut-down, the global lock, the exit lists and ResolveMethod. Module1's static
// constructor has run the start before any test touches it.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

public unsafe class ModuleTests
{
    private static readonly List<string> Ran = new List<string>();

    private static void First() => Ran.Add("first");
    private static void Second() => Ran.Add("second");
    private static void Process() => Ran.Add("process");
    private static void Fails() => throw new InvalidOperationException("exit entry failed");

    private static void AddExitEntry(ref void* end, delegate*<void> entry)
    {
        void** slot = (void**)Module1.f(end);
        *slot = (void*)entry;
        end = Module1.f(slot + 1);
    }

    [Fact]
    public void FirstUseStartsTheModule()
    {
        Assert.False(Module1.NeedsInitialization());
        Assert.True(Module1.NeedsUninitialization());
        Assert.Equal(LanguageSupportState.Initialized, Module1.vt);
        Assert.Equal(LanguageSupportState.Initialized, Module1.wj);
        Assert.Equal(LanguageSupportState.Initialized, Module1.wb);
        Assert.Equal(LanguageSupportState.Initialized, Module1.vy);
        Assert.Equal(NativeStartupState.Initialized, Module1.u8);
        Assert.True(Module1.wi && Module1.wl && Module1.vv);
        Assert.True(Module1.bk != null && Module1.bh != null);
    }

    [Fact]
    public void StateQueriesFollowDllMainAndVcclrit()
    {
        Assert.False(Module1.IsInDllMain());
        Assert.True(Module1.IsSafeForManagedCode());
        try
        {
            Module1.vb = 1;
            Assert.True(Module1.IsInProcessAttach());
            Assert.False(Module1.IsSafeForManagedCode());
            Module1.u5 = 0;
            Assert.True(Module1.IsInVcclrit());
            Assert.True(Module1.IsSafeForManagedCode());
            Module1.vb = 0;
            Module1.u5 = uint.MaxValue;
            Assert.True(Module1.IsInProcessDetach());
            Assert.False(Module1.IsSafeForManagedCode());
        }
        finally
        {
            Module1.vb = uint.MaxValue;
            Module1.u5 = uint.MaxValue;
        }
    }

    [Fact]
    public void DomainUnloadRunsExitEntriesLastFirstOnce()
    {
        Ran.Clear();
        AddExitEntry(ref Module1.bj, &First);
        AddExitEntry(ref Module1.bj, &Second);
        AddExitEntry(ref Module1.bl, &Process);

        Module1.DomainUnload(null, EventArgs.Empty);
        Module1.DomainUnload(null, EventArgs.Empty);

        Assert.Equal(new[] { "second", "first", "process" }, Ran);
        Assert.True(Module1.bh == null && Module1.bk == null);
        Assert.False(Module1.wi || Module1.wl || Module1.vv);
        Assert.Equal(NativeStartupState.Uninitialized, Module1.u8);
        Assert.Equal(LanguageSupportState.Uninitialized, Module1.vy);
        Assert.Equal(LanguageSupportState.Uninitialized, Module1.wj);
        Assert.True(Module1.NeedsInitialization());

        // The module starts again, as the native loader starts it.
        Module1.ResetUnloadedFlag();
        LanguageSupport languageSupport;
        Module1.Construct(&languageSupport);
        Module1.Initialize(&languageSupport);
        Module1.Destroy(&languageSupport);
        Assert.False(Module1.NeedsInitialization());
        Assert.True(Module1.bk != null && Module1.bh != null);
    }

    [Fact]
    public void FailedStartAndFailedCleanupThrowWithTheirCauses()
    {
        var cause = new Exception("cause");
        var failure = Assert.Throws<InvalidOperationException>(() => Module1.a("The C++ module failed to load.\n", cause));
        Assert.Equal("The C++ module failed to load.\n", failure.Message);
        Assert.Same(cause, failure.InnerException);

        AddExitEntry(ref Module1.bj, &Fails);
        try
        {
            var nested = Assert.Throws<InvalidOperationException>(() => Module1.Cleanup(null, cause));
            Assert.Same(cause, nested.InnerException);
            Assert.Contains("exit entry failed", nested.Message);
        }
        finally
        {
            Module1.bj = Module1.bh;
            Interlocked.Increment(ref Module1.wm);
        }
    }

    [Fact]
    public void GlobalLockIsFreedByTheLastReference()
    {
        int references = Module1.bm;
        Assert.True(Module1.AllocateGlobalLock());
        Module1.EnterLock();
        Assert.True(Monitor.IsEntered(Module1.z()));
        Module1.ExitLock();
        Module1.DeallocateGlobalLock();
        Assert.True(Module1.TryEnterGlobalLock());
        Assert.True(Module1.TryExitGlobalLock());

        for (int i = 0; i < references; i++)
            Module1.DeallocateGlobalLock();
        Assert.False(Module1.IsLockInitialized());
        Assert.False(Module1.TryEnterGlobalLock());
        Assert.False(Module1.TryExitGlobalLock());

        Module1.AllocateGlobalLock();
        Module1.bm = references;
    }

    [Fact]
    public void ExitListsHaveThirtyTwoSlotsKeptEncoded()
    {
        Assert.Equal(32uL, Module1.bi);
        Assert.Equal(32uL, Module1.bg);
        Assert.True(Module1.bh == Module1.bj);
        Assert.True(Module1.f(Module1.bh) != Module1.bh);
        Assert.True(Module1.f(Module1.f(Module1.bh)) == Module1.bh);
    }

    [Fact]
    public void ResolveMethodGivesACallablePointer()
    {
        MethodInfo toValue = typeof(Module1).GetMethod("ToValue", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(GcrootString*) }, null);
        var call = (delegate*<GcrootString*, string>)Module1.ResolveMethod((delegate*<void*>)(nint)toValue.MetadataToken);
        GcrootString slot;
        Module1.Construct(&slot, "resolved");
        Assert.Equal("resolved", call(&slot));
        Module1.Destroy(&slot);
    }
}
