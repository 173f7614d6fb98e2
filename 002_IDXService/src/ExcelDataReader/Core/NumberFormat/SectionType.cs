/*
 * Kinds of number-format section, with explicit values from General at 0 to Text at 6.
 */
namespace ExcelDataReader.Core.NumberFormat
{
    internal enum SectionType
    {
        General = 0,
        Number = 1,
        Fraction = 2,
        Exponential = 3,
        Date = 4,
        Duration = 5,
        Text = 6,
    }
}
