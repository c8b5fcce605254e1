/*
 * A snapshot of a scanner's names and per-flavor state, compared by value so that
 * ScannerDeviceManager can notify its listener only when something actually changed.
 */
using System.Linq;

namespace CYTEREX.Device
{
    public struct ScannerDeviceInfo
    {
        public readonly string Title, Subtitle, DeviceId;
        public readonly bool[] Locked;
        /// <summary>
        /// Each array has one entry per flavor, in the order ScannerDeviceManager fills them: index
        /// 0 for property and 1 for goods.
        /// </summary>
        public readonly bool[] FlavorHasOutput, FlavorHasConfiguration;

        public ScannerDeviceInfo(string title, string subtitle, string deviceId, bool[] locked, bool[] flavorHasOutput, bool[] flavorHasConfiguration)
        {
            Title = title;
            Subtitle = subtitle;
            DeviceId = deviceId;
            Locked = locked;
            FlavorHasOutput = flavorHasOutput;
            FlavorHasConfiguration = flavorHasConfiguration;
        }

        /// <summary>
        /// Strings compare ordinally and arrays compare element by element, so two snapshots built
        /// separately from identical device state are equal.
        /// </summary>
        public bool Equals(ScannerDeviceInfo other)
        {
            return string.Equals(Title, other.Title)
                   && string.Equals(Subtitle, other.Subtitle)
                   && string.Equals(DeviceId, other.DeviceId)
                   && ArrayEquals(Locked, other.Locked)
                   && ArrayEquals(FlavorHasOutput, other.FlavorHasOutput)
                   && ArrayEquals(FlavorHasConfiguration, other.FlavorHasConfiguration);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            return obj is ScannerDeviceInfo && Equals((ScannerDeviceInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Title.GetHashCode();
                hashCode = (hashCode * 397) ^ Subtitle.GetHashCode();
                hashCode = (hashCode * 397) ^ DeviceId.GetHashCode();
                hashCode = (hashCode * 397) ^ ArrayHash(Locked);
                hashCode = (hashCode * 397) ^ ArrayHash(FlavorHasOutput);
                hashCode = (hashCode * 397) ^ ArrayHash(FlavorHasConfiguration);
                return hashCode;
            }
        }

        /// <summary>
        /// Two null arrays are equal; a null and a non-null array are not.
        /// </summary>
        private static bool ArrayEquals(bool[] first, bool[] second)
        {
            if (first == null || second == null)
                return first == second;
            return first.SequenceEqual(second);
        }

        /// <summary>
        /// Starts from the length and shifts in one bit per element. For example, [true, false]
        /// gives 2, then 2*2+1 = 5, then 5*2+0 = 10; null gives 0.
        /// </summary>
        private static int ArrayHash(bool[] values)
        {
            if (values == null)
                return 0;
            var hash = values.Length;
            foreach (var value in values)
                hash = (hash * 2) + (value ? 1 : 0);
            return hash;
        }
    }
}
