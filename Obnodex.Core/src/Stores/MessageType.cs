/*
 * Five message kinds, numbered 0 to 4 by declaration order.
 */
namespace Obnodex.Core.Stores
{
    public enum MessageType
    {
        Notification,
        Error,
        Warning,
        Confirmation,
        Input
    }
}
