using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AFExtensionMenu.Interop
{
    /// <summary>
    /// The shell's IShellExtInit: the shell hands the extension the selected items as a data object
    /// (CF_HDROP).
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214e8-0000-0000-c000-000000000046")]
    public interface IShellExtInit
    {
        void Initialize(IntPtr pidlFolder, IntPtr pDataObj, IntPtr hKeyProgID);
    }

    /// <summary>
    /// The shell's IContextMenu: the extension adds its items to the shell's menu and runs the one
    /// chosen; results are HRESULTs.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214e4-0000-0000-c000-000000000046")]
    public interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(IntPtr hMenu, uint indexMenu, int idCmdFirst, int idCmdLast, uint uFlags);

        [PreserveSig]
        int InvokeCommand(IntPtr pici);

        [PreserveSig]
        int GetCommandString(int idcmd, uint uflags, int reserved, StringBuilder commandstring, int cch);
    }

    /// <summary>
    /// Menu item flags of user32's MENUITEMINFO and the shell's QueryContextMenu flags.
    /// </summary>
    public static class WinMenu
    {
        public const uint MIIM_STATE = 0x00000001;
        public const uint MIIM_ID = 0x00000002;
        public const uint MIIM_STRING = 0x00000040;
        public const uint MIIM_BITMAP = 0x00000080;
        public const uint MIIM_FTYPE = 0x00000100;

        public const uint MFT_STRING = 0x00000000;

        public const uint MFS_ENABLED = 0x00000000;
        public const uint MFS_DISABLED = 0x00000003;

        public const uint CMF_DEFAULTONLY = 0x00000001;
    }
}
