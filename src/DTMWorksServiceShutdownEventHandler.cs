/*
 * Declares a parameterless, void delegate, so its handlers receive no data.
 */
namespace FA.ServiceClients
{
    public delegate void DTMWorksServiceShutdownEventHandler();
}
