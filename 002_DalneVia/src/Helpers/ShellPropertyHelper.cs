using System;

namespace DalneVia.Helpers
{
    /// <summary>
    /// The agent's stored information about one file, for the shell's properties form.
    /// </summary>
    public static class ShellPropertyHelper
    {
        public static ShellFileInfo GetFileInfo(SqlCePooledConnection connection, SqlCePooledTransaction transaction, string fileName)
        {
            throw new NotImplementedException("see issue 11");
        }
    }

    [Serializable]
    public class ShellFileInfo
    {
    }
}
