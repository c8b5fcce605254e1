/*
 * Tests how ScannerDeviceManager finds scanners and moves files to and from them. Folders under
 * MEDIA_DEVICES_DIR stand for devices, and this test's folder is set as that directory before the
 * manager is built. The test class is the manager's listener and records every
 * ScannerDeviceChanged report. WaitForReport polls those reports, and Scanner creates a device
 * folder with its LorbetiaInventory data folder. The tests cover detection and removal, uploading
 * and deleting configuration, and downloading and deleting output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CYTEREX.Device;
using JalveRix;
using Xunit;
using static CYTEREX.Device.ScannerDeviceManager;

namespace CYTEREX.Tests
{
	/// <summary>
	/// The scanner jobs, with folders under MEDIA_DEVICES_DIR playing the scanners (see stubs/MediaDevices).
	/// One class, so that its tests do not run in parallel over the one environment variable.
	/// </summary>
	public class ScannerDeviceManagerTests : TemporaryFolder, IScannerDeviceManagerListener
	{
		/// <summary>
		/// Filled by the listener callback and read by WaitForReport. The lock on this list guards
		/// both sides.
		/// </summary>
		readonly List<ScannerDeviceInfo?> reported = new List<ScannerDeviceInfo?>();
		readonly ScannerDeviceManager manager;

		public ScannerDeviceManagerTests()
		{
			// Set before the manager is constructed, so that it watches only this test's folder.
			Environment.SetEnvironmentVariable("MEDIA_DEVICES_DIR", FilePath("devices"));
			Directory.CreateDirectory(FilePath("devices"));
			manager = new ScannerDeviceManager(new SynchronizationContext(), this);
		}

		void IScannerDeviceManagerListener.ScannerDeviceChanged(ScannerDeviceInfo? newScannerDeviceOrNull)
		{
			lock (reported) reported.Add(newScannerDeviceOrNull);
		}

		ScannerDeviceInfo? WaitForReport(Func<ScannerDeviceInfo?, bool> predicate)
		{
			// Polls every 50 ms for up to 10 s, that is 200 checks, then throws. The reports are
			// never cleared, so a predicate that matches an earlier report returns at once.
			for (var waited = 0; waited < 10000; waited += 50)
			{
				lock (reported)
				{
					if (reported.Any(predicate)) return reported.First(predicate);
				}
				Thread.Sleep(50);
			}
			throw new TimeoutException("The scanner was not reported as expected");
		}

		string Scanner(string deviceId, string name = "Čtečka")
		{
			var dataDir = FilePath(Path.Combine("devices", name, "LorbetiaInventory"));
			Directory.CreateDirectory(dataDir);
			// With a null id no id file is written. An empty string writes an empty id file.
			if (deviceId != null) File.WriteAllText(Path.Combine(dataDir, "id"), deviceId);
			return dataDir;
		}

		[Fact]
		public void DetectsScannerWithIdAndReportsItsRemoval()
		{
			// Neither a missing id file nor an empty one makes a folder count as a scanner, even
			// with data files present. The 1.5 s wait gives the manager time to report wrongly.
			Scanner(null, "Bez ID");
			var dataDir = Scanner("", "Prázdné ID");
			File.WriteAllText(Path.Combine(dataDir, "goodsConfiguration.json"), "{}");
			File.WriteAllText(Path.Combine(dataDir, "propertyOutput.csv"), "AssetID\r\n1\r\n");
			File.WriteAllText(Path.Combine(dataDir, "property.lock.1"), "1");
			File.WriteAllText(Path.Combine(dataDir, "goods.lock"), "");
			Thread.Sleep(1500);
			lock (reported) Assert.Empty(reported);

			// Writing an id into the existing folder is enough for the manager to report the
			// scanner.
			File.WriteAllText(Path.Combine(dataDir, "id"), "SCN1");
			var info = WaitForReport(i => i != null).Value;
			Assert.Equal("SCN1", info.DeviceId);
			Assert.Equal("Prázdné ID", info.Title);
			// The test expects these arrays to be indexed by flavor with Property first and Goods
			// second. Goods has a configuration, and Property has output and is locked through
			// property.lock.1. The empty goods.lock does not mark Goods as locked.
			Assert.Equal(new[] {false, true}, info.FlavorHasConfiguration);
			Assert.Equal(new[] {true, false}, info.FlavorHasOutput);
			Assert.Equal(new[] {true, false}, info.Locked);

			// Deleting the device folder must produce a null report.
			Directory.Delete(Path.GetDirectoryName(dataDir), true);
			WaitForReport(i => i == null);
		}

		[Fact]
		public async Task UploadsAndDeletesConfiguration()
		{
			var dataDir = Scanner("SCN2");
			var configuration = Path.Combine(dataDir, "goodsConfiguration.json");
			// The old file is longer than the new one, so the exact byte match after upload shows
			// that no old bytes remain at the end.
			File.WriteAllText(configuration, "{\"old\": \"a longer configuration than the new one\"}");
			WaitForReport(i => i != null);

			var bytes = Encoding.UTF8.GetBytes("{\"columns\": {}}");
			Assert.Equal(DeviceOperationResult.Success, await manager.UploadConfiguration(Flavor.Goods, new MemoryStream(bytes)));
			Assert.Equal(bytes, File.ReadAllBytes(configuration));

			Assert.Equal(DeviceOperationResult.Success, await manager.DeleteConfiguration(Flavor.Goods));
			Assert.False(File.Exists(configuration));

			// A directory with the configuration's name makes the upload fail with Error.
			Directory.CreateDirectory(Path.Combine(dataDir, "propertyConfiguration.json"));
			Assert.Equal(DeviceOperationResult.Error, await manager.UploadConfiguration(Flavor.Property, new MemoryStream(bytes)));
		}

		[Fact]
		public async Task DownloadsAndDeletesOutput()
		{
			var output = Path.Combine(Scanner("SCN3"), "propertyOutput.csv");
			File.WriteAllText(output, "AssetID,UserID\r\n123,Jan\r\n");
			WaitForReport(i => i != null);

			// Passing false copies the output and leaves it on the device. Passing true moves it.
			Assert.Equal(DeviceOperationResult.Success, await manager.DownloadDeleteOutput(Flavor.Property, FilePath("kept.csv"), false));
			Assert.Equal(File.ReadAllBytes(output), File.ReadAllBytes(FilePath("kept.csv")));

			Assert.Equal(DeviceOperationResult.Success, await manager.DownloadDeleteOutput(Flavor.Property, FilePath("moved.csv"), true));
			Assert.Equal(File.ReadAllBytes(FilePath("kept.csv")), File.ReadAllBytes(FilePath("moved.csv")));
			Assert.False(File.Exists(output));

			File.WriteAllText(output, "AssetID\r\n");
			// A null path with true deletes the output without saving it.
			Assert.Equal(DeviceOperationResult.Success, await manager.DownloadDeleteOutput(Flavor.Property, null, true));
			Assert.False(File.Exists(output));

			// No output is left at this point, so the download reports Error.
			Assert.Equal(DeviceOperationResult.Error, await manager.DownloadDeleteOutput(Flavor.Property, FilePath("none.csv"), false));
		}
	}
}
