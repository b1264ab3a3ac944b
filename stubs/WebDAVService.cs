// Stand-in for the maker's WebDAVService library: a plain cloud entry.
using CloudStorageService;

namespace WebDAVService
{
    public class WebDAVEntry : ICloudEntry
    {
        public WebDAVEntry(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }
}
