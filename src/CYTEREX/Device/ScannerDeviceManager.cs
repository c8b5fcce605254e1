/*
 * Finds a scanner among connected media devices and keeps all access to it on one background
 * thread. The thread searches every half second until some device has a data folder with a
 * non-empty id file. It then repeatedly builds a ScannerDeviceInfo snapshot of the per-flavor
 * lock, output and configuration files and posts it to the listener through the given
 * SynchronizationContext whenever it changes. Between refreshes the thread runs work queued on a
 * CooperativeTaskScheduler; the public download, upload and delete methods queue their work there
 * and return a Task of DeviceOperationResult. Removal or corruption clears the active device,
 * which sends the listener a null snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYTEREX.Util;
using JalveRix;
using MediaDevices;
using NLog;

namespace CYTEREX.Device
{
    public class ScannerDeviceManager
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The outcome reported by the public operations. Disconnected means no valid device was
        /// available when the queued work ran.
        /// </summary>
        public enum DeviceOperationResult
        {
            Success,
            Disconnected,
            Error,
            Locked,
        }

        /// <summary>
        /// Per-connection state for one accepted device. The DeviceRemoved handler clears Valid,
        /// and Corrupted, when set, makes the loop force a disconnect.
        /// </summary>
        private class ScannerDevice
        {
            public readonly string Title, Subtitle, DeviceId;
            public readonly MediaDevice Device;
            public bool Valid = true;
            public bool Corrupted = false;

            /// <summary>
            /// Lock files are searched in the data folder itself; any file whose name starts with
            /// the flavor's prefix is checked.
            /// </summary>
            public readonly string LockPathFolder;
            /// <summary>
            /// These arrays are indexed by (int)Flavor with property first and goods second, so
            /// their order must agree with Flavor's numeric values.
            /// </summary>
            public readonly string[] LockPathPrefix;
            public readonly string[] ConfigPath;
            public readonly string[] OutputPath;

            internal ScannerDevice(string title,
                                   string subtitle,
                                   MediaDevice device,
                                   string dataDir,
                                   string deviceId)
            {
                Title = title;
                Subtitle = subtitle;
                DeviceId = deviceId;
                Device = device;

                LockPathFolder = dataDir;
                LockPathPrefix = new[]
                {
                    "property.lock",
                    "goods.lock",
                };
                ConfigPath = new[]
                {
                    Path.Combine(dataDir, "propertyConfiguration.json"),
                    Path.Combine(dataDir, "goodsConfiguration.json"),
                };
                OutputPath = new[] {
                    Path.Combine(dataDir, "propertyOutput.csv"),
                    Path.Combine(dataDir, "goodsOutput.csv"),
                };
            }
        }

        /// <summary>
        /// Together these form a single consumer: deviceTaskFactory queues onto taskScheduler, and
        /// only deviceThread drains it.
        /// </summary>
        private readonly CooperativeTaskScheduler taskScheduler;
        private readonly TaskFactory deviceTaskFactory;
        private readonly Thread deviceThread;
        /// <summary>
        /// Every listener callback is posted to this context, so the listener is not called
        /// directly from the device thread.
        /// </summary>
        private readonly SynchronizationContext callbackSyncContext;
        private readonly IScannerDeviceManagerListener callbackListener;

        /// <summary>
        /// The device thread replaces this field. DoDeviceOperation also reads it on the caller's
        /// thread to choose the device before queuing.
        /// </summary>
        private ScannerDevice activeDevice = null;
        /// <summary>
        /// The last snapshot sent to the listener, or null when no device is active. It is used to
        /// suppress repeated identical notifications.
        /// </summary>
        private ScannerDeviceInfo? activeDeviceLastInfo = null;

        private delegate DeviceOperationResult DeviceOperation(ScannerDevice device);

        public ScannerDeviceManager(
            SynchronizationContext callbackSyncContext,
            IScannerDeviceManagerListener callbackListener)
        {
            this.callbackSyncContext = callbackSyncContext;
            this.callbackListener = callbackListener;

            taskScheduler = new CooperativeTaskScheduler();
            deviceTaskFactory = new TaskFactory(taskScheduler);
            // The thread is a background thread, so it does not keep the process alive. It starts
            // here, so the listener can be called soon after construction.
            deviceThread = new Thread(RunDeviceThread)
            {
                Name = "ScannerDeviceManager",
                IsBackground = true,
            };
            deviceThread.Start();
        }

        /// <summary>
        /// Only logs a mismatch; it does not stop the call.
        /// </summary>
        private void EnsureDeviceThread()
        {
            var current = Thread.CurrentThread;
            if (current != deviceThread)
            {
                Log.Error("Expected to run from device thread, running on {0}!", current);
            }
        }

        private void RunDeviceThread()
        {
            EnsureDeviceThread();

            while (true)
            {
                try
                {
                    // Polls every 500 ms until a device is accepted.
                    while (activeDevice == null)
                    {
                        var newDevice = _searchForDevice();
                        if (newDevice == null)
                        {
                            Thread.Sleep(500);
                            continue;
                        }
                        // The handler marks the device invalid at once, which makes queued
                        // operations report Disconnected. It then queues clearing the active
                        // device onto the device thread. The identity check keeps a late event for
                        // an old device from clearing a newer one.
                        newDevice.Device.DeviceRemoved += (object sender, MediaDeviceEventArgs args) =>
                        {
                            newDevice.Valid = false;
                            deviceTaskFactory.StartNew(() =>
                            {
                                if (activeDevice == newDevice)
                                {
                                    _changeActiveDevice(null);
                                }
                            });
                        };
                        _changeActiveDevice(newDevice);
                        break;
                    }

                    var device = activeDevice;
                    if (device.Valid)
                    {
                        var info = _queryDeviceInfo(device);
                        // Object.Equals on the nullables uses ScannerDeviceInfo's value equality,
                        // so a post happens only on a real change. A device that was just
                        // activated already has its snapshot from _changeActiveDevice, so it is
                        // not reported twice.
                        if (!Equals(activeDeviceLastInfo, info))
                        {
                            activeDeviceLastInfo = info;
                            callbackSyncContext.Post(state =>
                            {
                                callbackListener.ScannerDeviceChanged(info);
                            }, null);
                        }
                    }

                    // A corrupted device is dropped and disconnected, and continue skips task
                    // execution, so the loop goes straight back to searching.
                    if (device.Corrupted)
                    {
                        Log.Warn("Device seems to be corrupted, forcing disconnect");
                        _changeActiveDevice(null);
                        device.Device.Cancel();
                        device.Device.Disconnect();
                        continue;
                    }

                    // Runs queued operations. With none queued this waits about 500 ms, which
                    // paces the status refresh.
                    taskScheduler.ExecuteTasks(500);
                    EnsureDeviceThread();
                }
                catch (Exception e)
                {
                    // Any failure is logged and the loop goes on, so the device thread keeps
                    // running.
                    Log.Error(e, "Unexpected failure in RunDeviceThread loop");
                }
            }
        }

        private void _changeActiveDevice(ScannerDevice deviceOrNull)
        {
            EnsureDeviceThread();
            // Setting the device that is already active posts nothing.
            if (activeDevice == deviceOrNull)
                return;
            activeDevice = deviceOrNull;
            activeDeviceLastInfo = null;
            if (deviceOrNull != null)
            {
                activeDeviceLastInfo = _queryDeviceInfo(deviceOrNull);
            }
            // Tells the listener about the new snapshot; a null value means no device is active.
            callbackSyncContext.Post(state =>
            {
                callbackListener.ScannerDeviceChanged(activeDeviceLastInfo);
            }, null);
        }

        /// <summary>
        /// Returns true if any file whose name starts with the prefix has content and false if none
        /// does. Returns null if the folder cannot be listed. A lock file that cannot be read is
        /// skipped.
        /// </summary>
        private bool? _isDeviceLocked(MediaDevice device, string lockPathFolder, string lockPathPrefix)
        {
            EnsureDeviceThread();
            try
            {
                var lockPathFolderInfo = device.GetDirectoryInfo(lockPathFolder);
                foreach (var lockFileInfo in lockPathFolderInfo.EnumerateFiles())
                {
                    if (!lockFileInfo.Name.StartsWith(lockPathPrefix)) continue;
                    try
                    {
                        using (var lockStream = lockFileInfo.OpenRead())
                        {
                            var lockContent = new MemoryStream();
                            lockStream.CopyTo(lockContent);
                            // An empty lock file does not count as a lock.
                            if (lockContent.Length > 0)
                                return true;
                        }
                    }
                    catch
                    {
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to read lock in {0} on {1}", lockPathFolder, device);
                return null;
            }
        }

        /// <summary>
        /// Called on every loop pass. An unreadable lock folder counts as unlocked through ??
        /// false.
        /// </summary>
        private ScannerDeviceInfo? _queryDeviceInfo(ScannerDevice device)
        {
            EnsureDeviceThread();
            return new ScannerDeviceInfo
            (
                title: device.Title,
                subtitle: device.Subtitle,
                deviceId: device.DeviceId,
                locked: new[]
                {
                    _isDeviceLocked(device.Device, device.LockPathFolder, device.LockPathPrefix[0]) ?? false,
                    _isDeviceLocked(device.Device, device.LockPathFolder, device.LockPathPrefix[1]) ?? false,
                },
                flavorHasOutput: new[]
                {
                    device.Device.FileExists(device.OutputPath[0]),
                    device.Device.FileExists(device.OutputPath[1]),
                },
                flavorHasConfiguration: new[]
                {
                    device.Device.FileExists(device.ConfigPath[0]),
                    device.Device.FileExists(device.ConfigPath[1]),
                }
            );
        }

        /// <summary>
        /// Accepts a device only if some drive root holds the data folder with an id file whose
        /// content is non-empty. A device that was not already connected is connected for the check
        /// and disconnected again if it is rejected.
        /// </summary>
        private ScannerDevice _toScannerDevice(MediaDevice device)
        {
            EnsureDeviceThread();

            var wasConnected = device.IsConnected;
            if (!wasConnected) device.Connect();
            foreach (var drive in device.GetDrives())
            {
                var root = drive.RootDirectory;
                if (root == null) continue;

                var dataDir = Path.Combine(root.FullName, "LorbetiaInventory");
                if (!device.DirectoryExists(dataDir)) continue;

                var idPath = Path.Combine(dataDir, "id");
                if (!device.FileExists(idPath)) continue;

                // An unreadable id reads as an empty string, so it is rejected the same way as an
                // empty file.
                var deviceId = Device_ReadFile(device, idPath);
                if (deviceId.Length == 0)
                    continue;

                var brand = device.FriendlyName ?? "";
                var model = device.Model ?? "";
                var manufacturer = device.Manufacturer ?? "";
                string title, subtitle;
                // Without a friendly name, the model becomes the title: ("", "M1", "Maker") gives
                // title "M1" and subtitle "Maker". With friendly name "Scanner", the result is
                // "Scanner" and "M1 - Maker".
                if (brand.Length == 0)
                {
                    title = model;
                    subtitle = manufacturer;
                }
                else
                {
                    title = brand;
                    subtitle = model + " - " + manufacturer;
                }

                return new ScannerDevice(title, subtitle, device, dataDir, deviceId);
            }
            if (!wasConnected)
                device.Disconnect();
            Log.Debug("Rejecting device {0}", device.FriendlyName);
            return null;
        }

        /// <summary>
        /// Returns the first device that _toScannerDevice accepts. An exception for one device is
        /// logged and the search moves on to the next, and a failure to enumerate devices returns
        /// null.
        /// </summary>
        private ScannerDevice _searchForDevice()
        {
            EnsureDeviceThread();
            try
            {
                var devices = MediaDevice.GetDevices();
                foreach (var device in devices)
                {
                    ScannerDevice result = null;
                    try
                    {
                        result = _toScannerDevice(device);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(e, "Failed to convert device {0}", device);
                    }
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to search for devices");
            }
            return null;
        }

        /// <summary>
        /// Copies the flavor's output file to fileName, overwriting it, then downloads it a second
        /// time into a VerificationStream over the saved copy. It returns true only when the file
        /// existed, both downloads finished and Complete() reports success; any exception gives
        /// false.
        /// </summary>
        private bool _downloadAndVerifyOutput(ScannerDevice device, Flavor flavor, string fileName)
        {
            EnsureDeviceThread();
            var devicePath = device.OutputPath[(int)flavor];
            try
            {
                if (!device.Device.FileExists(devicePath))
                    return false;
                using (var outputFile = File.Open(fileName, FileMode.Create))
                {
                    device.Device.DownloadFile(devicePath, outputFile);
                    // The flush result is only logged; a failed flush does not fail the download.
                    if (outputFile.HardwareFlush())
                        Log.Info("Downloaded {0} to {1} - flush was successful", devicePath, fileName);
                    else
                        Log.Warn("Downloaded {0} to {1} - flush failed", devicePath, fileName);
                }
                using (var verificationStream = new VerificationStream(File.OpenRead(fileName)))
                {
                    device.Device.DownloadFile(devicePath, verificationStream);
                    if (!verificationStream.Complete())
                    {
                        Log.Warn("Downloaded {0} to {1} - verification failed", devicePath, fileName);
                        return false;
                    }
                    Log.Info("Downloaded {0} to {1} - verification successful", devicePath, fileName);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Downloading {0} to {1} failed", devicePath, fileName);
            }
            return false;
        }

        /// <summary>
        /// Returns the whole file as text, or an empty string if the file is missing or reading
        /// fails.
        /// </summary>
        private static string Device_ReadFile(MediaDevice device, string path)
        {
            try
            {
                if (device.FileExists(path))
                {
                    var memoryStream = new MemoryStream(64);
                    device.DownloadFile(path, memoryStream);
                    memoryStream.Position = 0;
                    return new StreamReader(memoryStream).ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to read path {0} on {1}", path, device);
            }
            return "";
        }

        /// <summary>
        /// Downloads into the caller's stream. Returns false if the file is missing or the download
        /// throws.
        /// </summary>
        private static bool Device_ReadFile(MediaDevice device, string path, Stream content)
        {
            try
            {
                if (device.FileExists(path))
                {
                    device.DownloadFile(path, content);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to read path {0} on {1}", path, device);
            }
            return false;
        }

        /// <summary>
        /// Writes the text into a memory stream and rewinds it before uploading, so the upload
        /// starts from the first byte.
        /// </summary>
        private static bool Device_WriteFile(MediaDevice device, string path, string content)
        {
            var memoryStream = new MemoryStream(path.Length);
            var writer = new StreamWriter(memoryStream);
            writer.Write(content);
            writer.Flush();
            memoryStream.Position = 0;
            return Device_WriteFile(device, path, memoryStream);
        }

        /// <summary>
        /// Deletes any existing file first and then uploads the content; any exception gives false.
        /// </summary>
        private static bool Device_WriteFile(MediaDevice device, string path, Stream content)
        {
            try
            {
                if (device.FileExists(path))
                {
                    device.DeleteFile(path);
                }
                device.UploadFile(content, path);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to write to path {0} on {1}", path, device);
            }
            return false;
        }

        /// <summary>
        /// Missing files are ignored and failures are only logged, so callers cannot tell a failed
        /// delete from a successful one.
        /// </summary>
        private static void Device_DeleteFile(MediaDevice device, string path)
        {
            try
            {
                if (device.FileExists(path))
                {
                    device.DeleteFile(path);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Failed to delete path {0} on {1}", path, device);
            }
        }

        /// <summary>
        /// Chooses the device now, on the caller's thread, and runs the action later on the device
        /// thread. If by then the device is null or marked invalid, the result is Disconnected. An
        /// exception from the action becomes Error instead of faulting the task.
        /// </summary>
        private Task<DeviceOperationResult> DoDeviceOperation(DeviceOperation action)
        {
            var device = activeDevice;
            return deviceTaskFactory.StartNew(() =>
            {
                EnsureDeviceThread();
                if (device == null || !device.Valid)
                {
                    return DeviceOperationResult.Disconnected;
                }
                try
                {
                    return action(device);
                }
                catch (Exception e)
                {
                    Log.Error(e, "DoDeviceOperation failed");
                    return DeviceOperationResult.Error;
                }
            });
        }

        public Task<DeviceOperationResult> DownloadDeleteOutput(Flavor flavor, string downloadToOrNull, bool deleteAfterDownload)
        {
            return DoDeviceOperation(device =>
            {
                // When a target file is given, a failed or unverified download returns Error
                // before anything is deleted, so the output on the device is removed only after a
                // verified local copy exists. With a null target, the delete runs without any
                // download.
                if (downloadToOrNull != null)
                {
                    if (!_downloadAndVerifyOutput(device, flavor, downloadToOrNull))
                        return DeviceOperationResult.Error;
                }
                if (deleteAfterDownload)
                {
                    // Delete failures are only logged, so the result is still Success.
                    Device_DeleteFile(device.Device, device.OutputPath[(int)flavor]);
                }

                return DeviceOperationResult.Success;
            });
        }

        public Task<DeviceOperationResult> UploadConfiguration(Flavor flavor, MemoryStream data)
        {
            return DoDeviceOperation(device =>
            {
                // Returns Error if the configuration file could not be replaced.
                if (!Device_WriteFile(device.Device, device.ConfigPath[(int)flavor], data))
                    return DeviceOperationResult.Error;
                return DeviceOperationResult.Success;
            });
        }

        public Task<DeviceOperationResult> DeleteConfiguration(Flavor flavor)
        {
            return DoDeviceOperation(device =>
            {
                // Reports Success whenever the device is valid, since Device_DeleteFile only logs
                // failures.
                Device_DeleteFile(device.Device, device.ConfigPath[(int)flavor]);
                return DeviceOperationResult.Success;
            });
        }
    }
}
