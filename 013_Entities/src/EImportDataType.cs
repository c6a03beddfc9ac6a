/*
 * Kinds of imported data: Devices 0 and FilesMetadata 1.
 */
namespace Entities
{
    public enum EImportDataType
    {
        Devices = 0,
        FilesMetadata
    }
}
