/*
 * Describes one stored item: where its bytes lie in a CacheFile, their length before and after
 * compression, when it was added and when it expires. Cache fills these fields when adding or
 * loading, and GetValue reads the bytes back and expands them.
 */
#region ValtevanLibraryNamespaceImports

   using System;
   using System.IO;
   using ICSharpCode.SharpZipLib.BZip2;
   using ICSharpCode.SharpZipLib.GZip;

#endregion

namespace Brilavo.AlmeZo
{
   
   // CacheEntry Class (Private) ------------------------------------------------ //

   #region CacheEntryClass

   internal class CacheEntry
   {
      // Class Members --

      #region ClassMembers

      private string m_key;
      private DateTime m_added;
      private DateTime m_expires;
      /// <summary>
      /// Number of bytes stored in the data file, after any compression.
      /// </summary>
      private int m_length;
      /// <summary>
      /// Original byte count, used to size the buffer when expanding.
      /// </summary>
      private int m_realLength;
      private CacheFile m_cacheFile;
      /// <summary>
      /// Byte offset of the stored data; CacheFile.OptimizeStorage changes it when it compacts the
      /// file.
      /// </summary>
      private int m_cfPosition;
      private CompressionMethod m_compression;

      #endregion
      
      // Constructors/Destructor --

      #region Constructors/Destructor
      
      internal CacheEntry()
      {
         m_added = DateTime.Now;
         // Expiry defaults to one day ahead, which stays in place for a loaded entry with no
         // expires element.
         m_expires = DateTime.Now.AddDays(1);
         m_length = 0;
         m_realLength = 0;
         m_cacheFile = null;
         m_cfPosition = 0;
         m_compression = CompressionMethod.None;
      }

      #endregion

      // Properties --

      #region Properties

      internal string Key
      {
         get { return m_key; }
         set { m_key = value; }
      }

      internal DateTime Added
      {
         get { return m_added; }
         set { m_added = value; }
      }

      internal DateTime Expires
      {
         get { return m_expires; }
         set { m_expires = value; }
      }

      internal int Length
      {
         get { return m_length; }
         set { m_length = value; }
      }

      internal int RealLength
      {
         get { return m_realLength; }
         set { m_realLength = value; }
      }

      internal CacheFile CacheFile
      {
         get { return m_cacheFile; }
         set { m_cacheFile = value; }
      }

      internal int CacheFilePosition
      {
         get { return m_cfPosition; }
         set { m_cfPosition = value; }
      }

      internal CompressionMethod CompressionMethod
      {
         get { return m_compression; }
         set { m_compression = value; }
      }
      
      internal bool Expired
      {
         // Compares against local time; an item counts as expired once its expiry lies in the
         // past.
         get { return m_expires < DateTime.Now; }
      }

      #endregion

      // Methods --

      #region Methods

      internal byte[] GetValue()
      {
         // Stream opens the data file on first use and keeps it open.
         FileStream cacheStream = m_cacheFile.Stream;
         byte[] outputData = new byte[m_length];

         cacheStream.Seek(m_cfPosition, SeekOrigin.Begin);
         cacheStream.Read(outputData, 0, outputData.Length);

         if (m_compression == CompressionMethod.BZip2)
         {
            MemoryStream MemoryCompressedStream = new MemoryStream(outputData);
            BZip2InputStream BZip2UncompressedStream = new BZip2InputStream(MemoryCompressedStream);

            byte[] UncompressedData = new byte[m_realLength];
            // ReadExactly throws EndOfStreamException when the stream yields fewer than RealLength
            // bytes.
            BZip2UncompressedStream.ReadExactly(UncompressedData, 0, UncompressedData.Length);

            BZip2UncompressedStream.Close();
            MemoryCompressedStream.Close();
            outputData = null;

            return UncompressedData;
         }
         else if (m_compression == CompressionMethod.GZip)
         {
            MemoryStream MemoryCompressedStream = new MemoryStream(outputData);
            GZipInputStream GZipUncompressedStream = new GZipInputStream(MemoryCompressedStream);

            byte[] UncompressedData = new byte[m_realLength];
            GZipUncompressedStream.ReadExactly(UncompressedData, 0, UncompressedData.Length);

            GZipUncompressedStream.Close();
            MemoryCompressedStream.Close();
            outputData = null;

            // Uncompressed items return the stored bytes as read, Length bytes long.
            return UncompressedData;
         }
         else return outputData;
      }

      #endregion
   }

   #endregion



}
