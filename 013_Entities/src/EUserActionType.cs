/*
 * User action kinds numbered 1 to 8; the last five names alias earlier values, e.g. SaveAs equals
 * CopyMoveSaveAsFrom at 4, so the runtime cannot tell them apart.
 */
namespace Entities
{
    public enum EUserActionType
    {
        Upload = 1,
        Download,
        CopyMoveSaveAsTo,
        CopyMoveSaveAsFrom,
        ChangeExtension,
        FolderAccessControl,
        ProtectFolderContentFromDeletion,
        EncryptFiles,
        RemovableDeviceRead = Upload,
        RemovableDeviceWrite = Download,
        SaveAsCtrlS = CopyMoveSaveAsTo,
        SaveAs = CopyMoveSaveAsFrom,
        ModifyExtension = ChangeExtension
    }
}
