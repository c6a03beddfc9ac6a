/*
 * Monitor filter kinds numbered 1 to 8; Extension and Folder alias ByExtensions (2) and ByFolder
 * (3), so a stored value compares equal under either name.
 */
namespace Entities
{
    public enum EMonitorFilterType
    {
        ByContent = 1,
        ByExtensions,
        ByFolder,
        ByChannels,
        ByRemovableDevice,
        ByFileSource,
        Compound,
        FileParseResult,
        Extension = ByExtensions,
        Folder = ByFolder
    }
}
