/*
 * Keeps byte arrays under string keys on disk, spread over fixed-size data files, with an XML
 * index that records each item's file, offset, lengths, times and compression. The constructor
 * reads the index and drops expired items. Add compresses the data if asked, gets space through
 * AllocateSpace, writes the bytes and rewrites the index. Get finds the entry and lets it read and
 * expand its own bytes. Remove frees the item's region in its CacheFile, which then compacts
 * itself or, once empty, is closed and deleted. Most public members read or change the shared
 * lists of files and entries.
 */
#region ValtevanLibraryNamespaceImports

   using System;
   using System.IO;
   using System.Xml;
   using System.Collections;
   using ICSharpCode.SharpZipLib.BZip2;
   using ICSharpCode.SharpZipLib.GZip;

#endregion

namespace Brilavo.AlmeZo
{
   
   // Cache Class (Public) ------------------------------------------------ //

   #region CacheClass

   public class Cache
   {
      // Class Members --

      #region ClassMembers

      private string m_indexFile;
      /// <summary>
      /// Folder for new data files. When the constructor gets null it is the index file's folder,
      /// which is empty for a bare file name, so data file paths are then relative to the working
      /// directory.
      /// </summary>
      private string m_cacheDir;
      /// <summary>
      /// Size given to each new data file, and the upper bound on one item's stored length;
      /// defaults to 5 MB (5,242,880 bytes).
      /// </summary>
      private int m_cacheFileSize;
      /// <summary>
      /// CacheFile objects in the order they were loaded or created; AllocateSpace tries them in
      /// this order.
      /// </summary>
      private ArrayList m_cacheFiles;
      /// <summary>
      /// CacheEntry objects; every lookup scans this list and stops at the first matching key.
      /// </summary>
      private ArrayList m_cacheEntries;

      #endregion
      
      // Constructors/Destructor --

      #region Constructors/Destructor
      
      public Cache(string indexFile, string cacheDirectory)
      {
         m_indexFile = indexFile;

         // A null directory falls back to the index file's folder.
         if (cacheDirectory != null) 
            m_cacheDir = cacheDirectory;
         else
            m_cacheDir = Path.GetDirectoryName(indexFile);

         m_cacheFileSize = CacheConstants.CacheFileSizeDefault;
         m_cacheFiles = new ArrayList();
         m_cacheEntries = new ArrayList();

         // Path.GetDirectoryName yields an empty string for a bare file name such as index.xml,
         // and these checks then skip CreateDirectory, which throws on an empty path.
         if (m_cacheDir != String.Empty && !Directory.Exists(m_cacheDir))
            Directory.CreateDirectory(m_cacheDir);
         if (Path.GetDirectoryName(m_indexFile) != String.Empty
            && !Directory.Exists(Path.GetDirectoryName(m_indexFile)))
            Directory.CreateDirectory(Path.GetDirectoryName(m_indexFile));

         // Loading must come before Purge, so items that expired while no Cache was open are
         // dropped at once.
         LoadIndexFile();
         Purge();
      }

      public Cache(string indexFile)
         : this(indexFile, null)
      {
      }

      ~Cache()
      {
         // Writes state only if an index exists or anything is held in memory, so a Cache after
         // Delete leaves no fresh index file behind.
         if (File.Exists(m_indexFile) 
            || m_cacheEntries.Count > 0 
            || m_cacheFiles.Count > 0)
            this.Flush();
      }

      #endregion

      // Properties --

      #region Properties

      public int CacheFileSize
      {
         get { return m_cacheFileSize; }
         set
         {
            // The limit is CacheConstants.MinimumCacheFileSize, 1 MB (1,048,576 bytes). A new
            // value only affects files created later and the size check in AllocateSpace.
            if (value >= CacheConstants.MinimumCacheFileSize)
               m_cacheFileSize = value;
            else
               throw new ArgumentOutOfRangeException("CacheFileSize",
                  value, String.Format("Cache file size must be at least {0} {1} ({2} Bytes).",
                  CacheConstants.MinimumCacheFileSize/CacheConstants.MB,
                  "MB", CacheConstants.MinimumCacheFileSize)
                  );
         }
      }

