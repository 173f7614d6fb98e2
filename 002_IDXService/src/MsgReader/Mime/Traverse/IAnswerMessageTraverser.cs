/*
 * Visitor over a message and its parts, returning a covariant answer for each visit.
 */
namespace MsgReader.Mime.Traverse
{
    public interface IAnswerMessageTraverser<out TAnswer>
    {
        TAnswer VisitMessage(Message message);

        TAnswer VisitMessagePart(MessagePart messagePart);
    }
}
