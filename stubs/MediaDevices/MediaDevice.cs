// Stand-in for the MediaDevices package (MTP access to the scanner), which these machines lack.
// The folder named by the environment variable MEDIA_DEVICES_DIR plays the connected devices:
// each of its sub-folders is one device, and the device's paths are the paths under it.
// Only the members that CYTEREX calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MediaDevices
{
	public class MediaDeviceEventArgs : EventArgs
	{
	}

	public class MediaDevice
	{
		readonly string root;
		bool removed;

		MediaDevice(string root)
		{
			this.root = root;
			FriendlyName = Path.GetFileName(root);
		}

		public static IEnumerable<MediaDevice> GetDevices()
		{
			var devicesDir = Environment.GetEnvironmentVariable("MEDIA_DEVICES_DIR");
			if (string.IsNullOrEmpty(devicesDir) || !Directory.Exists(devicesDir)) return new MediaDevice[0];
			return Directory.GetDirectories(devicesDir).Select(dir => new MediaDevice(dir)).ToList();
		}

		public event EventHandler<MediaDeviceEventArgs> DeviceRemoved;

		public string FriendlyName { get; }
		/// <summary>
		/// Model and Manufacturer are fixed empty strings in this stub, whereas the MediaDevices
		/// library reads them from the connected device.
		/// </summary>
		public string Model => "";
		public string Manufacturer => "";
		public bool IsConnected { get; private set; }

		public void Connect()
		{
			EnsurePresent();
			IsConnected = true;
		}

		public void Disconnect()
		{
			IsConnected = false;
		}

		public void Cancel()
		{
		}

		/// <summary>
		/// A device whose folder has gone was unplugged: tell the listeners once, and fail the call.
		/// </summary>
		void EnsurePresent()
		{
			// Here DeviceRemoved fires only when a later call finds the folder gone. The library
			// raises it from the system's device-removal notification.
			if (Directory.Exists(root)) return;
			if (!removed)
			{
				removed = true;
				DeviceRemoved?.Invoke(this, new MediaDeviceEventArgs());
			}
			throw new IOException("Device " + FriendlyName + " has been removed");
		}

		public MediaDriveInfo[] GetDrives()
		{
			EnsurePresent();
			return new[] {new MediaDriveInfo(new MediaDirectoryInfo(this, root))};
		}

		public MediaDirectoryInfo GetDirectoryInfo(string path)
		{
			EnsurePresent();
			return new MediaDirectoryInfo(this, path);
		}

		public bool DirectoryExists(string path)
		{
			EnsurePresent();
			return Directory.Exists(path);
		}

		public bool FileExists(string path)
		{
			EnsurePresent();
			return File.Exists(path);
		}

		internal Stream OpenRead(string path)
		{
			EnsurePresent();
			return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		}

		internal IEnumerable<string> GetFiles(string path)
		{
			EnsurePresent();
			return Directory.GetFiles(path);
		}

		public void DownloadFile(string path, Stream stream)
		{
			using (var file = OpenRead(path))
			{
				file.CopyTo(stream);
			}
		}

		public void UploadFile(Stream stream, string path)
		{
			EnsurePresent();
			using (var file = File.Create(path))
			{
				stream.CopyTo(file);
			}
		}

		public void DeleteFile(string path)
		{
			EnsurePresent();
			File.Delete(path);
		}
	}

	public class MediaDriveInfo
	{
		internal MediaDriveInfo(MediaDirectoryInfo rootDirectory)
		{
			RootDirectory = rootDirectory;
		}

		public MediaDirectoryInfo RootDirectory { get; }
	}

	public class MediaDirectoryInfo
	{
		readonly MediaDevice device;

		internal MediaDirectoryInfo(MediaDevice device, string fullName)
		{
			this.device = device;
			FullName = fullName;
		}

		public string FullName { get; }

		public IEnumerable<MediaFileInfo> EnumerateFiles()
		{
			return device.GetFiles(FullName).Select(path => new MediaFileInfo(device, path)).ToList();
		}
	}

	public class MediaFileInfo
	{
		readonly MediaDevice device;
		readonly string fullName;

		internal MediaFileInfo(MediaDevice device, string fullName)
		{
			this.device = device;
			this.fullName = fullName;
		}

		public string Name => Path.GetFileName(fullName);

		public Stream OpenRead()
		{
			return device.OpenRead(fullName);
		}
	}
}
