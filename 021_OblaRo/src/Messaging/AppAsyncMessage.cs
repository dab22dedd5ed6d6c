/*
 * Plain AsyncMessage subclass; handlers may reply with tasks to await.
 */
namespace OblaRo.Messaging;

public class AppAsyncMessage : AsyncMessage
{
    public AppAsyncMessage()
    {
    }
}
