/*
 * Holds the managed-side support for a mixed native/managed module and the bridge helpers its
 * native picker calls into. It tracks load state, using uint.MaxValue as "not inside" for the
 * DllMain and vcclrit reasons. It counts app domains so the last unload tears down the process. A
 * reference-counted global lock guards exit lists allocated in unmanaged memory. Many
 * Construct/Assign/GetTarget/ToValue/Destroy overloads keep managed objects (strings, pickers,
 * lists, cultures, contexts) alive through a GCHandle stored as a 64-bit value in the first eight
 * bytes of a native struct. Construct must run before any Assign or read, and Destroy frees and
 * zeroes that slot.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using CloudStoragePicker.V205;
using PickerCreator = CloudStoragePicker.PickerCreator;
using PickerManager = CloudStoragePicker.PickerManager;

internal partial class Module1
{
	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsInDllMain()
	{
		// uint.MaxValue marks "not inside DllMain", so any other stored reason, including 0,
		// counts as being inside it.
		return nativeDllMainReason != uint.MaxValue;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsInProcessAttach()
	{
		return nativeDllMainReason == 1u;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsInProcessDetach()
	{
		return nativeDllMainReason == 0u;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsInVcclrit()
	{
		return nativeVcclritReason != uint.MaxValue;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		// True outside DllMain, inside vcclrit, or for any reason other than attach (1) and detach
		// (0). For example, reason 2 gives true, while reason 1 with the vcclrit reason at
		// uint.MaxValue gives false.
		return nativeDllMainReason == uint.MaxValue || nativeVcclritReason != uint.MaxValue || (nativeDllMainReason != 1u && nativeDllMainReason != 0u);
	}

	internal static unsafe int DoNothing(void* cookie)
	{
		// Nothing is kept alive here beyond a boxed constant. The method only returns 0, which
		// lets it stand wherever a callback taking a cookie is required.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// Either branch is enough. A default domain that is not yet initialized needs work, and so
		// does a process where native startup is allowed but neither nativeInitialized nor the
		// startup state shows it has begun.
		return (IsDefaultAppDomain() && !defaultDomainInitialized) || (IsNativeStartupAllowed() && !nativeInitialized && nativeStartupState == NativeStartupState.Uninitialized);
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsUninitialization()
	{
		return uninitializerRegistered;
	}

	internal static void ResetInitializedFlag()
	{
		initialized = 0;
	}

	internal static void ResetUnloadedFlag()
	{
		// Clearing unloaded to 0 lets the Interlocked.Exchange guard in DomainUnload fire again on
		// a later unload.
		unloaded = 0;
	}

	internal static void ResetNativeFlag()
	{
		nativeReady = false;
	}

	internal static void ResetVtablesState()
	{
		vtablesState = LanguageSupportState.Uninitialized;
	}

	internal static void ResetNativeState()
	{
		nativeState = LanguageSupportState.Uninitialized;
	}

	internal static void ResetPerProcessState()
	{
		perProcessState = LanguageSupportState.Uninitialized;
	}

	internal static void ResetPerAppDomainState()
	{
		perAppDomainState = LanguageSupportState.Uninitialized;
	}

	internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* languageSupport)
	{
		// The first eight bytes of LanguageSupport serve as a string root. The message stored here
		// is what ThrowLoadException reports if a later step in this initialization fails.
		Module1.Assign((GcrootString*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		Module1.InitializeProcessExitList();
	}

	[DebuggerStepThrough]
	internal static unsafe void InitializeUninitializer(LanguageSupport* languageSupport)
	{
		// The message is replaced before registering, so a failure in RegisterUnloadHandler is
		// reported with text that names this step.
		Module1.Assign((GcrootString*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		Module1.RegisterUnloadHandler(new EventHandler(DomainUnload));
	}

	internal static void UninitializeAppDomain()
	{
		Module1.RunAppDomainExitList();
	}

	internal static unsafe int UninitializeDefaultDomain(void* cookie)
	{
		// The process exit list runs before the flags are cleared, so its entries still see the
		// module as initialized.
		Module1.RunProcessExitList();
		defaultDomainInitialized = false;
		// Native startup is reset only when this module started it, so startup owned by another
		// component is left alone.
		if (nativeStartedHere)
		{
			Module1.ResetNativeStartup();
			nativeStartupState = NativeStartupState.Uninitialized;
			nativeStartedHere = false;
		}
		nativeInitialized = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// The module must have been initialized, and the exchange lets only the first unload event
		// do this work. Later calls see unloaded already set to 1 and return.
		if (initialized != 0 && Interlocked.Exchange(ref unloaded, 1) == 0)
		{
			// The count is decremented before the domain's exit list runs. Only the caller that
			// takes it to zero goes on to uninitialize the process.
			bool flag = Interlocked.Decrement(ref appDomainCount) == 0;
			Module1.RunAppDomainExitList();
			if (flag)
			{
				Module1.UninitializeProcess();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void Cleanup(LanguageSupport* languageSupport, Exception innerException)
	{
		try
		{
			// This undoes the increment made in Initialize. Cleanup runs only after that increment
			// succeeded, so the count stays balanced.
			bool flag = Interlocked.Decrement(ref appDomainCount) == 0;
			Module1.UninitializeAppDomain();
			if (flag)
			{
				Module1.UninitializeProcess();
			}
		}
		catch (Exception ex)
		{
			// Any failure during cleanup is rethrown together with the original load failure, so
			// neither exception is lost. The plain catch handles throws that are not Exception
			// objects and passes null instead.
			Module1.ThrowLoadAndCleanupException(innerException, ex);
		}
		catch
		{
			Module1.ThrowLoadAndCleanupException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void Initialize(LanguageSupport* languageSupport)
	{
		// The flag records whether appDomainCount was incremented, which tells the catch blocks
		// whether Cleanup must undo it.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			Module1.Assign((GcrootString*)languageSupport, "The C++ module failed to load.\n");
			// The increment and flag set sit in the finally of an empty try inside a constrained
			// region. That way they run together, and the count and flag cannot disagree if the
			// thread is interrupted.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref appDomainCount);
				flag = true;
			}
			Module1.InitializeModule(languageSupport);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				Module1.Cleanup(languageSupport, ex);
			}
			// The message passed here is whatever text was last stored in the string root, so it
			// names the step that was running when the failure happened.
			Module1.ThrowLoadException(Module1.GetTarget((GcrootString*)languageSupport), ex);
		}
		catch
		{
			if (flag)
			{
				Module1.Cleanup(languageSupport, null);
			}
			Module1.ThrowLoadException(Module1.GetTarget((GcrootString*)languageSupport), null);
		}
	}

	internal static unsafe LanguageSupport* Construct(LanguageSupport* languageSupport)
	{
		// LanguageSupport's first field is built as a string root holding a handle to null; the
		// next Assign gives it the message text.
		Module1.Construct((GcrootString*)languageSupport);
		return languageSupport;
	}

	internal static unsafe void Destroy(LanguageSupport* languageSupport)
	{
		Module1.Destroy((GcrootString*)languageSupport);
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootString* Construct(GcrootString* root)
	{
		// GCHandle.Alloc with no type gives a normal handle, which keeps its target alive until
		// freed. Its value is written as a long into the first eight bytes of the struct.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootString* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// After Free the slot is zeroed, so a later read sees 0 instead of a freed handle value.
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootString* Assign(GcrootString* root, string value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// Only the handle's target changes; the handle value stored in the struct stays the same,
		// so other copies of that pointer see the new string.
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe string GetTarget(GcrootString* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// The cast throws InvalidCastException if the handle holds an object that is not a string.
		return (string)gCHandle.Target;
	}

	[DebuggerStepThrough]
	internal static unsafe ValueType GetLockHandle()
	{
		// lockHandle of 0 means no handle has been allocated. Otherwise the stored value is turned
		// back into a GCHandle and returned boxed.
		if (lockHandle != 0)
		{
			IntPtr intPtr = new IntPtr(lockHandle);
			return GCHandle.FromIntPtr(intPtr);
		}
		return null;
	}

	[DebuggerStepThrough]
	internal static unsafe void ConstructLock(object lockObject)
	{
		// lockHandle is zeroed before AllocateLockHandle runs, so any earlier handle value is
		// discarded rather than reused.
		lockHandle = 0L;
		Module1.AllocateLockHandle(lockObject);
	}

	[DebuggerStepThrough]
	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockInitialized()
	{
		return Module1.GetLockObject() != null;
	}

	[DebuggerStepThrough]
	internal static unsafe void AddLockRef()
	{
		// The first reference creates the lock object and restarts the count at 0. The increment
		// below then makes it 1.
		if (!Module1.IsLockInitialized())
		{
			object lockObject = new object();
			lockHandle = 0L;
			Module1.AllocateLockHandle(lockObject);
			lockRefCount = 0;
		}
		lockRefCount++;
	}

	[DebuggerStepThrough]
	internal static void RemoveLockRef()
	{
		// Each AddLockRef must be matched by one call here or to DeallocateGlobalLock. The handle
		// is freed when the count reaches exactly zero.
		lockRefCount--;
		if (lockRefCount == 0)
		{
			Module1.FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	internal static void EnterLock()
	{
		// Monitor.Enter throws on a null object, so the lock must be initialized before EnterLock
		// or ExitLock is called. The Try variants check this first.
		Monitor.Enter(Module1.GetLockObject());
	}

	[DebuggerStepThrough]
	internal static void ExitLock()
	{
		Monitor.Exit(Module1.GetLockObject());
	}

	[DebuggerStepThrough]
	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterGlobalLock()
	{
		bool result = false;
		if (Module1.IsLockInitialized())
		{
			Monitor.Enter(Module1.GetLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitGlobalLock()
	{
		bool result = false;
		if (Module1.IsLockInitialized())
		{
			Monitor.Exit(Module1.GetLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool AllocateGlobalLock()
	{
		Module1.AddLockRef();
		// The result reports whether a lock object exists after the reference is added, and the
		// exit-list initializers depend on it.
		return Module1.IsLockInitialized();
	}

	[DebuggerStepThrough]
	internal static void DeallocateGlobalLock()
	{
		lockRefCount--;
		if (lockRefCount == 0)
		{
			Module1.FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	internal static unsafe int InitializeExitList()
	{
		int result = 0;
		if (Module1.AllocateGlobalLock())
		{
			// 256 bytes with a capacity of 32 gives 8 bytes per entry. The start pointer is stored
			// only after passing through XorWithExitListKey, and the end starts equal to it, so
			// the list begins empty.
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			exitListStart = Module1.XorWithExitListKey(intPtr.ToPointer());
			exitListEnd = exitListStart;
			exitListCapacity = 32uL;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal static unsafe int InitializeAppDomainExitList()
	{
		if (Module1.AllocateGlobalLock())
		{
			IntPtr intPtr = Marshal.AllocHGlobal(256);
			appDomainExitListStart = Module1.XorWithExitListKey(intPtr.ToPointer());
			appDomainExitListEnd = appDomainExitListStart;
			appDomainExitListCapacity = 32uL;
		}
		// The result is 1 even when AllocateGlobalLock reports no lock and the list fields are
		// left unchanged, unlike InitializeExitList, which returns 0 in that case.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// The module is found through the ModuleAnchor type, so handles resolve against the module
		// that contains this code.
		return typeof(ModuleAnchor).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = Module1.GetThisModuleHandle();
		// The pointer value is read as a metadata token. It is cast to int and resolved within
		// this module, then the JIT entry point of the resolved method is returned.
		RuntimeMethodHandle runtimeMethodHandle = moduleHandle.ResolveMethodHandle((int)(nint)methodToken);
		IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootPickerHost* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// Freeing releases the reference to the host object. Zeroing the slot makes a repeated
		// Destroy read 0 instead of the freed handle.
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootPicker* Construct(GcrootPicker* root)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootPicker* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	internal static unsafe Picker GetTarget(GcrootPicker* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// The cast throws InvalidCastException if the handle holds an object that is not a Picker.
		return (Picker)gCHandle.Target;
	}

	internal static unsafe GcrootPickerCreator* Construct(GcrootPickerCreator* root, PickerCreator value)
	{
		// The handle is allocated already pointing at the creator, so no separate Assign is needed
		// before the first GetTarget.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootPickerCreator* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	internal static unsafe void* GetNullPointer(NativePicker* bridge, void* context)
	{
		// Always returns null, whatever bridge and context are passed.
		return null;
	}

	internal static unsafe IntPtr ToCallbackHandle(NativePicker* bridge, NativeCallbackStructure* callback)
	{
		// A null callback gives IntPtr.Zero through the final line. A non-null callback that
		// IsCallbackSet reports as unset also gives zero, so callers only need to test for zero.
		if (callback != null && Module1.IsCallbackSet(callback) == 0)
		{
			return IntPtr.Zero;
		}
		return new IntPtr(callback);
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootPickerHost* Construct(GcrootPickerHost* root)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[SpecialName]
	internal static unsafe GcrootPickerHost* ConstructCopy(GcrootPickerHost* root, GcrootPickerHost* source)
	{
		IntPtr value = new IntPtr(*(long*)source);
		GCHandle gCHandle = (GCHandle)value;
		// A new handle is allocated to the same target instead of copying the handle value. Each
		// root can then be destroyed on its own without freeing the other's handle.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(gCHandle.Target);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootPickerHost* Assign(GcrootPickerHost* root, PickerHost value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe PickerHost GetTarget(GcrootPickerHost* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (PickerHost)gCHandle.Target;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootPicker* Assign(GcrootPicker* root, Picker value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe GcrootPicker* Assign(GcrootPicker* root, GcrootPicker* source)
	{
		// Only the target object is copied; each root keeps its own handle, so destroying one root
		// leaves the other valid.
		IntPtr value = new IntPtr(*(long*)source);
		GCHandle gCHandle = (GCHandle)value;
		Picker picker = (Picker)gCHandle.Target;
		IntPtr value2 = new IntPtr(*(long*)root);
		GCHandle gCHandle2 = (GCHandle)value2;
		gCHandle2.Target = picker;
		return root;
	}

	internal static unsafe Picker ToValue(GcrootPicker* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (Picker)gCHandle.Target;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootPickerCreator* Construct(GcrootPickerCreator* root)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	internal static unsafe GcrootPickerCreator* Assign(GcrootPickerCreator* root, GcrootPickerCreator* source)
	{
		IntPtr value = new IntPtr(*(long*)source);
		GCHandle gCHandle = (GCHandle)value;
		PickerCreator pickerCreator = (PickerCreator)gCHandle.Target;
		IntPtr value2 = new IntPtr(*(long*)root);
		GCHandle gCHandle2 = (GCHandle)value2;
		gCHandle2.Target = pickerCreator;
		return root;
	}

	internal static unsafe PickerCreator GetTarget(GcrootPickerCreator* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (PickerCreator)gCHandle.Target;
	}

	internal static unsafe PickerCreator ToValue(GcrootPickerCreator* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (PickerCreator)gCHandle.Target;
	}

	internal static unsafe GcrootString* Construct(GcrootString* root, string value)
	{
		// Unlike the single-argument string Construct, this one allocates the handle already
		// holding the value.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	internal static unsafe string ToValue(GcrootString* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (string)gCHandle.Target;
	}

	internal static unsafe string[] SplitSemicolonList(char* list)
	{
		if (list == null)
		{
			return null;
		}
		// Empty pieces are dropped, so "a;;b;" gives ["a", "b"], and ";" gives an empty array,
		// while a null pointer gives null.
		return new string(list).Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries);
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsSharedLinkAllowed(NativePicker* bridge, char* link)
	{
		try
		{
			// A null native pointer is passed on as a null string, not an empty one.
			string sharedLink = ((link == null) ? null : new string(link));
			return PickerManager.Instance.EDPCheckSharedLinkAllowed(sharedLink);
		}
		catch (Exception exception)
		{
			// The exception is recorded on the bridge and false is returned, so no managed
			// exception reaches the native caller. Callers cannot tell "not allowed" from "check
			// failed" without the bridge's error message.
			Module1.SetErrorMessage(bridge, exception);
			return false;
		}
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsCloudFolderManaged(NativePicker* bridge, char* folder)
	{
		try
		{
			string cloudFolder = ((folder == null) ? null : new string(folder));
			// Errors follow the same rule as IsSharedLinkAllowed: they are stored through
			// SetErrorMessage and reported as false.
			return PickerManager.Instance.EDPCheckCloudFolderIsManaged(cloudFolder);
		}
		catch (Exception exception)
		{
			Module1.SetErrorMessage(bridge, exception);
			return false;
		}
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool Unsupported(NativePicker* bridge, void* context, char* first, char* second, ulong* size)
	{
		// This overload and the two after it ignore their arguments and always return false.
		return false;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool Unsupported(NativePicker* bridge, NativeCallbackStructure* callback, char* first, char* second, void* context)
	{
		return false;
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool Unsupported(NativePicker* bridge, char* first, char* second, ulong length, char* third)
	{
		return false;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootCultureInfo* Construct(GcrootCultureInfo* root)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootCultureInfo* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootCultureInfo* Assign(GcrootCultureInfo* root, CultureInfo value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// The same Assign pattern is used for cultures: the target is replaced in place, so every
		// holder of this root sees the new culture.
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe CultureInfo GetTarget(GcrootCultureInfo* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (CultureInfo)gCHandle.Target;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootSynchronizationContext* Construct(GcrootSynchronizationContext* root)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootSynchronizationContext* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootSynchronizationContext* Assign(GcrootSynchronizationContext* root, SynchronizationContext value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		// Storing the context through a handle keeps it reachable for native code that holds only
		// the struct.
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe SynchronizationContext GetTarget(GcrootSynchronizationContext* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (SynchronizationContext)gCHandle.Target;
	}

	internal static unsafe GcrootDownloadList* Construct(GcrootDownloadList* root, DownloadList value)
	{
		// The list is rooted from the start. It stays alive until Destroy frees the handle, even
		// if no managed reference remains.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootDownloadList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootDownloadList* Assign(GcrootDownloadList* root, DownloadList value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe DownloadList GetTarget(GcrootDownloadList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (DownloadList)gCHandle.Target;
	}

	internal static unsafe DownloadList ToValue(GcrootDownloadList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (DownloadList)gCHandle.Target;
	}

	internal static unsafe GcrootUploadList* Construct(GcrootUploadList* root, UploadList value)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootUploadList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	internal static unsafe UploadList GetTarget(GcrootUploadList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (UploadList)gCHandle.Target;
	}

	internal static unsafe UploadList ToValue(GcrootUploadList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (UploadList)gCHandle.Target;
	}

	internal static unsafe GcrootSharedList* Construct(GcrootSharedList* root, SharedList value)
	{
		// Shared, rename and move/copy lists follow the same rooting rules as the download and
		// upload lists above.
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootSharedList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootSharedList* Assign(GcrootSharedList* root, SharedList value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe SharedList GetTarget(GcrootSharedList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (SharedList)gCHandle.Target;
	}

	internal static unsafe SharedList ToValue(GcrootSharedList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (SharedList)gCHandle.Target;
	}

	internal static unsafe GcrootRenameList* Construct(GcrootRenameList* root, RenameList value)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootRenameList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	[DebuggerStepThrough]
	internal static unsafe GcrootRenameList* Assign(GcrootRenameList* root, RenameList value)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Target = value;
		return root;
	}

	internal static unsafe RenameList GetTarget(GcrootRenameList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (RenameList)gCHandle.Target;
	}

	internal static unsafe RenameList ToValue(GcrootRenameList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (RenameList)gCHandle.Target;
	}

	internal static unsafe GcrootMoveCopyList* Construct(GcrootMoveCopyList* root, MoveCopyList value)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}

	[DebuggerStepThrough]
	internal static unsafe void Destroy(GcrootMoveCopyList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		gCHandle.Free();
		*(long*)root = 0;
	}

	internal static unsafe MoveCopyList GetTarget(GcrootMoveCopyList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (MoveCopyList)gCHandle.Target;
	}

	internal static unsafe MoveCopyList ToValue(GcrootMoveCopyList* root)
	{
		IntPtr intPtr = new IntPtr(*(long*)root);
		GCHandle gCHandle = (GCHandle)intPtr;
		return (MoveCopyList)gCHandle.Target;
	}

	internal static unsafe string TrimWildcardSuffix(char* path, bool* hadWildcard)
	{
		string text;
		bool value;
		if (path == null)
		{
			text = null;
			value = false;
		}
		else
		{
			text = new string(path);
			// Only the exact four-character suffix "\*.*" counts. For example, "C:\dir\*.*"
			// becomes "C:\dir" with the flag true, and "C:\dir\*" is returned unchanged with the
			// flag false.
			value = text.EndsWith("\\*.*");
			if (value)
			{
				text = text.Remove(text.Length - 4);
			}
		}
		// The flag pointer is optional. When it is null the trim still happens but nothing is
		// written, and a null path yields a null result with the flag set to false.
		if (hadWildcard != null)
		{
			*hadWildcard = value;
		}
		return text;
	}

	internal static unsafe void Destroy(CallbackHolder* holder)
	{
		// The holder is reinterpreted as a GcHandleRef, so its layout must begin with that struct
		// for the release to act on the right handle.
		GcHandleRef.ReleaseGcHandleRef((GcHandleRef*)holder);
	}

	/// <summary>
	/// Here the value is the DownloadList from the CloudStoragePicker namespace rather than the one
	/// imported from V205. The storage layout matches the other list roots.
	/// </summary>
	internal static unsafe DownloadListHandle* Construct(DownloadListHandle* root, CloudStoragePicker.DownloadList value)
	{
		IntPtr intPtr = (IntPtr)GCHandle.Alloc(value);
		*(long*)root = (long)intPtr.ToPointer();
		return root;
	}
}
