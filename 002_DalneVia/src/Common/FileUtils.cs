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
		/// Where '/' separates folders the prefix means nothing, and paths pass unchanged.
		/// </summary>
		public static string LongPath(string path)
		{
			if (Path.DirectorySeparatorChar == '/')
				return path;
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

		/// <summary>
		/// The root of the path with any long-path prefix removed, so "\\?\C:\a" gives "C:\" and
		/// "\\?\UNC\server\share\a" gives "\\server\share".
		/// </summary>
		public static string GetPathRoot(string path)
		{
			if (path.StartsWith(longPrefix + "UNC\\"))
				path = netPrefix + path.Substring(longPrefix.Length + 4);
			else if (path.StartsWith(longPrefix))
				path = path.Substring(longPrefix.Length);
			return Path.GetPathRoot(path);
		}

		private static bool IsFileNameCorrect(string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) return true;
			try
			{
				Path.GetPathRoot(fileName);
				Path.GetFullPath(fileName);

				return true;
			}
			catch
			{
				return false;
			}
		}

		public static bool IsIgnoreFileName(string fileName)
		{
			try
			{
				fileName = fileName.ToLower();
				if (fileName.Contains("program files") ||
					fileName.Contains("progra~") ||
					fileName.Contains("saazod"))
					return true;

				var name = Path.GetFileName(fileName);
				if (name.StartsWith("~wrd") ||
					name.StartsWith("~$") ||
					name.StartsWith(".~lock."))
					return true;

				var ext = Path.GetExtension(fileName);
				// Files with no extension are always ignored.
				if (string.IsNullOrEmpty(ext)) return true;

				if (ext == ".tmp" && name.StartsWith("~"))
					return true;


				// An xlsx or pdf file whose name is "$" plus exactly seven more characters, for
				// example "$abc1234.pdf", is skipped.
				if ((ext == ".xlsx" || ext == ".pdf") && name.StartsWith("$") && name.Length - ext.Length == 8)
					return true;


				if (!IsFileNameCorrect(fileName))
					return true;

				return false;
			}
			catch
			{
				return true;
			}
		}
	}
}
