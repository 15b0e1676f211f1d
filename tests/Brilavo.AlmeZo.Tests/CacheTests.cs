/*
 * Runs xUnit tests of Cache, each in its own temporary folder that holds an index.xml and the
 * *.dat data files. Helpers build caches in local variables that go out of scope. Collect then
 * forces finalization, so those caches write their index and release their data files before a new
 * Cache reads the same index or Dispose deletes the folder. Expiry tests sleep past short
 * lifetimes, so their timings depend on the sleeps staying longer than the expiry offsets.
 */
#region ValtevanLibraryNamespaceImports

   using System;
   using System.IO;
   using System.Text;
   using System.Threading;
   using System.Xml;
   using Brilavo.AlmeZo;
   using Xunit;

#endregion

namespace Brilavo.AlmeZo.Tests
{

   // CacheTests Class ------------------------------------------------ //

   #region CacheTestsClass

   public class CacheTests : IDisposable
   {
      // Class Members --

      #region ClassMembers

      private string m_dir;

      #endregion

      // Constructors/Destructor --

      #region Constructors/Destructor

      public CacheTests()
      {
         // The "N" format gives 32 hex digits with no hyphens. Only the path is chosen here; the
         // folder is not created.
         m_dir = Path.Combine(Path.GetTempPath(), "almezo-" + Guid.NewGuid().ToString("N"));
      }

      public void Dispose()
      {
         // A Cache writes its index when it is finalized: let that happen before the folder goes.
         Collect();
         // The folder exists only if some Cache or test wrote into it.
         if (Directory.Exists(m_dir))
            Directory.Delete(m_dir, true);
      }

      #endregion

      // Helpers --

      #region Helpers

      private string IndexFile
      {
         get { return Path.Combine(m_dir, "index.xml"); }
      }

      private static byte[] Bytes(string text)
      {
         return Encoding.UTF8.GetBytes(text);
      }

      private static byte[] RandomBytes(int length)
      {
         byte[] data = new byte[length];
         // Seeding with the length makes the bytes repeatable, so two calls with the same length
         // return equal arrays, which lets tests compare Get against a fresh call.
         new Random(length).NextBytes(data);
         return data;
      }

      private int DataFileCount()
      {
         return Directory.GetFiles(m_dir, "*.dat").Length;
      }

      // Lets go of the Caches that a helper built, whose data files stay locked while they live.
      private static void Collect()
      {
         // Collecting and then waiting for pending finalizers makes unreachable caches run their
         // finalizers before the next step.
         GC.Collect();
         GC.WaitForPendingFinalizers();
      }

      private void StoreItems(byte[] text)
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("None", text, DateTime.Now.AddHours(1), CompressionMethod.None);
         // Expires after 500 ms, so the 800 ms sleep in the reload test leaves it expired while
         // the other three live for an hour.
         cache.Add("soon", text, DateTime.Now.AddMilliseconds(500), CompressionMethod.None);
         cache.Add("GZip", text, DateTime.Now.AddHours(1), CompressionMethod.GZip);
         cache.Add("BZip2", text, DateTime.Now.AddHours(1), CompressionMethod.BZip2);
      }

      // Stores each text under its first letter.
      private void StoreTexts(params string[] texts)
      {
         Cache cache = new Cache(IndexFile);
         foreach (string text in texts)
            cache.Add(text.Substring(0, 1), Bytes(text), DateTime.Now.AddHours(1));
      }

      #endregion

      // Tests --

      #region Tests

      [Fact]
      public void AddThenGetGivesTheBytesBackWithEachCompression()
      {
         Cache cache = new Cache(IndexFile);
         byte[] text = Bytes(new String('x', 5000) + "end");

         // Uses each CompressionMethod name as its key; the 5003-byte text of repeated 'x'
         // round-trips under every method.
         foreach (CompressionMethod method in Enum.GetValues(typeof(CompressionMethod)))
            cache.Add(method.ToString(), text, DateTime.Now.AddHours(1), method);
         cache.Add("plain", Bytes("plain"), DateTime.Now.AddHours(1));
         // Offset 2 and count 5 of "0123456789" select "23456".
         cache.Add("slice", Bytes("0123456789"), 2, 5, DateTime.Now.AddHours(1), CompressionMethod.None);
         cache.Add("empty", new byte[0], DateTime.Now.AddHours(1));

         foreach (CompressionMethod method in Enum.GetValues(typeof(CompressionMethod)))
            Assert.Equal(text, cache.Get(method.ToString()));
         Assert.Equal(Bytes("plain"), cache.Get("plain"));
         Assert.Equal(Bytes("23456"), cache.Get("slice"));
         Assert.Empty(cache.Get("empty"));
         // Six is the three method keys (None, GZip, BZip2) plus "plain", "slice" and "empty".
         Assert.Equal(6, cache.CachedItems);
      }

