/*
 * Names the ways an item's bytes can be stored in a data file.
 */
namespace Brilavo.AlmeZo
{

public enum CompressionMethod
   {
      None,
      GZip,
      BZip2
   }
   
}
