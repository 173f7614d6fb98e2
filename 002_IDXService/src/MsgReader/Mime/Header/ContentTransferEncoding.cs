/*
 * Content transfer encodings a MIME header can name, with SevenBit as 0.
 */
namespace MsgReader.Mime.Header
{
    public enum ContentTransferEncoding
    {
        SevenBit,
        EightBit,
        QuotedPrintable,
        Base64,
        Binary,
        UUEncode
    }
}
