/*
 * File availability kinds, zero-based, from Pdf 0 to Other 4.
 */
namespace Entities
{
    public enum EFileAvailability
    {
        Pdf,
        Word,
        Excel,
        PowerPoint,
        Other
    }
}
