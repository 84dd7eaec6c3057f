/*
 * Reads and writes INI keys through the Windows kernel32 profile-string functions, always against
 * the path given to the constructor.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Jallavia.Breeze.Api.Util
{
	public class IniFile
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString,
			string lpFileName);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
			StringBuilder retVal, uint nSize, string lpFileName);

		private readonly string _path;

		public IniFile(string path)
		{
			_path = path;
		}

		public bool Exists => File.Exists(_path);

		public bool WriteValue(string Section, string Key, string Value)
		{
			// Returns the Win32 success flag; because SetLastError is set, error details are
			// available from the last Win32 error.
			return WritePrivateProfileString(Section, Key, Value, _path);
		}

		public string ReadValue(string Section, string Key)
		{
			var retVal = new StringBuilder(255);
			// A missing section or key yields the empty default, and longer values are cut to fit
			// the 255-character buffer.
			GetPrivateProfileString(Section, Key, "", retVal, 255, _path);

			return retVal.ToString();
		}
	}
}
