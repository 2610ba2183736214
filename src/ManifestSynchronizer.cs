/*
 * Defines the JSON shapes of a manifest and of scan results. It also defines a persistent cache
 * that records the size, UTC last-write time and SHA-256 of a file under a string key. The cache
 * lets a caller skip hashing a file whose size and timestamp match what was recorded. Load reads
 * the cache from the .mk_cache folder under a root, TryMatch checks an entry, Put or PutKnown
 * record entries, and Save writes the whole map back.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace BravaNex
{
    // JSON model
    public sealed class ManifestRoot
    {
        [Newtonsoft.Json.JsonProperty("clientVersion")]
        public string ClientVersion { get; set; } = "0.0.0";
        [Newtonsoft.Json.JsonProperty("files")]
        public System.Collections.Generic.Dictionary<string, ManifestFile> Files { get; set; }
            = new System.Collections.Generic.Dictionary<string, ManifestFile>();
    }

    public sealed class ManifestFile
    {
        [Newtonsoft.Json.JsonProperty("size")]
        public long Size { get; set; }
        [Newtonsoft.Json.JsonProperty("hash")]
        public string Hash { get; set; } = string.Empty;
    }

    // položka k aktualizaci (výsledek skenu proti disku)
    public sealed class UpdateItem
    {
        public bool Selected { get; set; }
        public string RelPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    // hash cache
    internal sealed class HashCache
    {
        private readonly string _path;
        /// <summary>
        /// Keys compare ordinally and ignore case, so a.txt and A.TXT share one entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Entry> _map
            = new(System.StringComparer.OrdinalIgnoreCase);

        private HashCache(string path) => _path = path;

        public static HashCache Load(string root)
        {
            var dir = System.IO.Path.Combine(root, ".mk_cache");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, "hashcache.json");

            var hc = new HashCache(path);
            if (System.IO.File.Exists(path))
            {
                try
                {
                    var loaded = Newtonsoft.Json.JsonConvert.DeserializeObject<
                                    System.Collections.Generic.Dictionary<string, Entry>>(System.IO.File.ReadAllText(path));
                    if (loaded is not null)
                        hc._map = new System.Collections.Generic.Dictionary<string, Entry>(loaded, System.StringComparer.OrdinalIgnoreCase);
                }
                catch { /* ignore corrupt cache */ }
            }
            return hc;
        }

        /// <summary>
        /// A hit needs size, exact UTC last-write time and hash all to agree. The hash comparison
        /// ignores case, so callers may pass either form.
        /// </summary>
        public bool TryMatch(string rel, System.IO.FileInfo fi, string expectedShaLower)
        {
            if (_map.TryGetValue(rel, out var e) &&
                e.Size == fi.Length &&
                e.MtimeUtc == fi.LastWriteTimeUtc &&
                string.Equals(e.Sha, expectedShaLower, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records a hash under a size and time the caller supplies, instead of reading them from a
        /// FileInfo. A null hash is stored as an empty string.
        /// </summary>
        public void PutKnown(string rel, long size, System.DateTime mtimeUtc, string shaLower)
        {
            _map[rel] = new Entry { Size = size, MtimeUtc = mtimeUtc, Sha = (shaLower ?? "").ToLowerInvariant() };
        }

        public void Put(string rel, System.IO.FileInfo fi, string shaLower)
        {
            _map[rel] = new Entry { Size = fi.Length, MtimeUtc = fi.LastWriteTimeUtc, Sha = (shaLower ?? "").ToLowerInvariant() };
        }


        /// <summary>
        /// Overwrites the file with the whole map. Write failures are swallowed, so a lost save
        /// only means hashing again next time.
        /// </summary>
        public void Save()
        {
            try { System.IO.File.WriteAllText(_path, Newtonsoft.Json.JsonConvert.SerializeObject(_map, Newtonsoft.Json.Formatting.Indented)); }
            catch { /* not fatal */ }
        }

        public sealed class Entry
        {
            public long Size;
            public System.DateTime MtimeUtc;
            public string Sha = "";
        }
    }

}
