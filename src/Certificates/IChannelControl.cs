/*
 * Sets a status for a numeric code with a message, and clears a status by its code alone.
 */
namespace Certificates
{
    public interface IChannelControl
    {
        void SetStatus(int code, string message);
        void ClearStatus(int code);
    }
}
