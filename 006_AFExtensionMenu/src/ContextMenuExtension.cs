using TaldaLin;
using Microsoft.Win32;
using AFExtensionMenu.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AFExtensionMenu.Properties;

namespace AFExtensionMenu
{
    /// <summary>
    /// Shell context menu handler that offers decryption and properties commands for supported files.
    /// </summary>
    [ComVisible(true)]
    [Guid("c79724f8-6f2f-3a69-9663-323d4334263c")]
    public class ContextMenuExtension : IContextMenu, IShellExtInit
    {
        /// <summary>
        /// Shared by every instance, so all menus created in this process use the same agent
        /// connection.
        /// </summary>
        static TaldaLin.ExtensionModel model = new TaldaLin.ExtensionModel("ContextMenuExtension");
        /// <summary>
        /// Lowercase extensions without the leading dot. Each Initialize with a non-empty selection
        /// replaces the whole set, and an empty selection clears it.
        /// </summary>
        static HashSet<string> fileTypes = new HashSet<string>();

        private const int MaxPath = 260;

        private const int SmCxSmIcon = 49;
        private const int SmCySmIcon = 50;

        private const int SFalse = 1;
        private const int EFail = -2147467259;

        /// <summary>
        /// Filled when paths to the selected files have been transferred by IShellExtInit.Initialize
        /// </summary>
        private List<string> selectedItemPaths = new List<string>();

        /// <summary>
        /// Filled when the extensions of the selected files are checked.
        /// </summary>
        private List<string> selectedFiles = new List<string>();

        /// <summary>
        /// Created when the form of the file security properties is opened
        /// </summary>
        private FilePropertiesForm filePropertiesForm;

        /// <summary>
        /// Created when the form of the network security properties is opened
        /// </summary>
        private NetworkPropertiesForm networkPropertiesForm;

        #region Component Category Registration

