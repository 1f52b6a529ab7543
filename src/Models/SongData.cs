/*
 * Holds one song's id, key, names, author and MD5 hash as settable properties, with a
 * parameterless constructor.
 */
using Newtonsoft.Json;

namespace Versus.Models
{

    public class SongData
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string SongName { get; set; }
        public string SongSubName { get; set; }
        public string AuthorName { get; set; }
        public string HashMd5 { get; set; }

        public SongData() { }
    }
}
