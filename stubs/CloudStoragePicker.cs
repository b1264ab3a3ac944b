// Stand-in for the maker's CloudStoragePicker library: only the members this project calls.
// PickerManager's EDP checks decide on the policy it keeps, its list of managed cloud folders.
using System;
using System.Collections.Generic;

namespace CloudStoragePicker
{
    public class Picker
    {
        public string PickerCreatorId { get; set; }
        public string PickerAuthId { get; set; }
        public string AuthNickName { get; set; }
    }

    public class PickerCreator { }
    public class DownloadList { }
    public class UploadList { }
    public class SharedList { }
    public class RenameList { }
    public class MoveCopyList { }

    public interface IPickerCallback { }
    public interface IPickerRangeDownloadCallback { }

    public class PickerManager
    {
        public static PickerManager Instance { get; } = new PickerManager();

        public List<string> ManagedFolders { get; } = new List<string>();

        public bool EDPCheckCloudFolderIsManaged(string cloudFolder)
        {
            if (cloudFolder == null)
                throw new ArgumentNullException(nameof(cloudFolder));
            string folder = Normalize(cloudFolder);
            foreach (string managed in ManagedFolders)
            {
                string root = Normalize(managed);
                if (folder.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || folder.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public bool EDPCheckSharedLinkAllowed(string sharedLink)
        {
            Uri link = new Uri(sharedLink, UriKind.Absolute);
            return !EDPCheckCloudFolderIsManaged(Uri.UnescapeDataString(link.AbsolutePath));
        }

        private static string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');
    }
}
