using System;
using System.IO;

namespace DalneVia.Common
{
	public class FileUtils
	{
		static string longPrefix = "\\\\?\\";
		static string netPrefix = "\\\\";

		/// <summary>
		/// Paths starting with two backslashes (UNC and already-prefixed paths) pass unchanged. Any
		/// other path gets the long-path prefix.
		/// </summary>
		public static string LongPath(string path)
		{
			if (path.StartsWith(netPrefix))
				return path;
			else if(!path.StartsWith(longPrefix))
				return longPrefix + path;
			return path;
		}

		public static FileInfo CreateFileInfo(string path)
		{
			return new FileInfo(LongPath(path));
		}

		public static bool Exists(string fileName)
		{
			return File.Exists(LongPath(fileName));
		}
	}
}
