/*
 * Byte codes for the kind of a compound-file directory entry, from invalid at 0 through root at 5.
 */
namespace ExcelDataReader.Core.CompoundFormat
{
    // http://msdn.microsoft.com/en-us/library/dd942138.aspx
    internal enum STGTY : byte
    {
        STGTY_INVALID = 0,
        STGTY_STORAGE,
        STGTY_STREAM,
        STGTY_LOCKBYTES,
        STGTY_PROPERTY,
        STGTY_ROOT,
    }
}
