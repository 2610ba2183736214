/*
 * Tests for HashCache, which keeps a hash per relative path together with the file's size and last
 * write time, and saves them under the given root. Each test works in its own temporary folder,
 * created by the constructor and deleted with everything in it by Dispose.
 */
using BravaNex;
using Xunit;

public class HashCacheTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bravanex-hc-" + Guid.NewGuid().ToString("N"));
    private const string Sha = "ab12cd";

    public HashCacheTests() => Directory.CreateDirectory(_root);
    public void Dispose() => Directory.Delete(_root, true);

    private FileInfo WriteFile(string name, string text)
    {
        var path = Path.Combine(_root, name);
        File.WriteAllText(path, text);
        return new FileInfo(path);
    }

    [Fact]
    public void EntriesSurviveSaveAndLoad_AndMatchIgnoringCase()
    {
        var a = WriteFile("a.mul", "hello");
        var b = WriteFile("b.txt", "world!");

        var cache = HashCache.Load(_root);
        // The entry is stored with an upper-case hash, yet after loading it matches the lower-case
        // Sha and a differently cased path.
        cache.Put("Data/a.mul", a, "AB12CD");
        // PutKnown takes the size and time directly instead of reading them from a FileInfo.
        cache.PutKnown("Data/b.txt", b.Length, b.LastWriteTimeUtc, Sha);
        cache.Save();

        var loaded = HashCache.Load(_root);
        Assert.True(loaded.TryMatch("data/A.MUL", new FileInfo(a.FullName), Sha));
        Assert.True(loaded.TryMatch("DATA/b.txt", new FileInfo(b.FullName), Sha));
        // There is no entry for c.txt, so even a file with matching data does not match.
        Assert.False(loaded.TryMatch("Data/c.txt", new FileInfo(b.FullName), Sha));
    }

    [Fact]
    public void ChangedSizeTimeOrHash_NoLongerMatches()
    {
        var fi = WriteFile("a.dll", "12345");
        var cache = HashCache.Load(_root);
        cache.Put("a.dll", fi, Sha);

        Assert.True(cache.TryMatch("a.dll", fi, Sha));
        Assert.False(cache.TryMatch("a.dll", fi, "ffff"));

        var earlier = fi.LastWriteTimeUtc.AddMinutes(-5);
        File.SetLastWriteTimeUtc(fi.FullName, earlier);
        // Only the write time changed, moved five minutes back, and that alone breaks the match.
        Assert.False(cache.TryMatch("a.dll", new FileInfo(fi.FullName), Sha));

        cache.Put("a.dll", new FileInfo(fi.FullName), Sha);
        // One byte is appended and the old time restored, so the size is the only difference, and
        // the match still fails.
        File.AppendAllText(fi.FullName, "6");
        File.SetLastWriteTimeUtc(fi.FullName, earlier);
        Assert.False(cache.TryMatch("a.dll", new FileInfo(fi.FullName), Sha));
    }

    [Fact]
    public void CorruptCacheFile_IsIgnored()
    {
        var dir = Path.Combine(_root, ".mk_cache");
        Directory.CreateDirectory(dir);
        // Unparsable cache content does not stop Load, which yields an empty cache; Save then
        // writes a readable file that loads again.
        File.WriteAllText(Path.Combine(dir, "hashcache.json"), "{ not json");
        var fi = WriteFile("a.dat", "x");

        var cache = HashCache.Load(_root);
        Assert.False(cache.TryMatch("a.dat", fi, Sha));
        cache.Put("a.dat", fi, Sha);
        cache.Save();

        Assert.True(HashCache.Load(_root).TryMatch("a.dat", fi, Sha));
    }
}
