namespace AFExtensionMenu
{
    /// <summary>
    /// The extension's menu commands; a command's menu id is idCmdFirst plus its value.
    /// </summary>
    public enum EContextMenuCommand
    {
        Decrypt = 0,
        Properties = 1
    }
}
