/*
 * Data-free async message; the sender can await the handlers' task replies.
 */
namespace OblaRo.Messaging;

public class MainViewReadyMessage : AsyncMessage
{
    public MainViewReadyMessage()
    {
    }
}
