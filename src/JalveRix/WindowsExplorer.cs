/*
 * Opens an Explorer window with the given file selected; if the process fails to start, the error
 * is ignored.
 */
using System.Diagnostics;

namespace JalveRix
{
	public static class WindowsExplorer
	{
		public static void ShowFile(string fileName)
		{
			try
			{
				Process.Start(@"explorer.exe", @"/select, """ + fileName + @"""");
			}
			catch
			{
			}
		}
	}
}
