/*
 * Plain Message subclass with no data, delivered synchronously to handlers.
 */
namespace OblaRo.Messaging;

public  class AppMessage : Message
{
    public AppMessage()
    {
    }
}
