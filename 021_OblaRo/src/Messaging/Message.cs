/*
 * Root of the synchronous message types; it carries no data itself.
 */
namespace OblaRo.Messaging;

public class Message
{
    public Message()
    {
    }
}
