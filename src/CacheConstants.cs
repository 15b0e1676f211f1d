/*
 * Holds the byte sizes and XML element names shared by Cache, CacheEntry and CacheFile.
 */
using System;

namespace Brilavo.AlmeZo
{

   // CacheConstants Class (Private) ------------------------------------------------ //

   #region CacheConstantsClass

   internal static class CacheConstants
   {
      // Class Members --

      #region ClassMembers
    
      internal static readonly int Byte = 1;
      /// <summary>
      /// Static readonly fields initialize in textual order, so each size must follow the one it is
      /// built from: KB is 1024 and MB is 1,048,576.
      /// </summary>
      internal static readonly int KB = CacheConstants.Byte * 1024;
      internal static readonly int MB = CacheConstants.KB * 1024;
      /// <summary>
      /// The default data file is 5,242,880 bytes; the minimum is 1 MB.
      /// </summary>
      internal static readonly int CacheFileSizeDefault = CacheConstants.MB * 5;
      internal static readonly int MinimumCacheFileSize = CacheConstants.MB;
      /// <summary>
      /// Format string for data file names, filled with a tick count.
      /// </summary>
      internal static readonly string CacheFileFileNamePattern = "{0}.dat";
      /// <summary>
      /// Names used as case labels in Cache's switch statements are const because case labels need
      /// compile-time constants; the root and version names are only written.
      /// </summary>
      internal const string CacheFileXmlLocalName = "cachefile";
      internal static readonly string LibraryVersionXmlLocalName = String.Intern("libversion");
      internal static readonly string RootXmlLocalName = String.Intern("cache");
      internal const string CacheEntryXmlLocalName = "entry";
      internal const string EntryKeyXmlLocalName = "key";
      internal const string EntryAddedXmlLocalName = "added";
      internal const string EntryExpiresXmlLocalName = "expires";
      internal const string EntryLengthXmlLocalName = "length";
      internal const string EntryRealLengthXmlLocalName = "reallength";
      internal const string EntryFileXmlLocalName = "file";
      internal const string EntryPositionXmlLocalName = "pos";
      internal const string EntryCompressionXmlLocalName = "compression";
      internal static readonly string CacheAddArgumentExceptionKeyIsNull = "The key must not be null";
      internal static readonly string CacheFileConstructNotFoundExceptionMessage = "Cache file does not exist.";

      #endregion
   }

   #endregion
}
