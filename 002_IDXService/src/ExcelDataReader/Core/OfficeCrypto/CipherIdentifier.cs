/*
 * Cipher choices for Office encryption, with None first and so 0.
 */
namespace ExcelDataReader.Core.OfficeCrypto
{
    internal enum CipherIdentifier
    {
        None,
        RC2,
        DES,
        DES3,
        AES,
        RC4,
    }
}
