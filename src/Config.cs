/*
 * Works out which certificate types the current process may use and passes that value to the
 * native library. In a process whose name contains "iexplore", the lookup key is the text of the
 * browser's address bar, found by walking its window classes; otherwise it is the process name. On
 * first use, the lookup loads key=value lines from an ini file under the common application data
 * folder into a static map. It returns the value of the first key found inside the lookup key and
 * falls back to "ANY". The result is passed on as a NUL-terminated string in the system default
 * code page.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace TalmeVio
{
	public class Config
    {
		[DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertSetAllowCertType", CharSet = CharSet.Unicode)]
		static extern Int32 WeltanoPKICertSetAllowCertType([MarshalAsAttribute(UnmanagedType.LPArray)] byte[] certType);

		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		static extern Int32 SendMessage(IntPtr hWnd, Int32 Msg, Int32 wParam, [MarshalAsAttribute(UnmanagedType.LPArray)] byte[] lParam);

		[DllImport("user32.dll", EntryPoint = "FindWindow")]
		static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", EntryPoint = "FindWindowEx")]
		static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpClassName, string lpWindowName);

		/// <summary>
		/// Filled lazily by LoadAppSupportCertType; while it stays empty, for example when the file
		/// is missing, every lookup tries to load the file again.
		/// </summary>
		static Dictionary<string, string> g_AppSupportCertTypeMap = new Dictionary<string, string>();
		/// <summary>
		/// Shared buffer for the address text; with 1024 bytes, at most 1023 bytes of text are
		/// read, leaving room for the terminator.
		/// </summary>
		static byte[] g_ieAddressURL = new byte[1024];

		public static void SetAllowCertType()
		{
			String csExeName = "";
			String csAppSupportCertType = "";
			int isExists = -1;

			//获取当前程序的名称
			csExeName = Process.GetCurrentProcess().ProcessName;
			String csIEName = "iexplore";
			// The match is ordinal and case-insensitive, and it also accepts the name anywhere
			// inside a longer process name.
			isExists = csExeName.IndexOf(csIEName, StringComparison.OrdinalIgnoreCase);
			if (isExists != -1)
			{
				String csIEURL = getIEAddressURL();
				// When no address text is found, the value passed on stays the empty string rather
				// than "ANY".
				if (csIEURL.Length > 0)
				{
					csAppSupportCertType = findAppSupportCertType(csIEURL);
				}
			}
			else
			{
				csAppSupportCertType = findAppSupportCertType(csExeName);
			}

			// The native call takes a NUL-terminated byte string, so "\0" is appended before
			// encoding with the default ANSI code page.
			byte[] aryAppSupportCertType = System.Text.Encoding.Default.GetBytes(csAppSupportCertType + "\0");
			WeltanoPKICertSetAllowCertType(aryAppSupportCertType);
		}

		/**
		 * 根据应用程序名称获取AppSupportCertType值
		 */
		static private String findAppSupportCertType(String appName)
		{
			//读取AppSupportCertType.ini
			if (g_AppSupportCertTypeMap.Count == 0)
			{
				String filename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				filename = Path.Combine(filename, "WELTANO", "KeyX", "AppSupportCertType.ini");
				LoadAppSupportCertType(filename);
			}

			//默认为ANY
			String csAppSupportCertType = "ANY";

			if (appName.Length == 0)
			{
				return csAppSupportCertType;
			}

			int isExists = -1;

			//进程/文件名匹配
			foreach (KeyValuePair<string, string> kvp in g_AppSupportCertTypeMap)
			{
				// IndexOf(string) is case-sensitive here, and a key matches when it appears
				// anywhere in the name or URL. For example, key "sign" matches "mysignapp"; the
				// first match in the map's enumeration order wins.
				isExists = appName.IndexOf(kvp.Key);
				if (isExists != -1)
				{
					csAppSupportCertType = kvp.Value;
					break;
				}
			}
			return csAppSupportCertType;
		}

		/**
		 *  装入支持的AppSupportCertType
		 */
		static private void LoadAppSupportCertType(string filename)
		{
			if (String.IsNullOrEmpty(filename))
			{
				return;
			}
			if (filename.Length == 0)
			{
				return;
			}

			StreamReader sr = null;
			try
			{
				sr = new StreamReader(filename);
				int equIndex = -1;
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					line = line.Trim();
					// Blank lines, lines shorter than five characters and lines starting with '#'
					// are skipped.
					if ((!string.IsNullOrEmpty(line)) && (line.Length >= 5) && (!line.Substring(0, 1).Equals("#")))
					{
						equIndex = line.IndexOf("=");
						if (equIndex != -1)
						{
							string key = line.Substring(0, equIndex);
							// The length argument takes everything after the first '='. For
							// "abc=ANY" the key is "abc" and the value is "ANY"; both must be
							// longer than two characters after trimming to be stored.
							string val = line.Substring(equIndex + 1, line.Length - key.Length - 1);
							key = key.Trim();
							val = val.Trim();

							// A repeated key keeps its first value; reading goes on.
							if (key.Length > 2 && val.Length > 2 && !g_AppSupportCertTypeMap.ContainsKey(key))
							{
								g_AppSupportCertTypeMap.Add(key, val);
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
			}
		}

		/**
		 * 获取IEURL
		 */
		static string getIEAddressURL()
		{

			int WM_GETTEXTLENGTH = 0x000E;
			int WM_GETTEXT = 0x000D;

			IntPtr ieFrame = FindWindow("IEFrame", null);
			IntPtr worker = FindWindowEx(ieFrame, IntPtr.Zero, "WorkerW", null);
			IntPtr reBar = FindWindowEx(worker, IntPtr.Zero, "ReBarWindow32", null);
			IntPtr addRoot = FindWindowEx(reBar, IntPtr.Zero, "Address Band Root", null);
			IntPtr addEdt = FindWindowEx(addRoot, IntPtr.Zero, "Edit", null);

			string csURL = "";

			if (addEdt != IntPtr.Zero)
			{
				// The import has no CharSet, so the ANSI form of the message is used and the text
				// arrives as bytes in the default code page, which matches the decoding below.
				int textLen = SendMessage(addEdt, WM_GETTEXTLENGTH, 0, null);
				if (textLen > g_ieAddressURL.Length - 1)
				{
					textLen = g_ieAddressURL.Length - 1;
				}

				// The wParam of WM_GETTEXT counts the terminator, hence textLen + 1.
				SendMessage(addEdt, WM_GETTEXT, textLen + 1, g_ieAddressURL);

				csURL = System.Text.Encoding.Default.GetString(g_ieAddressURL, 0, textLen);
			}
			return csURL;
		}
	}
}
