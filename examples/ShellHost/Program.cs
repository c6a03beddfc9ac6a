using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Forms;
using AFExtensionMenu;
using AFExtensionMenu.Interop;
using TaldaLin;

namespace ShellHost
{
    /// <summary>
    /// Explorer's part for the context-menu extension, and no more: it hands the extension the
    /// selected files (IShellExtInit.Initialize with a CF_HDROP data object), asks for its items
    /// (QueryContextMenu on a popup menu) and runs a command by its offset (InvokeCommand), then
    /// keeps the extension's windows running.
    /// Usage: ShellHost.exe [--choose OFFSET] FILE...
    /// </summary>
    public static class Explorer
    {
        public const int FirstCommandId = 100;

        [DllImport("user32.dll")]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(IntPtr menu);

        [DllImport("user32.dll")]
        private static extern int GetMenuItemCount(IntPtr menu);

        [DllImport("user32.dll")]
        private static extern uint GetMenuItemID(IntPtr menu, int position);

        [DllImport("user32.dll")]
        private static extern uint GetMenuState(IntPtr menu, uint position, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMenuString(IntPtr menu, uint position, StringBuilder text, int cch, uint flags);

        private const uint MF_BYPOSITION = 0x400;

        public static void Select(object extension, params string[] files)
        {
            IntPtr data = Marshal.GetIUnknownForObject(new DropFiles(files));
            try
            {
                ((IShellExtInit)extension).Initialize(IntPtr.Zero, data, IntPtr.Zero);
            }
            finally
            {
                Marshal.Release(data);
            }
        }

        public static List<(int Command, string Text, bool Enabled)> QueryMenu(object extension)
        {
            var items = new List<(int, string, bool)>();
            IntPtr menu = CreatePopupMenu();
            try
            {
                ((IContextMenu)extension).QueryContextMenu(menu, 0, FirstCommandId, FirstCommandId + 0x7FFF, 0);
                for (uint i = 0; i < GetMenuItemCount(menu); i++)
                {
                    var text = new StringBuilder(256);
                    GetMenuString(menu, i, text, text.Capacity, MF_BYPOSITION);
                    items.Add(((int)GetMenuItemID(menu, (int)i) - FirstCommandId, text.ToString(), (GetMenuState(menu, i, MF_BYPOSITION) & WinMenu.MFS_DISABLED) == 0));
                }
            }
            finally
            {
                DestroyMenu(menu);
            }
            return items;
        }

        public static int Invoke(object extension, int command)
        {
            var info = new CMINVOKECOMMANDINFO { verb = new IntPtr(command), nShow = 1 };
            info.cbSize = (uint)Marshal.SizeOf(info);
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            try
            {
                Marshal.StructureToPtr(info, pointer, false);
                return ((IContextMenu)extension).InvokeCommand(pointer);
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
        }

        /// <summary>
        /// The selection as the shell gives it: CF_HDROP, a DROPFILES block with the names in UTF-16.
        /// </summary>
        private class DropFiles : System.Runtime.InteropServices.ComTypes.IDataObject
        {
            private readonly string[] files;

            public DropFiles(string[] files)
            {
                this.files = files;
            }

            public void GetData(ref FORMATETC format, out STGMEDIUM medium)
            {
                if (format.cfFormat != 15)
                    throw new COMException("Only CF_HDROP", unchecked((int)0x80040064));
                byte[] names = Encoding.Unicode.GetBytes(string.Concat(files.Select(f => f + "\0")) + "\0");
                IntPtr drop = Marshal.AllocHGlobal(20 + names.Length);
                Marshal.Copy(new byte[20], 0, drop, 20);
                Marshal.WriteInt32(drop, 0, 20);
                Marshal.WriteInt32(drop, 16, 1);
                Marshal.Copy(names, 0, drop + 20, names.Length);
                medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = drop };
            }

            public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium) => throw new NotImplementedException();
            public int QueryGetData(ref FORMATETC format) => format.cfFormat == 15 ? 0 : unchecked((int)0x80040064);
            public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut) => throw new NotImplementedException();
            public void SetData(ref FORMATETC format, ref STGMEDIUM medium, bool release) => throw new NotImplementedException();
            public IEnumFORMATETC EnumFormatEtc(DATADIR direction) => throw new NotImplementedException();
            public int DAdvise(ref FORMATETC format, ADVF advf, IAdviseSink sink, out int connection) => throw new NotImplementedException();
            public void DUnadvise(int connection) => throw new NotImplementedException();
            public int EnumDAdvise(out IEnumSTATDATA advise) => throw new NotImplementedException();
        }

        [STAThread]
        public static int Main(string[] args)
        {
            int choose = -1;
            List<string> files = args.ToList();
            if (files.Count > 1 && files[0] == "--choose")
            {
                choose = int.Parse(files[1]);
                files.RemoveRange(0, 2);
            }
            if (files.Count == 0)
            {
                Console.Error.WriteLine("Usage: ShellHost.exe [--choose OFFSET] FILE...");
                return 2;
            }

            var extension = new ContextMenuExtension();
            Select(extension, files.ToArray());
            var items = QueryMenu(extension);
            Console.WriteLine(items.Count == 0 ? "The extension adds no items" : "Menu:");
            foreach (var item in items)
                Console.WriteLine("  [{0}] {1}{2}", item.Command, item.Text, item.Enabled ? "" : " (disabled)");
            if (choose < 0)
                return 0;

            if (!items.Any(i => i.Command == choose && i.Enabled))
            {
                Console.WriteLine("Command {0} is not offered", choose);
                return 1;
            }
            Console.WriteLine("InvokeCommand [{0}]: 0x{1:X8}", choose, Invoke(extension, choose));
            if (Application.OpenForms.Count > 0)
                Application.Run(Application.OpenForms[0]);
            return 0;
        }
    }
}
