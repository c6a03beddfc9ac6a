/*
 * Reads and writes values under the product's key in HKEY_LOCAL_MACHINE\SOFTWARE and its mirror
 * under Wow6432Node. CreateRegistryKeyNames builds both paths, with or without the hive prefix.
 * Reads try the native path and then the Wow6432Node path, deletes act on both, and writes go to
 * the one the caller picks. SetVolatileRegistryValue calls advapi32 directly to create the key
 * with the volatile option, so the key is not kept across a restart. CreateKey opens or creates a
 * key in the registry view that matches the OS bitness.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace DalneVia.Helpers
{
	public static class RegistryHelper
	{
		//DLLImport the regsetkeyvalueex unmanaged function to write volatile keys.
		[DllImport("advapi32.dll", EntryPoint = "RegCreateKeyEx")]
		private static extern int RegCreateKeyEx(
			UIntPtr hKey,
			string lpSubKey,
			int Reserved,
			string lpClass,
			int dwOptions,
			int samDesired,
			IntPtr lpSecurityAttributes,
			out IntPtr phkResult,
			IntPtr lpdwDisposition);

		[DllImport("advapi32.dll", EntryPoint = "RegSetValueEx", SetLastError = true)]
		private static extern uint RegSetValueEx(
			IntPtr hKey,
			[MarshalAs(UnmanagedType.LPStr)]string lpValueName,
			int Reserved,
			int dwType,
			IntPtr lpData,
			int cbData);

		[DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
		private static extern int RegCloseKey(IntPtr hKey);

		private static void CreateRegistryKeyNames(string subKeyName, bool withLocalMachine, out string keyName, out string keyWowName)
		{
			keyName = "SOFTWARE\\Welravex";
			if (withLocalMachine)
			{
				// Registry.GetValue and SetValue need a full path that begins with the hive name;
				// calls starting from a hive handle need the path without it.
				keyName = "HKEY_LOCAL_MACHINE\\" + keyName;
			}
			if (!string.IsNullOrEmpty(subKeyName))
			{
				keyName = keyName + "\\" + subKeyName;
			}
			keyWowName = "SOFTWARE\\Wow6432Node\\Welravex";
			if (withLocalMachine)
			{
				keyWowName = "HKEY_LOCAL_MACHINE\\" + keyWowName;
			}
			if (!string.IsNullOrEmpty(subKeyName))
			{
				keyWowName = keyWowName + "\\" + subKeyName;
			}
		}

		public static T GetRegistryValue<T>(string subKeyName, string valueName, T defualtValue = default(T))
		{
			// Create path
			string keyName, keyWowName;
			CreateRegistryKeyNames(subKeyName, true, out keyName, out keyWowName);
			object val = Registry.GetValue(keyName, valueName, null);
			// If the value is missing at the native path, the Wow6432Node path is tried; if both
			// lack it, the caller's default is returned.
			if (val == null)
			{
				val = Registry.GetValue(keyWowName, valueName, null);
			}
			if (val != null)
			{
				// For bool, a string such as "True" or "False" is parsed, and other strings make
				// bool.Parse throw. Any other T is cast directly, so reading a string value as int
				// throws InvalidCastException.
				if (typeof(T) == typeof(bool))
				{
					if (val.GetType() == typeof(string))
					{
						val = bool.Parse((string)val);
					}
				}
				return (T)val;
			}
			else
			{
				return defualtValue;
			}
		}

		public static void SetRegistryValue<T>(string subKeyName, string valueName, T value, bool setWow = false)
		{
			// Create path
			string keyName, keyWowName;
			CreateRegistryKeyNames(subKeyName, true, out keyName, out keyWowName);
			// With setWow, only the Wow6432Node copy is written and the native path is left
			// untouched.
			if (setWow)
			{
				Registry.SetValue(keyWowName, valueName, value);
			}
			else
			{
				Registry.SetValue(keyName, valueName, value);
			}
		}

		public static void SetVolatileRegistryValue(string subKeyName, string valueName, int value)
		{
			const int RegOptionVolatile = 0x00000001;
			const int RegDwordValueType = 4;
			const uint HKEY_LOCAL_MACHINE = ((uint) 0x80000002);
			const int KEY_WRITE = (0x20006);

			// Create path
			string keyName, keyWowName;
			CreateRegistryKeyNames(subKeyName, false, out keyName, out keyWowName);

			IntPtr hkResult = IntPtr.Zero;
			// HKEY_LOCAL_MACHINE is passed as the predefined handle, which is why keyName was
			// built without the hive prefix. The return code is ignored, and failure is detected
			// only by hkResult staying zero.
			RegCreateKeyEx(new UIntPtr(HKEY_LOCAL_MACHINE), keyName, 0, null, RegOptionVolatile, KEY_WRITE, IntPtr.Zero, out hkResult, IntPtr.Zero);

			if (hkResult == IntPtr.Zero)
			{
				throw new System.ComponentModel.Win32Exception();
			}

			//set value
			int sDword = Marshal.SizeOf(typeof(int));
			// The int is copied into a four-byte unmanaged buffer that is passed with its size to
			// RegSetValueEx and then freed.
			IntPtr hglDword = IntPtr.Zero;
			hglDword = Marshal.AllocHGlobal(sDword);
			Marshal.WriteInt32(hglDword, value);
			RegSetValueEx(hkResult, valueName, 0, RegDwordValueType, hglDword, sDword);
			Marshal.FreeHGlobal(hglDword);
			RegCloseKey(hkResult);
		}

		public static void DeleteRegistryValue(string subKeyName, string valueName)
		{
			// Create path
			string keyName, keyWowName;
			// The paths have no hive prefix because OpenSubKey starts from Registry.LocalMachine.
			// A missing key is skipped, and a missing value is ignored because DeleteValue is told
			// not to throw.
			CreateRegistryKeyNames(subKeyName, false, out keyName, out keyWowName);
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
			{
				if (key != null)
				{
					key.DeleteValue(valueName, false);
				}
			}
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyWowName, true))
			{
				if (key != null)
				{
					key.DeleteValue(valueName, false);
				}
			}
		}

		public static RegistryKey CreateKey(string keyName)
		{
			// Determine the proper view type.
			bool is64 = Environment.Is64BitOperatingSystem;
			// The view follows the OS bitness rather than the process bitness, so a 32-bit process
			// on 64-bit Windows still uses the 64-bit view.
			RegistryView view = is64 ? RegistryView.Registry64 : RegistryView.Registry32;
			using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
			{
				RegistryKey key = rootKey.OpenSubKey(keyName, true);
				if (key == null)
				{
					key = rootKey.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
				}
				// The returned key stays open after the root key is disposed and must be disposed
				// by the caller.
				return key;
			}
		}

	}
}
