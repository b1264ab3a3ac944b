// Stand-in for the maker's CloudStoragePicker version-2.05 types: each extends the base type of its name.
namespace CloudStoragePicker.V205
{
    public class Picker : CloudStoragePicker.Picker { }
    public class DownloadList : CloudStoragePicker.DownloadList { }
    public class UploadList : CloudStoragePicker.UploadList { }
    public class SharedList : CloudStoragePicker.SharedList { }
    public class RenameList : CloudStoragePicker.RenameList { }
    public class MoveCopyList : CloudStoragePicker.MoveCopyList { }
    public class PickerHost { }
}
