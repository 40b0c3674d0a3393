/*
 * Delegate for handlers that receive a command string together with the object that raised it.
 */
namespace Certificates
{
    public delegate void CommandReceivedHandler(object sender, string command);
}