        /// <summary>
        /// Register the component as a ContextMenu handler.
        /// </summary>
        /// <param name="t">Type that's registering</param>
        static void RegisterHandler(Type t, string destination, bool register)
        {
            // Opens the destination file key with all handlers. Key will look something
            // like:
            // 
            //    HKCR\*\ShellEx\ContextMenuHandlers\ContextMenuExtension
            //    HKCR\Directory\ShellEx\ContextMenuHandlers\ContextMenuExtension
            // 
            // The (Default) value is set to our GUID, and so COM will instantiate our
            // shell extension for the registered file class whenever a context menu
            // is displayed for a file of that type.
            // 
            string keyname = String.Format("{0}\\ShellEx\\ContextMenuHandlers\\{1}",
                destination, t.Name);

            // Deleting first, and tolerating a missing key, makes registration repeatable and lets
            // unregistration reuse this same path.
            Registry.ClassesRoot.DeleteSubKey(keyname, false);

            if (register)
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(keyname))
                {
                    // The handler key's default value must be the class GUID in braces, for
                    // example {C79724F8-...}, which is what the "B" format produces.
                    key.SetValue(null, t.GUID.ToString("B").ToUpper());
                }
            }
        }

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // Registration errors are swallowed so that registering the assembly does not fail
            // over one registry key.
            try
            {
                RegisterHandler(t, "*", true);
                RegisterHandler(t, "Directory", true);

                // Makes Explorer reload its handler associations, so the menu change shows up
                // without a restart.
                WinImport.SHChangeNotify(WinImport.SHCNE_ASSOCCHANGED, WinImport.SHCNF_IDLIST, null, null);
            }
            catch
            {
            }
        }

        [ComUnregisterFunction]
        public static void UnRegisterFunction(Type t)
        {
            try
            {
                // The keys are deleted in the same order they were created in RegisterFunction.
                RegisterHandler(t, "*", false);
                RegisterHandler(t, "Directory", false);

                WinImport.SHChangeNotify(WinImport.SHCNE_ASSOCCHANGED, WinImport.SHCNF_IDLIST, null, null);
            }
            catch
            {
            }

        }

        #endregion

        #region Constructor

        public ContextMenuExtension()
        {
            this.filePropertiesForm = null;
            this.networkPropertiesForm = null;
        }
        #endregion

        void IShellExtInit.Initialize(IntPtr pidlFolder, IntPtr pDataObj, IntPtr hKeyProgID)
        {
            try
            {
                // If the shell passes no data object, the lists from the previous initialization
                // are left as they were.
                if (pDataObj != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.ComTypes.IDataObject data = (System.Runtime.InteropServices.ComTypes.IDataObject)Marshal.GetObjectForIUnknown(pDataObj);

                    System.Runtime.InteropServices.ComTypes.FORMATETC format = new System.Runtime.InteropServices.ComTypes.FORMATETC
                    {
                        cfFormat = 15, /* CF_HDROP */
                        ptd = IntPtr.Zero,
                        dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT,
                        lindex = -1,
                        tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL
                    };

                    System.Runtime.InteropServices.ComTypes.STGMEDIUM medium = new System.Runtime.InteropServices.ComTypes.STGMEDIUM();

                    // A selection that cannot be provided as CF_HDROP throws here and is handled
                    // by the outer catch.
                    data.GetData(ref format, out medium);

                    // Replaced, not appended to, because the shell can initialize the same
                    // instance more than once.
                    this.selectedItemPaths = new List<string>();

                    try
                    {
                        IntPtr ptrHdrop = medium.unionmember;
                        if (ptrHdrop == IntPtr.Zero)
                        {
                            throw new ArgumentException("Failed to get the handle to the drop data.");
                        }
                        // Determine how many files are involved in this operation. (0xFFFFFFFF)
                        uint nFiles = WinImport.DragQueryFile(ptrHdrop, UInt32.MaxValue, null, 0);
                        // Loop through each file.
                        for (uint nFile = 0; nFile < nFiles; nFile++)
                        {
                            // Set a buffer size for the file name.
                            StringBuilder fileName = new StringBuilder(MaxPath);
                            // Get the name of the file.
                            if (WinImport.DragQueryFile(ptrHdrop, nFile, fileName, (uint)fileName.Capacity) != 0)
                            {
                                // Add the file name to the list of
                                // selected files for the property sheet.
                                this.selectedItemPaths.Add(fileName.ToString());
                            }
                        }
                    }
                    finally
                    {
                        // Frees the drop data even if reading a file name throws.
                        WinImport.ReleaseStgMedium(ref medium);
                    }

                    if (this.selectedItemPaths.Count > 0)
                    {
                        // The supported types are fetched only when something is selected, so no
                        // agent call is made for an empty drop.
                        fileTypes = model.GetFileTypes();

                        // Depends on fileTypes being refreshed first, because CheckExtension reads
                        // the static set.
                        this.selectedFiles = this.GetSelectedFiles();
                    }
                    else
                    {
                        fileTypes.Clear();
                        this.selectedFiles.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged. The menu is then built from whatever state is left over.
                ExtensionLogger.WriteEntry("IShellExtInit.Initialize ERROR: " + ex.ToString());
            }
        }

        /// <summary>
        /// Creates a 32-bit DIB section of the given size.
        /// </summary>
        /// <param name="hdc"></param>
        /// <param name="size"></param>
        /// <param name="bits"></param>
        /// <returns></returns>
        static IntPtr Create32BitHBITMAP(IntPtr hdc, Size size, out IntPtr bits)
        {
            BITMAPINFO bitmapInfo = new BITMAPINFO();
            // biHeight is positive, so the DIB is bottom-up. biCompression 0 means BI_RGB, which
            // leaves no room for a colour table at 32 bits.
            bitmapInfo.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bitmapInfo.bmiHeader.biPlanes = 1;
            bitmapInfo.bmiHeader.biCompression = 0;
            bitmapInfo.bmiHeader.biWidth = size.Width;
            bitmapInfo.bmiHeader.biHeight = size.Height;
            bitmapInfo.bmiHeader.biBitCount = 32;
            return WinImport.CreateDIBSection(hdc, ref bitmapInfo, 0, out bits, IntPtr.Zero, 0);
        }

        static IntPtr IconToHBitmap(Icon icon)
        {
            // The bitmap is sized to the system small-icon metrics, for example 16x16 at 100%
            // scaling, to match the menu's check-mark area.
            var iconWidth = WinImport.GetSystemMetrics(SmCxSmIcon);
            var iconHeight = WinImport.GetSystemMetrics(SmCySmIcon);
            Size bitmapSize = new Size(iconWidth, iconHeight);
            RECT bufferedRect = new RECT { left = 0, top = 0, right = bitmapSize.Width, bottom = bitmapSize.Height };
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr hdc = WinImport.CreateCompatibleDC(IntPtr.Zero);
            if (hdc == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            try
            {
                IntPtr bits;
                hBitmap = Create32BitHBITMAP(hdc, bitmapSize, out bits);
                if (hBitmap == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                IntPtr oldObj = WinImport.SelectObject(hdc, hBitmap);
                // If selecting fails, the blank bitmap is still returned so the menu item can be
                // inserted.
                if (oldObj == IntPtr.Zero)
                {
                    return hBitmap;
                }
                // Per-pixel alpha (AC_SRC_ALPHA) with constant alpha 255 keeps the icon's own
                // transparency over the erased buffer.
                BLENDFUNCTION bfAlpha = new BLENDFUNCTION
                {
                    BlendOp = 0, // AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = 1, // AC_SRC_ALPHA
                };
                BP_PAINTPARAMS paintParams = new BP_PAINTPARAMS
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(BP_PAINTPARAMS)),
                    dwFlags = 1, // BPPF_ERASE,
                    pBlendFunction = Marshal.AllocHGlobal(Marshal.SizeOf<BLENDFUNCTION>(bfAlpha))
                };
                Marshal.StructureToPtr<BLENDFUNCTION>(bfAlpha, paintParams.pBlendFunction, false);
                IntPtr memoryDc = IntPtr.Zero;
                IntPtr bufferPaint = WinImport.BeginBufferedPaint(hdc, ref bufferedRect,
                    BP_BUFFERFORMAT.BPBF_DIB, ref paintParams, out memoryDc);
                // Freed right after BeginBufferedPaint, because the blend settings are only read
                // when painting starts.
                Marshal.FreeHGlobal(paintParams.pBlendFunction);
                if (bufferPaint != IntPtr.Zero)
                {
                    // The value 0x3 is DI_NORMAL, which draws both the image and the mask.
                    WinImport.DrawIconEx(memoryDc, 0, 0, icon.Handle, bitmapSize.Width, bitmapSize.Height, 0, IntPtr.Zero, 0x3);
                    WinImport.EndBufferedPaint(bufferPaint, true);
                }
                // The original object is selected back before the DC is deleted, so the returned
                // bitmap is no longer held by any DC.
                WinImport.SelectObject(hdc, oldObj);
            }
            finally
            {
                WinImport.DeleteDC(hdc);
            }
            return hBitmap;
        }

        /// <summary>
        /// Checks whether the extension of the file is one of the supported file types.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool CheckExtension(string path)
        {
            // "Report.PDF" becomes "pdf". A path without an extension gives "", which matches only
            // if the agent lists an empty type.
            string extension = Path.GetExtension(path).ToLower().TrimStart('.');
            return fileTypes.Contains(extension);
        }

        /// <summary>
        /// Returns the selected files with supported extensions, directories excluded.
        /// </summary>
        /// <returns></returns>
        private List<string> GetSelectedFiles()
        {
            List<string> _selectedFiles = new List<string>();

            foreach (var path in this.selectedItemPaths)
            {
                // Directories are excluded even when their name ends in a supported extension.
                if (CheckExtension(path) && !Directory.Exists(path))
                    _selectedFiles.Add(path);
            }

            return _selectedFiles;
        }


        /// <summary>
        /// Returns only encrypted files from you selection 
        /// </summary>
        /// <returns></returns>
        private List<string> GetEncryptedFiles()
        {
            List<string> _encryptedFiles = new List<string>();

            ShellIconInfo iconInfo = new ShellIconInfo();

            foreach (var path in this.selectedFiles)
            {
                // Asks the agent once per file, so the cost grows with the size of the selection.
                // The same info object is reused for every call.
                if(model.GetIconState(path, iconInfo) ==EAgentDataIconState.eAppState_FileEncrypted)
                    _encryptedFiles.Add(path);
            }

            return _encryptedFiles;
        }


        #region IContextMenu Member

        /// <summary>
        /// Checks whether the command will be shown in the context menu, for example, 
        /// it will not be shown when you selected files with unsupported extensions or you selected 
        /// directory or more than one file to show properties
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool CanShowCommand(EContextMenuCommand command)
        {
            switch (command)
            {
                case EContextMenuCommand.Decrypt:
                    {
                        // No checked files because if no allowed files we still need to be able to show properties
                        return this.selectedFiles.Count > 0;
                    }
                case EContextMenuCommand.Properties:
                    {
                        // Properties is checked against the raw selection, not selectedFiles, so a
                        // single directory with a matching extension still qualifies.
                        return this.selectedItemPaths.Count == 1 && this.CheckExtension(this.selectedItemPaths[0]);
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks command state, for example, when you selected not encrypted file the action for 
        /// decrypting cannot be enabled
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool IsCommandEnabled(EContextMenuCommand command)
        {
            switch (command)
            {
                case EContextMenuCommand.Decrypt:
                    {
                        // This is called while the menu is being built, so every right-click
                        // queries the state of each selected file.
                        return this.GetEncryptedFiles().Count > 0;
                    }
                case EContextMenuCommand.Properties:
                    {
                        return true;
                    }
                default:
                    return false;
            }
        }


        /// <summary>
        /// Gets command visible text
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private string GetCommandText(EContextMenuCommand command)
        {
            switch (command)
            {
                case EContextMenuCommand.Decrypt:
                    {
                        return "Decrypt for 6 hours";
                    } 
                case EContextMenuCommand.Properties:
                    {
                        return "Welravex Properties";
                    }
                default:
                    return "???";
            }
        }

        /// <summary>
        /// Gets command icon
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private Icon GetCommandIcon(EContextMenuCommand command)
        {
            switch (command)
            {
                case EContextMenuCommand.Decrypt:
                    {
                        return Resources.MenuIcon;
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// Executes command
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private int ExecuteCommand(EContextMenuCommand command)
        {
            switch (command)
            {
                case EContextMenuCommand.Decrypt:
                    {
                        this.Decrypt();
                        return WinError.S_OK;
                    } 
                case EContextMenuCommand.Properties:
                    {
                        this.ShowProperties();
                        return WinError.S_OK;
                    }
                default:
                    return WinError.E_INVALIDARG;
            }
        }

        /// <summary>
        /// Fills information about menu item
        /// </summary>
        /// <param name="command"></param>
        /// <param name="itemIndex">
        /// Parameter is passed by reference because it is increased manualy inside the method and changed 
        /// when the whole context menu is filled with custom items
        /// </param>
        /// <param name="firstId"></param>
        /// <exception cref="Exception"></exception>
        private void AddMenuItem(IntPtr hMenu, ref uint itemIndex, int firstId, EContextMenuCommand command)
        {

            MENUITEMINFO _menuItemInfo = new MENUITEMINFO();
            _menuItemInfo.cbSize = (uint)Marshal.SizeOf(_menuItemInfo);
            // Command IDs are offsets from idCmdFirst. InvokeCommand relies on this by casting the
            // offset straight back to the enum.
            _menuItemInfo.wID = (uint)(firstId + (int)command);
            _menuItemInfo.fMask = WinMenu.MIIM_STRING | WinMenu.MIIM_FTYPE | WinMenu.MIIM_ID | WinMenu.MIIM_STATE;
            _menuItemInfo.fType = WinMenu.MFT_STRING;
            _menuItemInfo.dwTypeData = this.GetCommandText(command);
            _menuItemInfo.fState = this.IsCommandEnabled(command) ? WinMenu.MFS_ENABLED : WinMenu.MFS_DISABLED;

            var icon = GetCommandIcon(command);
            if (icon != null)
            {
                _menuItemInfo.fMask |= WinMenu.MIIM_BITMAP;
                // The HBITMAP is handed to the menu and is not freed here.
                _menuItemInfo.hbmpItem = IconToHBitmap(icon);
            }

            var result = WinImport.InsertMenuItem(hMenu, itemIndex, true, ref _menuItemInfo);
            if (!result)
                throw new Exception("InsertMenuW failed");

            // Moves the insertion point forward so the next command goes directly below this one.
            itemIndex++;
        }

        /// <summary>
        /// Adds the plug-in menu items to the context menu.
        /// </summary>
        /// <param name="hMenu">Menu to be filled with our commands</param>
        /// <param name="indexMenu">Index at which the first command will be added</param>
        /// <param name="idCmdFirst"> 
        /// The first menu-item identifier must be numerically smaller than the other 
        /// identifiers 
        /// </param>
        /// <param name="idCmdLast"> 
        /// The last menu-item identifier must be the numerically greatest one. 
        /// </param> 
        /// <param name="uFlags">Flags specifying the context for this call</param> 
        /// <returns>
        /// The code HRESULT with the high word set to the severity, the next 
        /// 11 bits to the facility code, 
        /// and the low word set to the value to be returned to the container.
        /// </returns>
        int IContextMenu.QueryContextMenu(IntPtr hMenu, uint indexMenu,
            int idCmdFirst, int idCmdLast, uint uFlags)
        {
            try
            {
                // The return value is specified by the return value of this 
                // method.The return value causes the highest menu-item identifier 
                // to be one greater than its default of idCmdFirst + 1. 
                if ((uFlags & WinMenu.CMF_DEFAULTONLY) != 0)
                {
                    // Adds nothing when the shell asks only for the default verb.
                    return WinError.MAKE_HRESULT(0, 0, 0);
                }

                EContextMenuCommand? lastCommand = null;

                // Items are added in enum order. The return value counts up to the last shown
                // command, so hidden commands before it still reserve IDs.
                foreach (EContextMenuCommand command in Enum.GetValues(typeof(EContextMenuCommand)))
                {
                    if (this.CanShowCommand(command))
                    {
                        this.AddMenuItem(hMenu, ref indexMenu, idCmdFirst, command);
                        lastCommand = command;
                    }
                }

                if(lastCommand != null)
                    return WinError.MAKE_HRESULT(0, 0, (uint)lastCommand.Value + 1);

                // SFalse is 1, which is S_FALSE, telling the shell that no items were added.
                return SFalse;
            }
            catch (Exception ex)
            {
                ExtensionLogger.WriteEntry("IContextMenu.QueryContextMenu ERROR: " + ex.ToString());
                return EFail;
            }
        }



        /// <summary>
        /// Executes command item
        /// </summary>
        /// <param name="pici">Command description</param>
        /// <returns>Execution status</returns>
        int IContextMenu.InvokeCommand(IntPtr pici)
        {
            try
            {
                CMINVOKECOMMANDINFO ici = (CMINVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(CMINVOKECOMMANDINFO));

                // ici.verb holds either a pointer to a verb string or a command offset in its low
                // word.
                int xxx = (int)ici.verb.ToInt64();

                // Sometimes, we can get some strings instead of command Ids. 
                // Since I don't know how to convert string to menu ID I just check high word. 
                if (WinImport.HighWord(xxx) != 0)
                    return WinError.E_INVALIDARG;

                int command = WinImport.LowWord(xxx);

                // The offset is not range-checked here. Values that do not match a command fall
                // through to E_INVALIDARG in ExecuteCommand.
                return this.ExecuteCommand((EContextMenuCommand)command);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return EFail;
            }
        }

        /// <summary>
        /// Get command description.
        /// </summary>
        /// <param name="idcmd"></param>
        /// <param name="uflags"></param>
        /// <param name="reserved"></param>
        /// <param name="commandstring"></param>
        /// <param name="cch"></param>
        /// <returns></returns>
        int IContextMenu.GetCommandString(int idcmd, uint uflags, int reserved,
            StringBuilder commandstring, int cch)
        {
            // Returning failure means the shell gets no help text or verb names for these items.
            return EFail;
        }

        #endregion

        private void CheckHandDecryptCount(int filesCount)
        {
            int count = model.GetAllowedDecryptCount();

            // With filesCount at least 1 and count 3, selecting 5 files throws with the "limit for
            // today" message, which Decrypt shows to the user.
            if (count < filesCount)
                throw new Exception(filesCount > 0 ?
                    $"You are going to decrypt {filesCount} files but your limit for today is only {count} files. Please select less count of files"
                    : $"Your decryption limit is expired for today");
        }

        /// <summary>
        /// Triggers decryption process for all selected encrypted files
        /// </summary>
        private void Decrypt()
        {
            try
            {
                var selectedEncryptedFiles = this.GetEncryptedFiles();

                if (selectedEncryptedFiles.Count == 0)
                    return;

                string queryText;
                if (selectedEncryptedFiles.Count == 1)
                    queryText = $"Are you sure to decrypt file {Path.GetFileName(selectedEncryptedFiles[0])} for 6 hours?";
                else
                    queryText = $"Are you sure to decrypt {selectedEncryptedFiles.Count} files for 6 hours?";

                // The limit is checked before the confirmation prompt, so the user is never asked
                // about a request that would be refused.
                this.CheckHandDecryptCount(selectedEncryptedFiles.Count);

                if (MessageBox.Show(queryText, "Welravex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1) != DialogResult.OK)
                    return;

                // Each file is decrypted for 21600 seconds, which is 6 hours and matches the menu
                // text.
                foreach (var encryptedFile in selectedEncryptedFiles)
                    model.DecryptFile(encryptedFile, 6 * 60 * 60 /* seconds */);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Welravex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }



        /// <summary>
        /// Checks type of the path, is it a network location.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool IsNetworkPath(string path)
        {
            // remove drive letters and unc shares, what's left is a relative path
            string pathRoot = FileUtils.GetPathRoot(path);
            // A relative path has no root, so it is treated as local.
            if (string.IsNullOrEmpty(pathRoot))
                return false;

            // UNC roots such as \\server\share are network paths by definition.
            if (pathRoot.StartsWith(@"\\"))
                return true;

            try
            {
                DriveInfo drive = new DriveInfo(pathRoot);
                return (drive.DriveType == DriveType.Network);
            }
            catch
            {
                // This call will fail if the drive is unavailable,
                // in that case the path is treated as local
                return false;
            }
        }

        /// <summary>
        /// Shows properties form
        /// </summary>
        private void ShowProperties()
        {
            // Only reachable when CanShowCommand confirmed exactly one selected item.
            string path = this.selectedItemPaths[0];

            if (!IsNetworkPath(path))
            {
                // Each form is created on first use and then reused for later invocations on this
                // instance.
                if (this.filePropertiesForm == null)
                {
                    this.filePropertiesForm = new FilePropertiesForm(model);
                }
                this.filePropertiesForm.ShowForm(path);
            }
            else
            {
                if (this.networkPropertiesForm == null)
                {
                    this.networkPropertiesForm = new NetworkPropertiesForm();
                }
                this.networkPropertiesForm.ShowForm(path);
            }
        }
    }
}
