/*
 * Device agent platforms Windows 0, Mac 1, Docker 2; Windows is the default.
 */
namespace Entities
{
    public enum EDeviceAgentType
    {
        Windows = 0,
        Mac,
        Docker
    }
}
