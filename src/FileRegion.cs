/*
 * Describes a span of bytes in a data file, marked free or used, with a link to the item stored
 * there.
 */
namespace Brilavo.AlmeZo
{
   
   // FileRegion Class (Private) ------------------------------------------------ //

   #region FileRegionClass

   internal class FileRegion : System.IComparable
   {
      // Class Members --

      #region ClassMembers

      private CacheFile m_cacheFile;
      private int m_offset;
      private int m_length;
      private bool m_free;
      /// <summary>
      /// Cache sets this on the used regions it creates; regions built by CacheFile carry none.
      /// </summary>
      private CacheEntry m_entry;

      #endregion
      
      // Constructors/Destructor --

      #region Constructors/Destructor
      
      internal FileRegion(CacheFile cacheFile, int offset, int length,
         bool free)
      {
         m_cacheFile = cacheFile;
         m_offset = offset;
         m_length = length;
         m_free = free;
      }

      #endregion

      // Properties --

      #region Properties

      internal CacheFile CacheFile
      {
         get { return m_cacheFile; }
         set { m_cacheFile = value; }
      }

      internal int Start
      {
         get { return m_offset; }
         set { m_offset = value; }
      }

      internal int Length
      {
         get { return m_length; }
         set { m_length = value; }
      }

      /// <summary>
      /// End is one past the last byte. Setting it keeps Start and changes Length, so a region
      /// starting at 10 and given End 30 gets Length 20.
      /// </summary>
      internal int End
      {
         get { return m_offset + m_length; }
         set { m_length = value - m_offset; }
      }

      internal bool Free
      {
         get { return m_free; }
         set { m_free = value; }
      }

      internal CacheEntry CacheEntry
      {
         get { return m_entry; }
         set { m_entry = value; }
      }

      #endregion

      // Methods --

      #region Methods

      // Orders regions by their offset in the cache file.
      public int CompareTo(object obj)
      {
         // ArrayList.Sort in CacheFile.OptimizeStorage uses this order; an argument that is not a
         // FileRegion throws InvalidCastException.
         return m_offset.CompareTo(((FileRegion)obj).Start);
      }

      #endregion
   }

   #endregion

}
