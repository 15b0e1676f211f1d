/*
 * Opens a Cache on the index file named by the first argument and prints its item count and any
 * "note" stored by an earlier run. It then joins the remaining arguments with spaces, stores them
 * under "note" GZip-compressed for one day, and prints them as read back.
 */
#region ValtevanLibraryNamespaceImports

   using System;
   using System.Text;
   using Brilavo.AlmeZo;

#endregion

namespace Brilavo.AlmeZo.Examples
{

   // Program Class ------------------------------------------------ //

   #region ProgramClass

   // Usage: CacheExample <index file> <text...>
   // Prints what an earlier run stored under "note", then stores the text there.

   internal static class Program
   {
      private static int Main(string[] args)
      {
         if (args.Length < 1)
         {
            Console.Error.WriteLine("Usage: CacheExample <index file> <text...>");
            return 1;
         }

         Cache cache = new Cache(args[0]);
         Console.WriteLine("Cached items: {0}", cache.CachedItems);

         byte[] earlier = cache.Get("note");
         // A null result means no live "note" is stored.
         if (earlier != null)
            Console.WriteLine("Earlier note: {0}", Encoding.UTF8.GetString(earlier));

         // With only the index argument, the count is 0 and the text is empty; for example,
         // arguments "i.xml hi there" give "hi there".
         string text = String.Join(" ", args, 1, args.Length - 1);
         cache.Add("note", Encoding.UTF8.GetBytes(text), DateTime.Now.AddDays(1), CompressionMethod.GZip);
         Console.WriteLine("Stored note: {0}", Encoding.UTF8.GetString(cache.Get("note")));

         return 0;
      }
   }

   #endregion
}
