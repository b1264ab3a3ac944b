/*
 * The rest of Module1: its static state, the start that runs on first use, the module's start-up and
 * shut-down steps, the global lock's handle, and the conversion of a picked entry into its native record.
 */
using System;
using System.Runtime.InteropServices;
using CloudStorageService;

internal enum NativeStartupState
{
	Uninitialized,
	Initializing,
	Initialized
}

internal enum LanguageSupportState
{
	Uninitialized,
	Initializing,
	Initialized
}

/// <summary>
/// The layout of the 10064-byte native record (NativePickerEntry) that ForwardPickerEntry fills: five
/// NUL-terminated UTF-16 fields of FieldLength characters each, then the flag.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 10064)]
internal unsafe struct PickerEntryRecord
{
	internal const int FieldLength = 1006;

	internal fixed char CreatorId[FieldLength];
	internal fixed char AuthId[FieldLength];
	internal fixed char NickName[FieldLength];
	internal fixed char EntryId[FieldLength];
	internal fixed char EntryName[FieldLength];
	internal byte Flag;
}

internal partial class Module1
{
	// Not in DllMain, not in vcclrit.
	internal static uint nativeDllMainReason = uint.MaxValue;
	internal static uint nativeVcclritReason = uint.MaxValue;
	internal static int initialized;
	internal static int unloaded;
	internal static int appDomainCount;
	internal static bool defaultDomainInitialized;
	internal static bool nativeInitialized;
	internal static bool uninitializerRegistered;
	internal static bool nativeStartedHere;
	internal static bool nativeReady;
	internal static NativeStartupState nativeStartupState;
	internal static LanguageSupportState vtablesState;
	internal static LanguageSupportState nativeState;
	internal static LanguageSupportState perProcessState;
	internal static LanguageSupportState perAppDomainState;
	internal static long lockHandle;
	internal static int lockRefCount;
	// The process and appdomain exit lists, from start to end, kept encoded by XorWithExitListKey.
	// Their entries are delegate*<void>; the storage is void* since Mono can't load a
	// pointer-to-function-pointer type.
	internal static unsafe void* exitListStart;
	internal static unsafe void* exitListEnd;
	internal static unsafe void* appDomainExitListStart;
	internal static unsafe void* appDomainExitListEnd;
	internal static ulong exitListCapacity;
	internal static ulong appDomainExitListCapacity;
	private static readonly ulong exitListKey = (ulong)new Random().Next(1, int.MaxValue) << 3;

	static unsafe Module1()
	{
		LanguageSupport languageSupport;
		Module1.Construct(&languageSupport);
		try
		{
			Module1.Initialize(&languageSupport);
		}
		finally
		{
			Module1.Destroy(&languageSupport);
		}
	}

	internal static unsafe void InitializeModule(LanguageSupport* languageSupport)
	{
		vtablesState = LanguageSupportState.Initialized;
		if (Module1.IsDefaultAppDomain() && !defaultDomainInitialized)
		{
			Module1.InitializeDefaultAppDomain(languageSupport);
			defaultDomainInitialized = true;
		}
		perProcessState = LanguageSupportState.Initialized;
		if (Module1.IsNativeStartupAllowed() && nativeStartupState == NativeStartupState.Uninitialized)
		{
			nativeStartupState = NativeStartupState.Initialized;
			nativeReady = true;
			nativeStartedHere = true;
			nativeInitialized = true;
			nativeState = LanguageSupportState.Initialized;
		}
		Module1.InitializeAppDomainExitList();
		perAppDomainState = LanguageSupportState.Initialized;
		Module1.InitializeUninitializer(languageSupport);
		initialized = 1;
	}

