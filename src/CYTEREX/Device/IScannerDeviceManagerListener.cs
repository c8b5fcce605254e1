namespace CYTEREX.Device
{
    public interface IScannerDeviceManagerListener
    {
        /// <summary>
        /// Called when a scanner device changes or is disconnected.
        /// </summary>
        void ScannerDeviceChanged(ScannerDeviceInfo? newScannerDeviceOrNull);
    }
}
