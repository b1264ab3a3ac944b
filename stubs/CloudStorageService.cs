// Stand-in for the maker's CloudStorageService library: the entry members the picker bridge reads.
namespace CloudStorageService
{
    public interface ICloudEntry
    {
        string Id { get; }
        string Name { get; }
    }
}
