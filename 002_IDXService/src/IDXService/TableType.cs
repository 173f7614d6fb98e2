/*
 * Table kinds for document, element and occurrence data, numbered 0 to 2.
 */
namespace IDXService
{
    enum TableType
    {
        Document,
        Element,
        Occurence
    }
}
