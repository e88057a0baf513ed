/*
 * Lists six kinds of data: char, float, int, short, long and string.
 */
namespace Lanrelia.IO.Embedded
{
  public enum DataType
  {
    Char,
    Float,
    Int,
    Short,
    Long,
    String
  }
}
