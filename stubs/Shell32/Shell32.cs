// Stand-in for the Windows Shell automation objects (Shell32, a COM library absent here): a folder
// and its items, without the shell's property columns.
using System.IO;

namespace Shell32
{
    /// <summary>
    /// The Shell.Application object: gives the folder for a path.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("Shell.Application")]
    public class Shell
    {
        public Folder NameSpace(object path)
        {
            return Directory.Exists(path as string) ? new Folder((string)path) : null;
        }
    }

    /// <summary>
    /// A file-system folder, as the shell's NameSpace gives it.
    /// </summary>
    public class Folder
    {
        private readonly string path;

        public Folder(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The item for a file or folder directly inside this folder, or null when there is none.
        /// </summary>
        public FolderItem ParseName(string name)
        {
            string itemPath = System.IO.Path.Combine(path, name);
            return File.Exists(itemPath) || Directory.Exists(itemPath) ? new FolderItem(itemPath) : null;
        }

        /// <summary>
        /// The shell's detail columns (such as Authors) come from its property handlers, which do
        /// not exist here, so every column is empty.
        /// </summary>
        public string GetDetailsOf(object item, int column)
        {
            return "";
        }
    }

    /// <summary>
    /// A file or folder inside a Folder.
    /// </summary>
    public class FolderItem
    {
        public FolderItem(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}
