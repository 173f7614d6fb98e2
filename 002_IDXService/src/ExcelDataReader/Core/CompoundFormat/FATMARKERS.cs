/*
 * Special 32-bit sector values that mark chain ends, free space, FAT sectors and DIF sectors.
 */
namespace ExcelDataReader.Core.CompoundFormat
{
    internal enum FATMARKERS : uint
    {
        FAT_EndOfChain = 0xFFFFFFFE,
        FAT_FreeSpace = 0xFFFFFFFF,
        FAT_FatSector = 0xFFFFFFFD,
        FAT_DifSector = 0xFFFFFFFC,
    }
}
