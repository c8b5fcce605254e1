using System;
using System.IO;

namespace CYTEREX.Tests
{
	/// <summary>
	/// A folder of its own for each test, deleted afterwards.
	/// </summary>
	public class TemporaryFolder : IDisposable
	{
		/// <summary>
		/// xUnit creates one instance per test, and each instance gets a fresh GUID, so tests never
		/// share files.
		/// </summary>
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), "cyterex-" + Guid.NewGuid());

		public TemporaryFolder()
		{
			Directory.CreateDirectory(Folder);
		}

		/// <summary>
		/// The path of a file in the folder; with content, the file is written first.
		/// </summary>
		protected string FilePath(string name, string content = null)
		{
			var path = Path.Combine(Folder, name);
			if (content != null)
			{
				// A name may include subfolders, which are created first.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, content);
			}
			return path;
		}

		public void Dispose()
		{
			// Recursive, since tests leave files and subfolders behind.
			Directory.Delete(Folder, true);
		}
	}
}
