/*
 * Destination drive kinds; RemovableDevice, value 1, is the only member.
 */
namespace Entities
{
    public enum EDestinationDriveType
    {
        RemovableDevice = 1
    }
}