      /// <summary>
      /// Counts entries, including expired ones until Purge drops them.
      /// </summary>
      public int CachedItems
      {
         get { return m_cacheEntries.Count; }
      }

      public int CacheFiles
      {
         get { return m_cacheFiles.Count; }
      }

      #endregion

      // XML Methods --

      #region XMLMethods

      bool LoadIndexFile()
      {
         // Returns false when there is no index or only an empty one, deleting the empty file; the
         // constructor ignores the result.
         if (!File.Exists(m_indexFile))
            return false;

         FileInfo indexInfo = new FileInfo(m_indexFile);

         if (indexInfo.Length == 0)
         {
            indexInfo.Delete();
            return false;
         }

         // The lists are cleared before reading, so loading never doubles entries.
         m_cacheFiles.Clear();
         m_cacheEntries.Clear();

         XmlTextReader indexFileReader = new XmlTextReader(m_indexFile);
         indexFileReader.DtdProcessing = DtdProcessing.Prohibit;
         // Whitespace nodes are dropped because ReadXmlCacheEntry stops at the first node that is
         // not an element. With the indented output of SaveIndexFile, each entry would otherwise
         // end after its first field.
         indexFileReader.WhitespaceHandling = WhitespaceHandling.None;

         while (indexFileReader.Read())
         {
            if (indexFileReader.NodeType == XmlNodeType.Element)
            {
               // Elements with other names, such as the root and libversion, match no case and are
               // ignored.
               switch (String.Intern(indexFileReader.LocalName))
               {
                  case CacheConstants.CacheFileXmlLocalName:
                     // SaveIndexFile writes cachefile elements before entries, so each entry's
                     // file name can be resolved. CacheFile's constructor throws ArgumentException
                     // when the named file no longer exists.
                     m_cacheFiles.Add(new CacheFile(indexFileReader.ReadString(), this));
                     break;
                  case CacheConstants.CacheEntryXmlLocalName:
                     this.ReadXmlCacheEntry(indexFileReader);
                     break;
               }
            }
         }

         indexFileReader.Close();

         return true;
      }

      /// <summary>
      /// Reads the child elements of one entry element. ReadString leaves the reader on each
      /// child's end tag, so the next Read lands on the following child, and the loop ends on the
      /// entry's end tag. Children that are missing keep the CacheEntry defaults.
      /// </summary>
      void ReadXmlCacheEntry(XmlTextReader indexFileReader)
      {
         CacheEntry entry = new CacheEntry();

         while (indexFileReader.Read() 
               && indexFileReader.NodeType == XmlNodeType.Element)
         {
            switch (String.Intern(indexFileReader.LocalName))
            {
               case CacheConstants.EntryKeyXmlLocalName:
                  entry.Key = indexFileReader.ReadString();
                  break;
               case CacheConstants.EntryAddedXmlLocalName:
                  // Times are stored as DateTime tick counts (100-nanosecond units) and come back
                  // with an unspecified Kind.
                  entry.Added = new DateTime(Int64.Parse(indexFileReader.ReadString()));
                  break;
               case CacheConstants.EntryExpiresXmlLocalName:
                  entry.Expires = new DateTime(Int64.Parse(indexFileReader.ReadString()));
                  break;
               case CacheConstants.EntryLengthXmlLocalName:
                  entry.Length = Int32.Parse(indexFileReader.ReadString());
                  break;
               case CacheConstants.EntryRealLengthXmlLocalName:
                  entry.RealLength = Int32.Parse(indexFileReader.ReadString());
                  break;
               case CacheConstants.EntryFileXmlLocalName:
                  entry.CacheFile = GetCacheFile(indexFileReader.ReadString());
                  break;
               case CacheConstants.EntryPositionXmlLocalName:
                  entry.CacheFilePosition = Int32.Parse(indexFileReader.ReadString());
                  break;
               case CacheConstants.EntryCompressionXmlLocalName:
                  string compression = indexFileReader.ReadString();
                  // Matches the names that CompressionMethod.ToString writes in SaveIndexFile; any
                  // other text reads as None.
                  if (compression == "GZip") entry.CompressionMethod = CompressionMethod.GZip;
                  else if (compression == "BZip2") entry.CompressionMethod = CompressionMethod.BZip2;
                  else entry.CompressionMethod = CompressionMethod.None;
                  break;
            }
         }

         // The entry's bytes are claimed as a used region, which splits the free space each
         // CacheFile starts with.
         m_cacheEntries.Add(entry);

         FileRegion region = new FileRegion(entry.CacheFile, entry.CacheFilePosition, entry.Length, false);
         region.CacheEntry = entry;
         entry.CacheFile.AddRegion(region);
      }