      [Fact]
      public void ANewCacheOnTheIndexFindsTheLiveEntries()
      {
         byte[] text = Bytes(new String('y', 3000));
         StoreItems(text);
         // The helper's cache must be finalized here, or the new Cache below would not find the
         // index it writes.
         Collect();

         Thread.Sleep(800);
         Cache cache = new Cache(IndexFile);

         // Three live entries: None, GZip and BZip2; "soon" expired 300 ms before this point.
         Assert.Equal(3, cache.CachedItems);
         Assert.False(cache.Contains("soon"));
         foreach (CompressionMethod method in Enum.GetValues(typeof(CompressionMethod)))
            Assert.Equal(text, cache.Get(method.ToString()));
      }

      [Fact]
      public void ACacheOpensOnAnIndexFileNameWithNoFolder()
      {
         string currentDirectory = Directory.GetCurrentDirectory();
         Directory.CreateDirectory(m_dir);
         // The relative name "index.xml" resolves against the current directory, which is
         // process-wide, so the finally block restores it.
         Directory.SetCurrentDirectory(m_dir);
         try
         {
            Cache cache = new Cache("index.xml");
            cache.Add("a", Bytes("first"), DateTime.Now.AddHours(1));
            Assert.Equal(Bytes("first"), cache.Get("a"));
            cache.Delete();
         }
         finally
         {
            Directory.SetCurrentDirectory(currentDirectory);
         }
      }

      [Fact]
      public void FlushWritesTheIndex()
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("a", Bytes("first"), DateTime.Now.AddHours(1));
         // Deleting the index first shows that Flush writes it, not that an Add left it behind.
         File.Delete(IndexFile);

         cache.Flush();

