/*
 * Tells a question from its answer by the values 0 and 1.
 */
namespace Advanced.Communication.Protocol.Advanced
{
    public enum MessageType
    {
        qa_QUESTION = 0,
        qa_ANSWER = 1
    }
}
