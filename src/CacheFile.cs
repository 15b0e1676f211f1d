/*
 * Manages one fixed-size data file as a list of regions, each either free or holding an item. A
 * new CacheFile starts with one free region covering the whole file. AddRegion lays a used or free
 * region over that list, splitting or removing whatever it overlaps and merging free regions that
 * touch. GetStorageOffset finds space for Cache.AllocateSpace. After a removal, OptimizeStorage
 * slides the used regions to the front, updates each entry's position and has the owning Cache
 * rewrite the index.
 */
#region ValtevanLibraryNamespaceImports

   using System;
   using System.IO;
   using System.Collections;

#endregion

namespace Brilavo.AlmeZo
{
   
   // CacheFile Class (Private) ------------------------------------------------ //

   #region CacheFileClass

   internal class CacheFile
   {
      // Class Members --

      #region ClassMembers

      private string m_fileName;
      /// <summary>
      /// Taken from the file's length on disk at construction.
      /// </summary>
      private int m_fileSize;
      /// <summary>
      /// Opened on first use of Stream and kept open until Close.
      /// </summary>
      private FileStream m_fileStream;
      private ArrayList m_regions;
      private Cache m_cache;
      /// <summary>
      /// True while any region holds an item; AddRegion keeps it current.
      /// </summary>
      private bool m_used;

      #endregion
      
      // Constructors/Destructor --

      #region Constructors/Destructor
      
      internal CacheFile(string fileName, Cache cache)
      {
         m_fileName = fileName;
         m_cache = cache;

         // Only existing files are accepted, so Create writes the file before constructing.
         if (File.Exists(fileName))
         {
            FileInfo fileInfo = new FileInfo(m_fileName);
            m_fileSize = (int)fileInfo.Length;
         }
         else throw new ArgumentException(CacheConstants.CacheFileConstructNotFoundExceptionMessage, "fileName");

         this.m_regions = new ArrayList();
         this.m_regions.Add(new FileRegion(this, 0, m_fileSize, true));
         m_used = false;
      }

      #endregion

      // Properties --

      #region Properties

      internal string FileName
      {
         get { return m_fileName; }
      }

      internal FileStream Stream
      {
         get
         {
            if (m_fileStream != null)
               return m_fileStream;
            else
               return this.Open();
         }
      }

      internal bool Used
      {
         get { return m_used; }
      }

      #endregion

      // Methods --

      #region Methods

      internal static CacheFile Create(string fileName, int fileSize, Cache cache)
      {
         FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
         // SetLength gives the file its full size up front, which the constructor then reads back
         // as m_fileSize.
         fileStream.SetLength(fileSize);
         fileStream.Close();

         return new CacheFile(fileName, cache);
      }

      internal FileStream Open()
      {
         if (m_fileStream != null)
            return m_fileStream;

         // FileShare.None opens the file exclusively while the stream is held.
         m_fileStream = new FileStream(m_fileName, FileMode.Open,
            FileAccess.ReadWrite, FileShare.None);

         return m_fileStream;
      }

      internal void Close()
      {
         if (m_fileStream != null)
         {
            m_fileStream.Close();
            m_fileStream = null;
         }
      }

      internal void Flush()
      {
         if (m_fileStream != null)
            if (m_fileStream.CanWrite)
               m_fileStream.Flush();
      }

