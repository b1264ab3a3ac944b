// Plays the native host of the picker bridge for one picker round: it loads the module and calls
// the bridge as the native side would, printing what comes back.
// Arguments: managed-folder folder link semicolon-list path entry-id entry-name
using System;
using System.Runtime.InteropServices;
using CloudStoragePicker;
using WebDAVService;

internal static unsafe class Host
{
    private static int Main(string[] args)
    {
        Console.WriteLine($"NeedsInitialization: {Module1.NeedsInitialization()}");
        Console.WriteLine($"NeedsUninitialization: {Module1.NeedsUninitialization()}");

        PickerManager.Instance.ManagedFolders.Add(args[0]);
        NativePicker bridge;
        Module1.Construct((GcrootString*)&bridge);
        // fixed pins both argument strings, so the char pointers passed to the bridge stay valid
        // until the block ends.
        fixed (char* folder = args[1], link = args[2])
        {
            // The bridge slot is reused as a string slot, and SetErrorMessage stores an
            // exception's message there.
            Console.WriteLine($"IsCloudFolderManaged({args[1]}): {Module1.IsCloudFolderManaged(&bridge, folder)}");
            PrintBridgeMessage(&bridge);
            Console.WriteLine($"IsSharedLinkAllowed({args[2]}): {Module1.IsSharedLinkAllowed(&bridge, link)}");
            PrintBridgeMessage(&bridge);
        }
        Module1.Destroy((GcrootString*)&bridge);

        // Only the slot's first value is read.
        fixed (char* list = args[3], path = args[4])
        {
            Console.WriteLine($"SplitSemicolonList: [{string.Join(", ", Module1.SplitSemicolonList(list))}]");
            bool hadWildcard;
            string trimmed = Module1.TrimWildcardSuffix(path, &hadWildcard);
            Console.WriteLine($"TrimWildcardSuffix: {trimmed} (had wildcard: {hadWildcard})");
        }

        DownloadListHandle slot;
        var downloads = new CloudStoragePicker.V205.DownloadList();
        Module1.Construct(&slot, downloads);
        // ReadDownloadList casts the handle's current target, so this prints True unless the
        // handle was rebound.
        Console.WriteLine($"Download list read back from its slot: {ReferenceEquals(Module1.ReadDownloadList(&slot), downloads)}");
        Module1.ReleaseDownloadListHandle(&slot);

        var picker = new CloudStoragePicker.V205.Picker { PickerCreatorId = "host", PickerAuthId = "auth-1", AuthNickName = "Host user" };
        PickerEntryRecord record;
        // record supplies the 10064-byte block. WriteField copies each string with a cap of 1005
        // characters plus a NUL, so a 2000-character name keeps its first 1005 characters. The
        // flag true is stored as 1.
        Module1.ForwardPickerEntry(picker, new WebDAVEntry(args[5], args[6]), true, (NativePickerEntry*)&record);
        Console.WriteLine($"Record: creator={new string(record.CreatorId)} auth={new string(record.AuthId)} nick={new string(record.NickName)} id={new string(record.EntryId)} name={new string(record.EntryName)} flag={record.Flag}");

        // The next line writes a function pointer into the structure's first eight bytes, so
        // IsCallbackSet would report 1 for it.
        NativeCallbackStructure callback;
        *(IntPtr*)&callback = Marshal.GetFunctionPointerForDelegate(new Action(() => { }));
        IntPtr handle = Module1.ToCallbackHandle(&bridge, &callback);
        var holder = new CallbackHolder();
        holder.SetCallbackHandle((NativeCallbackStructure*)handle);
        // ClearCallback saves the pointer and zeroes it, and RestoreCallback copies the saved
        // pointer back, so holder ends up holding handle again.
        holder.ClearCallback();
        holder.RestoreCallback();
        Console.WriteLine($"Callback handle: {(handle == new IntPtr(&callback) ? "the structure" : "none")}, suspended and restored");

        Module1.DomainUnload(null, EventArgs.Empty);
        // RunExitList sets a list's start to null after freeing its table.
        Console.WriteLine($"After DomainUnload, exit lists freed: {Module1.appDomainExitListStart == null && Module1.exitListStart == null}");
        return 0;
    }

    private static void PrintBridgeMessage(NativePicker* bridge)
    {
        string message = Module1.GetTarget((GcrootString*)bridge);
        if (message != null)
            Console.WriteLine($"  message in the bridge: {message}");
        // Clearing the slot keeps a later call from printing the same message twice.
        Module1.Assign((GcrootString*)bridge, null);
    }
}