         Assert.Contains("<key>a</key>", File.ReadAllText(IndexFile));
      }

      [Fact]
      public void MissingAndExpiredKeysAreNotFound()
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("soon", Bytes("soon"), DateTime.Now.AddSeconds(1));
         Assert.True(cache.Contains("soon"));

         // Sleeps 1.5 s, past the 1 s expiry of "soon".
         Thread.Sleep(1500);

         Assert.False(cache.Contains("missing"));
         Assert.Null(cache.Get("missing"));
         Assert.False(cache.Contains("soon"));
         Assert.Null(cache.Get("soon"));
      }

      [Fact]
      public void AddingAnExpiredKeyAgainReplacesIt()
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("k", Bytes("old"), DateTime.Now.AddMilliseconds(300));
         // Sleeps 600 ms, past the 300 ms expiry, so the second Add meets an expired key.
         Thread.Sleep(600);

         cache.Add("k", Bytes("new"), DateTime.Now.AddHours(1));

         Assert.Equal(Bytes("new"), cache.Get("k"));
         // A count of 1 shows the old entry was replaced, not kept beside the new one.
         Assert.Equal(1, cache.CachedItems);
      }

      [Fact]
      public void RemoveCompactsTheFileAndDeletesAnEmptyOne()
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("a", Bytes("first"), DateTime.Now.AddHours(1));
         cache.Add("b", Bytes("second"), DateTime.Now.AddHours(1), CompressionMethod.GZip);
         cache.Add("c", Bytes("third"), DateTime.Now.AddHours(1), CompressionMethod.BZip2);

         cache.Remove("a");

         Assert.False(cache.Contains("a"));
         Assert.Equal(Bytes("second"), cache.Get("b"));
         Assert.Equal(Bytes("third"), cache.Get("c"));
         // After removing "a", the other items stay readable and still share one data file.
         Assert.Equal(1, cache.CacheFiles);

         cache.Remove("b");
         cache.Remove("c");

         Assert.Equal(0, cache.CachedItems);
         Assert.Equal(0, cache.CacheFiles);
         // Removing the last items leaves no data file on disk.
         Assert.Equal(0, DataFileCount());
      }

      [Fact]
      public void RemoveCompactsEntriesThatTheIndexListsOutOfOrder()
      {
         StoreTexts("aa", "bbbbb", "ccccc");
         Collect();

         XmlDocument index = new XmlDocument();
         index.Load(IndexFile);
         XmlNode root = index.DocumentElement;
         // Moves the root's last child ahead of the "b" entry, so entries stored as a, b, c are
         // listed a, c, b; removing "a" must then shift data for entries that are out of order.
         root.InsertBefore(root.LastChild, root.SelectSingleNode("entry[key='b']"));
         index.Save(IndexFile);

         Cache cache = new Cache(IndexFile);
         cache.Remove("a");

         Assert.Equal(Bytes("bbbbb"), cache.Get("b"));
         Assert.Equal(Bytes("ccccc"), cache.Get("c"));
      }

      [Fact]
      public void CacheFileSizeBoundsTheDataFiles()
      {
         Cache cache = new Cache(IndexFile);
         // 1048576 is 2^20; one byte under it is rejected.
         Assert.Throws<ArgumentOutOfRangeException>(() => cache.CacheFileSize = 1048575);

         cache.CacheFileSize = 1048576;
         cache.Add("a", RandomBytes(600000), DateTime.Now.AddHours(1));
         // 600000 + 600001 = 1200001 bytes is over 1048576, so "b" is expected to go into a second
         // data file.
         cache.Add("b", RandomBytes(600001), DateTime.Now.AddHours(1));

         Assert.Equal(2, cache.CacheFiles);
         Assert.Equal(RandomBytes(600001), cache.Get("b"));
         // 1048577 is one byte over the file size. Assert.Throws matches the exact type Exception,
         // not a subclass.
         Assert.Throws<Exception>(() => cache.Add("big", new byte[1048577], DateTime.Now.AddHours(1)));
      }

      [Fact]
      public void CompressedItemsTakeOnlyTheirCompressedSize()
      {
         // Separate subfolders give each cache its own index and data files.
         Cache gzipCache = new Cache(Path.Combine(m_dir, "gzip", "index.xml"));
         gzipCache.CacheFileSize = 1048576;
         // Random bytes barely shrink under GZip; the test checks that 600000 of them still
         // round-trip within a 1048576-byte file.
         gzipCache.Add("k", RandomBytes(600000), DateTime.Now.AddHours(1), CompressionMethod.GZip);
         Assert.Equal(RandomBytes(600000), gzipCache.Get("k"));

         Cache bzip2Cache = new Cache(Path.Combine(m_dir, "bzip2", "index.xml"));
         bzip2Cache.CacheFileSize = 1048576;
         // 532480 + 102400 = 634880 bytes of input; the test expects both items to fit in one data
         // file.
         bzip2Cache.Add("a", RandomBytes(532480), DateTime.Now.AddHours(1), CompressionMethod.BZip2);
         bzip2Cache.Add("b", RandomBytes(102400), DateTime.Now.AddHours(1));
         Assert.Equal(1, bzip2Cache.CacheFiles);
      }

      [Fact]
      public void AddRefusesANullKeyAndSkipsAPastExpiry()
      {
         Cache cache = new Cache(IndexFile);

         // A null key must raise exactly ArgumentException.
         Assert.Throws<ArgumentException>(() => cache.Add(null, Bytes("x"), DateTime.Now.AddHours(1)));
         // An expiry one hour in the past raises nothing, and the item is not stored.
         cache.Add("old", Bytes("x"), DateTime.Now.AddHours(-1));

         Assert.Equal(0, cache.CachedItems);
         Assert.False(cache.Contains("old"));
      }

      [Fact]
      public void ClearEmptiesTheCacheAndDeleteRemovesItsFiles()
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("a", Bytes("first"), DateTime.Now.AddHours(1));

         cache.Clear();

         Assert.Equal(0, cache.CachedItems);
         Assert.Equal(0, cache.CacheFiles);
         Assert.Equal(0, DataFileCount());
         // After Clear the index file still exists but lists no entry.
         Assert.DoesNotContain("<entry>", File.ReadAllText(IndexFile));

         // A cleared cache still accepts and returns new items.
         cache.Add("b", Bytes("second"), DateTime.Now.AddHours(1));
         Assert.Equal(Bytes("second"), cache.Get("b"));

         cache.Delete();

         // Delete removes the index file as well as the data files.
         Assert.False(File.Exists(IndexFile));
         Assert.Equal(0, DataFileCount());
      }

      [Fact]
      public void OptimizeRemovesExpiredEntries()
      {
         Cache cache = new Cache(IndexFile);
         cache.Add("soon", Bytes("soon"), DateTime.Now.AddMilliseconds(300));
         cache.Add("later", Bytes("later"), DateTime.Now.AddHours(1));

         Thread.Sleep(600);
         // Optimize runs after the 300 ms item has expired, leaving only "later".
         cache.Optimize();

         Assert.Equal(1, cache.CachedItems);
         Assert.Equal(Bytes("later"), cache.Get("later"));
      }

      #endregion
   }

   #endregion
}
