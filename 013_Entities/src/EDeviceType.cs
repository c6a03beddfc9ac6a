/*
 * Device kinds: Desktop 1, Laptop 2, Server 3.
 */
namespace Entities
{
    public enum EDeviceType
    {
        Desktop = 1,
        Laptop,
        Server
    }
}
