/*
 * Holds a folder name with an optional regular expression; a new instance starts with an empty
 * name and no expression.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text.RegularExpressions;


namespace DalneVia.EaseFilter
{
	/// <summary>
	/// The debugger shows each instance by its Name.
	/// </summary>
	[DebuggerDisplay("Name={Name}")]
	public class EaseFilterDisabledFolder
	{
		public String Name { get; set; }
		public Regex Regex { get; set; }

		public EaseFilterDisabledFolder()
		{
			Name = "";
			Regex = null;
		}
	}
}
