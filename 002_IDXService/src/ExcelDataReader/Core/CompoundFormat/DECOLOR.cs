/*
 * Red-black tree node colours stored as a byte: red is 0 and black is 1.
 */
namespace ExcelDataReader.Core.CompoundFormat
{
    internal enum DECOLOR : byte
    {
        DE_RED,
        DE_BLACK,
    }
}