      /// <summary>
      /// Example: in a 100-byte file with free [0,100), adding used [10,30) falls into the second
      /// case, which leaves free [0,10) and [30,100) before the used region is added. Freeing it
      /// later removes the used region by the first case and adds free [10,30), and the merge loop
      /// joins all three into [0,100), so Used becomes false.
      /// </summary>
      internal void AddRegion(FileRegion region)
      {
         // An empty item still takes a byte, so that its region lies apart from the others.
         if (region.Length == 0)
            region.Length = 1;

         // Each case changes m_regions and restarts the scan, which runs over a copy, until no
         // region overlaps the new one.
         bool restart = true;

         while (restart)
         {
            restart = false;

            foreach (FileRegion currentRegion in m_regions.ToArray())
            {
               // An existing region lying wholly inside the new one is dropped.
               if (currentRegion.Start >= region.Start && currentRegion.End <= region.End)
               {
                  m_regions.Remove(currentRegion);
                  restart = true;
                  break;
               }
               else if (region.Start >= currentRegion.Start && region.End <= currentRegion.End)
               {
                  // The new region lies inside this one, so the parts before and after it are kept
                  // with the old Free flag.
                  if (region.Start > currentRegion.Start)
                     m_regions.Add(new FileRegion(this, currentRegion.Start, region.Start - currentRegion.Start,
                        currentRegion.Free));
                  if (region.End < currentRegion.End)
                     m_regions.Add(new FileRegion(this, region.End, currentRegion.End - region.End,
                        currentRegion.Free));
                  m_regions.Remove(currentRegion);
                  restart = true;
                  break;
               }
               else if (region.Start < currentRegion.Start && region.End > currentRegion.Start
                  && region.End <= currentRegion.End)
               {
                  // The new region covers this one's head; only the tail past region.End survives.
                  if (region.End < currentRegion.End)
                     m_regions.Add(new FileRegion(this, region.End, currentRegion.End - region.End,
                        currentRegion.Free));
                  m_regions.Remove(currentRegion);
                  restart = true;
                  break;
               }
               else if (region.Start > currentRegion.Start && region.Start < currentRegion.End
                  && region.End > currentRegion.End)
               {
                  // The new region covers this one's tail; only the head before region.Start
                  // survives.
                  m_regions.Add(new FileRegion(this, currentRegion.Start, region.Start - currentRegion.Start,
                     currentRegion.Free));
                  m_regions.Remove(currentRegion);
                  restart = true;
                  break;
               }
            }
         }

         m_regions.Add(region);

         // Touching free regions are joined one pair at a time. The loop restarts after each join
         // because the inner foreach walks the live list and must stop once that list changes.
         bool merged = true;

         while (merged)
         {
            merged = false;

            foreach (FileRegion firstRegion in m_regions.ToArray())
            {
               if (firstRegion.Free)
               {
                  foreach (FileRegion secondRegion in m_regions)
                  {
                     if (secondRegion.Free && secondRegion.Start == firstRegion.End)
                     {
                        firstRegion.End = secondRegion.End;
                        m_regions.Remove(secondRegion);
                        merged = true;
                        break;
                     }
                  }

                  if (merged)
                     break;
               }
            }
         }


         // Freeing can empty the file, so Used is recomputed by scanning; adding a used region
         // always sets it.
         if (region.Free)
         {
            bool used = false;

            foreach (FileRegion checkRegion in m_regions) {
               if (!checkRegion.Free)
               {
                  used = true;
                  break;
               }
            }

            m_used = used;
         }
         else m_used = true;
      }

      internal void OptimizeStorage()
      {
            ArrayList badRegions = new ArrayList();
            foreach (FileRegion region in m_regions)
            {
               if (region.Free)
                  badRegions.Add(region);
            }

            foreach (FileRegion region in badRegions)
            {
               m_regions.Remove(region);
            }

            // Sorting by start puts each destination at or before its source. MoveBlock buffers
            // the whole block, so moving data down never overwrites bytes that still have to move.
            m_regions.Sort();

            // Example: used [30,50) and [60,70) in a 100-byte file move to [0,20) and [20,30),
            // leaving free [30,100).
            int currentPos = 0;
            foreach (FileRegion region in m_regions)
            {
               int regionStart = region.Start;
               if (regionStart != currentPos)
               {
                  this.MoveBlock(regionStart, currentPos, region.Length);
                  region.Start = currentPos;
                  region.CacheEntry.CacheFilePosition = currentPos;
               }
               currentPos += region.Length;
            }
            if (currentPos < m_fileSize) m_regions.Add(new FileRegion(this, currentPos, m_fileSize - currentPos, true));

            // Entry positions have changed, so the index is rewritten.
            m_cache.SaveIndexFile();
      }

      internal void MoveBlock(int oldpos, int newpos, int length)
      {
         if (oldpos == newpos)
            return;

         FileStream str = this.Stream;
         byte[] data = new byte[length];

         str.Seek(oldpos, SeekOrigin.Begin);
         str.Read(data, 0, length);
         str.Seek(newpos, SeekOrigin.Begin);
         str.Write(data, 0, length);
      }

      /// <summary>
      /// Returns the start of the first free region, in list order, that fits length bytes, or -1
      /// when none does.
      /// </summary>
      internal int GetStorageOffset(int length)
      {
         foreach (FileRegion region in m_regions)
         {
            if (region.Free && region.Length >= length)
               return region.Start;
         }

         return -1;
      }

      #endregion
   }

   #endregion
}
