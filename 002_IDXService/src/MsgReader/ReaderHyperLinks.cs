/*
 * Bit flags where None is 0 and Both combines Email and Attachments, giving 3.
 */
namespace MsgReader
{
    public enum ReaderHyperLinks
    {
        None = 0,
        Email = 1 << 0,
        Attachments = 1 << 1,
        Both = Email | Attachments
    }
}