	internal static void InitializeProcessExitList()
	{
		Module1.InitializeExitList();
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsDefaultAppDomain()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	[return:MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeStartupAllowed()
	{
		return Module1.IsSafeForManagedCode();
	}

	internal static void RegisterUnloadHandler(EventHandler handler)
	{
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
		uninitializerRegistered = true;
	}

	internal static unsafe void RunAppDomainExitList()
	{
		if (Module1.RunExitList(ref appDomainExitListStart, ref appDomainExitListEnd))
		{
			appDomainExitListCapacity = 0uL;
			Module1.RemoveLockRef();
			Module1.ResetPerAppDomainState();
		}
	}

	internal static unsafe void RunProcessExitList()
	{
		if (Module1.RunExitList(ref exitListStart, ref exitListEnd))
		{
			exitListCapacity = 0uL;
			Module1.RemoveLockRef();
			Module1.ResetPerProcessState();
		}
	}

	// Calls the entries of one exit list, last first, and frees its table; false when there is none.
	private static unsafe bool RunExitList(ref void* first, ref void* last)
	{
		if (first == null)
		{
			return false;
		}
		void** table = (void**)Module1.XorWithExitListKey(first);
		for (void** entry = (void**)Module1.XorWithExitListKey(last); entry > table;)
		{
			((delegate*<void>)(*--entry))();
		}
		Marshal.FreeHGlobal(new IntPtr(table));
		first = null;
		last = null;
		return true;
	}

	internal static void ResetNativeStartup()
	{
		Module1.ResetNativeFlag();
		Module1.ResetNativeState();
	}

	internal static unsafe void UninitializeProcess()
	{
		Module1.UninitializeDefaultDomain(null);
	}

	internal static unsafe void* XorWithExitListKey(void* pointer)
	{
		return (void*)((ulong)pointer ^ exitListKey);
	}

	internal static void ThrowLoadException(string message, Exception innerException)
	{
		throw new InvalidOperationException(message, innerException);
	}

	internal static void ThrowLoadAndCleanupException(Exception innerException, Exception cleanupException)
	{
		string message = "The C++ module failed to load and then failed to clean up.\n";
		if (cleanupException != null)
		{
			message += "Cleanup: " + cleanupException.Message;
		}
		throw new InvalidOperationException(message, innerException);
	}

	internal static void AllocateLockHandle(object lockObject)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(lockObject)).ToInt64();
	}

	internal static object GetLockObject()
	{
		return lockHandle == 0 ? null : GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
	}

	internal static void FreeLockHandle()
	{
		GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
		lockHandle = 0L;
	}

	internal static unsafe void SetErrorMessage(NativePicker* bridge, Exception exception)
	{
		Module1.Assign((GcrootString*)bridge, exception.Message);
	}

	internal static unsafe int IsCallbackSet(NativeCallbackStructure* callback)
	{
		return *(long*)callback != 0 ? 1 : 0;
	}

	internal static unsafe void WritePickerEntry(string creatorId, string authId, string nickName, ICloudEntry entry, [MarshalAs(UnmanagedType.U1)] bool flag, NativePickerEntry* nativeBlock)
	{
		PickerEntryRecord* record = (PickerEntryRecord*)nativeBlock;
		Module1.WriteField(record->CreatorId, creatorId);
		Module1.WriteField(record->AuthId, authId);
		Module1.WriteField(record->NickName, nickName);
		Module1.WriteField(record->EntryId, entry.Id);
		Module1.WriteField(record->EntryName, entry.Name);
		record->Flag = (byte)(flag ? 1 : 0);
	}

	// Writes value NUL-terminated into a field of the record, cut to fit; null is empty.
	private static unsafe void WriteField(char* field, string value)
	{
		int length = Math.Min(value?.Length ?? 0, PickerEntryRecord.FieldLength - 1);
		for (int i = 0; i < length; i++)
		{
			field[i] = value[i];
		}
		field[length] = '\0';
	}
}

internal partial class CallbackHolder
{
	// Readies the holder for a new handle: the flags go back to the constructor's values.
	private unsafe void ResetFlags(NativeCallbackStructure* handle)
	{
		firstFlag = false;
		secondFlag = false;
	}
}
