/*
 * Pushes a FileStream's data through the .NET buffer, the OS flush and a direct FlushFileBuffers
 * call so that it reaches the disk.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NLog;

namespace CYTEREX.Util
{
	public static class FilesystemUtil
	{
		static readonly Logger Log = LogManager.GetCurrentClassLogger();

		[DllImport("kernel32", SetLastError = true)]
		static extern bool FlushFileBuffers(IntPtr handle);

		public static bool HardwareFlush(this FileStream stream)
		{
			stream.Flush();
			// After the first Flush, failures return false instead of throwing; only the Win32
			// error case is logged.
			try
			{
				stream.Flush(true);
				if (!FlushFileBuffers(stream.Handle))
				{
					var lastError = Marshal.GetLastWin32Error();
					Log.Warn("Failed to HardwareFlush: {0}", lastError);
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
	}
}