      /// <summary>
      /// Compares file names ignoring case and returns null when none matches.
      /// </summary>
      CacheFile GetCacheFile(string fileName)
      {
         foreach (CacheFile cacheFile in m_cacheFiles) {
            if (String.Compare(cacheFile.FileName, fileName, true) == 0)
               return cacheFile;
         }

         return null;
      }

      /// <summary>
      /// Rewrites the whole index on each call: the root, the library version (not read back),
      /// every cachefile name, then every entry with times as ticks and compression by name.
      /// </summary>
      internal void SaveIndexFile()
      {
         XmlTextWriter indexFileWriter = new XmlTextWriter(m_indexFile, System.Text.Encoding.UTF8);

         indexFileWriter.Formatting = Formatting.Indented;
         indexFileWriter.WriteStartDocument();

         indexFileWriter.WriteStartElement(CacheConstants.RootXmlLocalName);

         // Library Version Element
         indexFileWriter.WriteElementString(CacheConstants.LibraryVersionXmlLocalName,
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

         // Cache File Elements
         foreach (CacheFile cacheFile in m_cacheFiles) {
            indexFileWriter.WriteElementString(CacheConstants.CacheFileXmlLocalName, cacheFile.FileName);
         }

         // Cache Entry Elements
         foreach (CacheEntry cacheEntry in m_cacheEntries)
         {
            indexFileWriter.WriteStartElement(CacheConstants.CacheEntryXmlLocalName);

            indexFileWriter.WriteElementString(CacheConstants.EntryKeyXmlLocalName, cacheEntry.Key);
            indexFileWriter.WriteElementString(CacheConstants.EntryAddedXmlLocalName,
               cacheEntry.Added.Ticks.ToString());
            indexFileWriter.WriteElementString(CacheConstants.EntryExpiresXmlLocalName,
               cacheEntry.Expires.Ticks.ToString());
            indexFileWriter.WriteElementString(CacheConstants.EntryLengthXmlLocalName, 
               cacheEntry.Length.ToString());
            indexFileWriter.WriteElementString(CacheConstants.EntryRealLengthXmlLocalName, 
               cacheEntry.RealLength.ToString());
            indexFileWriter.WriteElementString(CacheConstants.EntryFileXmlLocalName,
               cacheEntry.CacheFile.FileName);
            indexFileWriter.WriteElementString(CacheConstants.EntryPositionXmlLocalName,
               cacheEntry.CacheFilePosition.ToString());
            indexFileWriter.WriteElementString(CacheConstants.EntryCompressionXmlLocalName,
               cacheEntry.CompressionMethod.ToString());

            indexFileWriter.WriteEndElement();
         }

         indexFileWriter.WriteEndElement();

         indexFileWriter.WriteEndDocument();
         indexFileWriter.Close();
      }
      
      #endregion

      // Cache Methods --

      #region CacheMethods
      
      // Adding items to cache

      public void Add(string key, byte[] data, int offset, int length, 
         DateTime expires, CompressionMethod compression)
      {
         // A past expiry returns without storing anything and without removing an item already
         // held under the key.
         if (key == null)
            throw new ArgumentException(CacheConstants.CacheAddArgumentExceptionKeyIsNull, "key");
         if (expires < DateTime.Now)
            return;

         byte[] outputData = data;
         int outputOffset = offset, outputLength = length;

         // Compressed data replaces the input. Length then holds the stored size, and RealLength
         // holds the original size that GetValue needs for its output buffer.
         if (compression == CompressionMethod.BZip2)
         {
            MemoryStream outputMemoryStream = new MemoryStream();
            BZip2OutputStream outputBZip2Stream = new BZip2OutputStream(outputMemoryStream);
            outputBZip2Stream.Write(data, offset, length);
            outputBZip2Stream.Close();

            outputData = outputMemoryStream.ToArray();
            outputOffset = 0;
            outputLength = outputData.Length;
         }
         else if (compression == CompressionMethod.GZip)
         {
            MemoryStream outputMemoryStream = new MemoryStream();
            GZipOutputStream outputGZipStream = new GZipOutputStream(outputMemoryStream);
            outputGZipStream.Write(data, offset, length);
               outputGZipStream.Close();

            outputData = outputMemoryStream.ToArray();
            outputOffset = 0;
            outputLength = outputData.Length;
         }

         // An existing item with the same key is removed first, which frees its space before
         // AllocateSpace looks for room.
         Remove(key);

         CacheEntry entry = new CacheEntry();
         entry.Key = key;
         entry.Length = outputLength;
         entry.RealLength = length;
         entry.Added = DateTime.Now;
         entry.Expires = expires;
         entry.CompressionMethod = compression;

         // Sets entry.CacheFile and CacheFilePosition and marks the region used; throws if the
         // stored length exceeds CacheFileSize.
         AllocateSpace(entry);

         FileStream cacheStream = entry.CacheFile.Stream;
         cacheStream.Seek(entry.CacheFilePosition, SeekOrigin.Begin);
         cacheStream.Write(outputData, outputOffset, outputLength);
         entry.CacheFile.Flush();

         // The entry joins the list and the index only after its bytes are written.
         m_cacheEntries.Add(entry);

         SaveIndexFile();
      }

      public void Add(string key, byte[] data,
         DateTime expires, CompressionMethod compression)
      {
         // Stores the whole array.
         this.Add(key, data, 0, data.Length, expires, compression);
      }

      public void Add(string key, byte[] data,  DateTime expires) 
      {
         this.Add(key, data, 0, data.Length, expires, CompressionMethod.None);
      }

      // Remove cache item

      public void Remove(string key)
      {
         CacheEntry removeEntry = null;

         // Keys are compared with ==, which is ordinal and case-sensitive; only the first match is
         // removed.
         foreach (CacheEntry cacheEntry in m_cacheEntries) {
            if (cacheEntry.Key == key)
               {
                  removeEntry = cacheEntry;
                  break;
               }
         }

         Remove(removeEntry);
      }

      internal void Remove(CacheEntry entry)
      {
         // A null entry, as from Remove(string) with an unknown key, does nothing.
         if (entry != null)
         {
            m_cacheEntries.Remove(entry);

            CacheFile entryCacheFile = entry.CacheFile;
            // Marking the region free merges it with neighbouring free space and updates the
            // file's Used flag.
            entryCacheFile.AddRegion(new FileRegion(entryCacheFile,
               entry.CacheFilePosition, entry.Length, true));

            // A file that still holds items is compacted, which moves later items down and
            // rewrites the index. A file left empty is closed, dropped from the list and deleted
            // from disk.
            if (entryCacheFile.Used)
               entryCacheFile.OptimizeStorage();
            else
            {
               entryCacheFile.Close();
               m_cacheFiles.Remove(entryCacheFile);
               File.Delete(entryCacheFile.FileName);
            }

            this.Flush();
         }
      }

      public bool Contains(string key)
      {
         foreach (CacheEntry cacheEntry in m_cacheEntries) {
            if (cacheEntry.Key == key)
               return (!cacheEntry.Expired);
         }

         return false;
      }

      // Data retreaval

      public byte[] Get(string key)
      {
         foreach (CacheEntry cacheEntry in m_cacheEntries) {
            if (cacheEntry.Key == key)
            {
               // An expired entry yields null, as an unknown key does, and is not removed here.
               if (cacheEntry.Expired)
                  return null;
               
               return cacheEntry.GetValue();
            }
         }

         return null;
      }

      // General methods

      public void Flush()
      {
         foreach (CacheFile cacheFile in m_cacheFiles) 
            cacheFile.Flush();
         this.SaveIndexFile();
      }

      /// <summary>
      /// Clear leaves an empty index behind, while Delete also removes the index file.
      /// </summary>
      public void Clear()
      {
         m_cacheEntries.Clear();

         foreach (CacheFile cacheFile in m_cacheFiles)
         {
            cacheFile.Close();
            File.Delete(cacheFile.FileName);    
         }

         m_cacheFiles.Clear();

         this.SaveIndexFile();
      }

      public void Delete()
      {
         m_cacheEntries.Clear();

         foreach (CacheFile cacheFile in m_cacheFiles)
         {
            cacheFile.Close();
            File.Delete(cacheFile.FileName);
         }

         m_cacheFiles.Clear();

         File.Delete(m_indexFile);
      }

      internal void AllocateSpace(CacheEntry entry)
      {
         // The check uses the stored, compressed length. Example: with the default 5 MB size, an
         // item stored as 6,000,000 bytes throws.
         if (entry.Length > m_cacheFileSize)
            throw new Exception("Entry is too big for the current cache file size.");

         // First fit: the first file that has a free region large enough wins, and the entry takes
         // that region's start.
         foreach (CacheFile cacheFile in m_cacheFiles) {
            int storageOffset = cacheFile.GetStorageOffset(entry.Length);

            if (storageOffset != -1)
            {
               entry.CacheFile = cacheFile;
               entry.CacheFilePosition = storageOffset;
               FileRegion region = new FileRegion(cacheFile, storageOffset,
                  entry.Length, false);
               region.CacheEntry = entry;
               cacheFile.AddRegion(region);

            return;
            }
         }

         // A new data file is named from the current tick count with a .dat extension and presized
         // to CacheFileSize; the entry goes at offset 0.
         CacheFile newFile = CacheFile.Create(Path.Combine(m_cacheDir,
            String.Format(CacheConstants.CacheFileFileNamePattern, DateTime.Now.Ticks)), 
            m_cacheFileSize, this);

         m_cacheFiles.Add(newFile);

         entry.CacheFile = newFile;
         entry.CacheFilePosition = 0;
         FileRegion entryRegion = new FileRegion(newFile, 0, entry.Length, false);
         entryRegion.CacheEntry = entry;
         newFile.AddRegion(entryRegion);
      }

      internal void Purge()
      {
         // Expired entries are collected first because Remove changes m_cacheEntries, which the
         // foreach would still be enumerating.
         ArrayList badEntries = new ArrayList();

         foreach (CacheEntry cacheEntry in m_cacheEntries) {
            if (cacheEntry.Expired)
               badEntries.Add(cacheEntry);
         }

         if (badEntries.Count > 0)
         {
            foreach (CacheEntry cacheEntry in badEntries)
               this.Remove(cacheEntry);

            this.Flush();
         }
      }

      public void Optimize()
      {
         // Only removes expired items; each file compacts itself when Remove frees space in it.
         this.Purge();
      }

      #endregion   
   }

   #endregion
}
