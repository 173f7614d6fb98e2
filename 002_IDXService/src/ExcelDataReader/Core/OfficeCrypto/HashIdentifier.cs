/*
 * Hash algorithm choices for Office encryption, with None as the default 0.
 */
namespace ExcelDataReader.Core.OfficeCrypto
{
    internal enum HashIdentifier
    {
        None,
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512,
    }
}
