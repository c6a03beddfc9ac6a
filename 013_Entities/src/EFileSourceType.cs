/*
 * File source kinds numbered 1 to 6; OneDriveConsumer equals OneDrive (1) and OneDriveTeams equals
 * SharePoint (3), so each pair is one value once stored.
 */
namespace Entities
{
    public enum EFileSourceType
    {
        OneDrive = 1,
        DropBox,
        SharePoint,
        GoogleDrive,
        Automation,
        OriginalExternal,
        OneDriveConsumer = OneDrive,
        OneDriveTeams = SharePoint
    }
}
