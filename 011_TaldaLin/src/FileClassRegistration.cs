/*
 * Points the Windows shell icon handler of each file class (ProgId) tied to a set of protected
 * extensions at the icon extension whose GUID is held here, and takes it back off other classes
 * that carry it. Register opens the HKEY_LOCAL_MACHINE and HKEY_USERS roots. BuildFileClasses
 * gathers ProgIds from each user's Explorer UserChoice, then from the machine-wide extension
 * default, and as a last resort from OpenWithProgids. RegisterFileClasses then walks every class
 * under the machine and per-user Software\Classes keys, calling RegisterFileClass with a flag
 * saying whether that class is in the gathered set. All names are compared in lower case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace TaldaLin
{
    public class FileClassRegistration
    {
        // {FA5C4585-480B-4553-8F65-047E4E5BF987} - must be kept in synch with a string of same value
        // in LanveVanExtension.cpp
        public const string IconExtensionGuidString = "FA5C4585-480B-4553-8F65-047E4E5BF987";
        /// <summary>
        /// Parsed once from the string above and compared against parsed GUIDs, so brace style and
        /// letter case in the registry don't matter.
        /// </summary>
        public static Guid IconExtensionGuid = new Guid(IconExtensionGuidString);

        private static RegistryKey OpenRootKey(RegistryHive hKey)
        {
            // On a 64-bit OS the 64-bit view is requested explicitly, so a 32-bit process reads
            // and writes the same keys as 64-bit Explorer instead of being redirected to
            // Wow6432Node.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            return RegistryKey.OpenBaseKey(hKey, view);
        }

        /// <summary>
        /// Each subkey of HKEY_USERS is one loaded user hive. For every protected extension that
        /// user has a FileExts entry for, the ProgId under its UserChoice key is added to that
        /// extension's set. Hives without the FileExts path are skipped.
        /// </summary>
        private static void AddUsersFileClasses(RegistryKey usersKey, Dictionary<string, HashSet<string>> fileClasses)
        {
            foreach (var userKeyName in usersKey.GetSubKeyNames())
            {
                using (var fileExts = usersKey.OpenSubKey(string.Format("{0}\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts", userKeyName), false))
                {
                    if (fileExts != null)
                    {
                        var fileTypes = new HashSet<string>();
                        // Only extension keys (those with a leading dot) are kept, lower-cased to
                        // match the dictionary keys, so UserChoice is never opened for extensions
                        // this user has no entry for.
                        foreach (var fileTypeKeyName in fileExts.GetSubKeyNames().Where((k) => k.StartsWith(".")))
                        {
                            fileTypes.Add(fileTypeKeyName.ToLower());
                        }
                        foreach (var ext in fileClasses)
                        {
                            if (fileTypes.Contains(ext.Key))
                            {
                                using (var userChoice = fileExts.OpenSubKey(string.Format("{0}\\UserChoice", ext.Key), false))
                                {
                                    if (userChoice!=null) {
                                        // A missing ProgId value yields the empty-string default,
                                        // which is ignored.
                                        string progid = userChoice.GetValue("ProgId", "").ToString();
                                        if (!string.IsNullOrEmpty(progid)) {
                                            ext.Value.Add(progid.ToLower());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the default value of HKLM Software\Classes\.ext, the machine-wide ProgId for that
        /// extension, and adds it to that extension's set.
        /// </summary>
        private static void AddLocalMachineFileClasses(RegistryKey localMachineKey, Dictionary<string, HashSet<string>> fileClasses)
        {
            using (var classesKey = localMachineKey.OpenSubKey("Software\\Classes", false))
            {
                // First just collect all defined filetypes into a HashSet so we avoid trying to open keys that 
                // don't exist - Opening keys is just a little expensive
                var filetypes = new HashSet<string>();
                foreach (var keyName in classesKey.GetSubKeyNames().Where((k) => k.StartsWith(".")))
                {
                    filetypes.Add(keyName.ToLower());
                }
                foreach (var ext in fileClasses)
                {
                    if (filetypes.Contains(ext.Key))
                    {
                        using (var key = classesKey.OpenSubKey(ext.Key, false))
                        {
                            // GetValue(null) reads the key's default value; for example, a .txt
                            // key whose default is "txtfile" adds "txtfile".
                            string progid=key.GetValue(null, "").ToString();
                            if (!string.IsNullOrEmpty(progid)) {
                                ext.Value.Add(progid.ToLower());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fallback for an extension that has no ProgId yet: each value name under its
        /// OpenWithProgids key is a ProgId, so the names are added, not the data.
        /// </summary>
        private static void AddOpenWithProgidsFileClasses(RegistryKey localMachineKey, HashSet<string> fileClasses, string extension)
        {
            using (var openWithProgidsKey = localMachineKey.OpenSubKey(string.Format("Software\\Classes\\{0}\\OpenWithProgids", extension), false))
            {
                if (openWithProgidsKey!=null) {
                    var progids=openWithProgidsKey.GetValueNames();
                    foreach (var progid in progids) {
                        fileClasses.Add(progid.ToLower());
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the per-extension sets into one; a ProgId shared by several extensions appears
        /// only once.
        /// </summary>
        private static HashSet<string> GetAllFileClasses(Dictionary<string, HashSet<string>> fileClasses)
        {
            var allFileClasses = new HashSet<string>();
            foreach (var ext in fileClasses)
            {
                foreach (var fileClass in ext.Value)
                {
                    allFileClasses.Add(fileClass);
                }
            }
            return allFileClasses;
        }

        /// <summary>
        /// Returns the union of ProgIds for the given extensions. An empty input gives an empty
        /// set, which makes RegisterFileClasses unregister every class.
        /// </summary>
        private static HashSet<string> BuildFileClasses(RegistryKey localMachineKey, RegistryKey usersKey, IEnumerable<string> extensions)
        {
            var fileClasses = new Dictionary<string, HashSet<string>>();

            foreach (var extension in extensions)
            {
                // "DOCX" and ".docx" both become ".docx". Dictionary.Add throws if two inputs
                // normalise to the same key, such as "pdf" and ".PDF".
                var canonical_extension = extension.StartsWith(".") ? extension : "." + extension;
                fileClasses.Add(canonical_extension.ToLower(), new HashSet<string>());
            }

            // Find every ProgId that is used by the defined protected extensions - includes
            // built-in extensions and apps where another tool has deliberately overriden the
            // extension registrations (e.g. Welravex)
            AddUsersFileClasses(usersKey, fileClasses);
            // Runs after the per-user pass and adds to the same sets; the HashSets drop ProgIds
            // found by both passes.
            AddLocalMachineFileClasses(localMachineKey, fileClasses);

            // We may have some extensions that have not FileClass registrations because explorer
            // itself would not allow them to be modified under normal operation, try to find
            // "Open With" classes for these extensions
            foreach (var extension in fileClasses)
            {
                // Only extensions still empty after both passes consult OpenWithProgids, so the
                // broader Open With list is not added wherever a UserChoice or default ProgId was
                // found.
                if (extension.Value.Count == 0)
                {
                    AddOpenWithProgidsFileClasses(localMachineKey, extension.Value, extension.Key);
                }
            }

            return GetAllFileClasses(fileClasses);
        }

        /// <summary>
        /// OpenSubKey returns null rather than throwing when the key is missing, so true with a
        /// null key means the key is absent. False means the open itself threw, and the caller then
        /// leaves that class alone.
        /// </summary>
        private static bool OpenKeyForWrite(RegistryKey rootKey, string name, out RegistryKey key)
        {
            try
            {
                key = rootKey.OpenSubKey(name, true);
                return true;
            }
            catch
            {
                key = null;
                return false;
            }
        }
        /// <summary>
        /// With register true, the IconHandler default value is pointed at our GUID, after saving
        /// any other handler to Welravex_Backup. With register false, our GUID is replaced by the
        /// backup, or the IconHandler key is deleted if there is no backup. A class that already
        /// carries our GUID keeps its existing backup, so registering again never overwrites the
        /// original handler with our own GUID.
        /// </summary>
        private static void RegisterFileClass(RegistryKey classesKey, string fileClass, bool register)
        {
            bool exists = false;
            string iconHandlerProgId = "";
            bool isRegistered = false;
            string backupProgId = "";

            RegistryKey iconHandlerKey;
            if (OpenKeyForWrite(classesKey, fileClass + "\\ShellEx\\IconHandler", out iconHandlerKey))
            {
                try
                {
                    if (iconHandlerKey != null)
                    {
                        exists = true;
                        iconHandlerProgId = iconHandlerKey.GetValue(null) as string;
                        Guid g;
                        // A missing or non-GUID value leaves isRegistered false, so that value is
                        // treated as another handler and backed up.
                        isRegistered = Guid.TryParse(iconHandlerProgId, out g) && g == IconExtensionGuid;
                        backupProgId = iconHandlerKey.GetValue("Welravex_Backup") as string;
                    }

                    if (register)
                    {
                        if (!exists)
                        {
                            // An IconHandler key did not exist - create one
                            iconHandlerKey = classesKey.CreateSubKey(fileClass + "\\ShellEx\\IconHandler");
                        }
                        if (exists && !isRegistered)
                        {
                            // Save the existing IconHandler progid just in case we need to restore it
                            // if our uninstaller is removed first
                            iconHandlerKey.SetValue("Welravex_Backup", iconHandlerProgId);
                        }
                        // Written in lower-case braced form,
                        // "{fa5c4585-480b-4553-8f65-047e4e5bf987}", which the TryParse check above
                        // recognises on the next run.
                        iconHandlerKey.SetValue(null, IconExtensionGuid.ToString("B").ToLower());
                    }
                    else
                    {
                        // Restores the backed-up handler, or removes the IconHandler key when there
                        // was none to restore.
                        if (exists & isRegistered)
                        {
                            // Our registration exists in this fileclass, restore the original entry (if we have one)
                            if (!string.IsNullOrEmpty(backupProgId))
                            {
                                iconHandlerKey.SetValue(null, backupProgId);
                                // Removing the backup after restoring means a later registration
                                // starts again from the restored handler.
                                iconHandlerKey.DeleteValue("Welravex_Backup");
                            }
                            else
                            {
                                // We added the IconHandler, delete it
                                classesKey.DeleteSubKeyTree(fileClass+"\\ShellEx\\IconHandler");
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore errors - e.g. Administrator has denied write access to HKCU
                }
                finally
                {
                    // Disposes whichever key ended up open, including one made by CreateSubKey.
                    if (iconHandlerKey != null)
                        iconHandlerKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks every non-extension class, not just the gathered ones, so a class no longer linked
        /// to a protected extension is unregistered here.
        /// </summary>
        private static void RegisterFileClasses(RegistryKey localMachineKey, RegistryKey usersKey, HashSet<string> fileClasses)
        {
            using (var localMachineClasses = localMachineKey.OpenSubKey("Software\\Classes", true))
            {
                foreach (var fileClass in localMachineClasses.GetSubKeyNames().Where((k) => !k.StartsWith(".")))
                {
                    // Registry names are case-insensitive; lower-casing them matches the
                    // lower-cased set.
                    bool register = fileClasses.Contains(fileClass.ToLower());

                    RegisterFileClass(localMachineClasses, fileClass, register);
                }
            }

            // The same pass repeats over each user hive's own Software\Classes, skipping hives
            // where that key is absent.
            foreach (var userKeyName in usersKey.GetSubKeyNames())
            {
                using (var usersClasses = usersKey.OpenSubKey(userKeyName + "\\Software\\Classes", true))
                {
                    if (usersClasses != null)
                    {
                        foreach (var fileClass in usersClasses.GetSubKeyNames().Where((k) => !k.StartsWith(".")))
                        {
                            bool register = fileClasses.Contains(fileClass.ToLower());

                            RegisterFileClass(usersClasses, fileClass, register);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both roots stay open for the whole build-then-write sequence and are closed together at
        /// the end.
        /// </summary>
        public static void Register(IEnumerable<string> extensions)
        {
            using (var hkLocalMachine = OpenRootKey(RegistryHive.LocalMachine))
            using (var hkUsers = OpenRootKey(RegistryHive.Users))
            {
                var fileClasses = BuildFileClasses(hkLocalMachine, hkUsers, extensions);

                RegisterFileClasses(hkLocalMachine, hkUsers, fileClasses);
            }
        }
    }
}
