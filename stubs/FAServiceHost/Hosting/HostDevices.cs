// Stand-in for the FAService host: the devices it knows, shared by its services.
using System.Collections.Generic;
using FA;
using FA.DataTypes;

namespace FAServiceHost.Hosting
{
    /// <summary>
    /// A device described to the host (by CheckAndPrepareLoad), with its loaded and linked state.
    /// </summary>
    public class HostDevice
    {
        public string UniqueDeviceTag { get; set; }

        public string Label { get; set; }

        public FADeviceTypeInfo TypeInfo { get; set; }

        public FADtmInfo DtmInfo { get; set; }

        public FAInstanceDataInfo InstanceData { get; set; }

        public bool IsLoaded { get; set; }

        public bool IsLinked { get; set; }

        /// <summary>
        /// A copy of the parameters of the device's instance data (empty when it has none), taken
        /// under the device's lock.
        /// </summary>
        public Dictionary<string, string> Parameters()
        {
            lock (this)
            {
                return InstanceData == null || InstanceData.Parameters == null
                    ? new Dictionary<string, string>()
                    : new Dictionary<string, string>(InstanceData.Parameters);
            }
        }
    }

    /// <summary>
    /// The devices the host knows, by unique device tag. Callers lock the device they change.
    /// </summary>
    public class HostDevices
    {
        private readonly Dictionary<string, HostDevice> mDevices = new Dictionary<string, HostDevice>();

        /// <summary>
        /// Adds the device, or replaces the one with its tag.
        /// </summary>
        public void Describe(HostDevice device)
        {
            lock (mDevices)
            {
                mDevices[device.UniqueDeviceTag] = device;
            }
        }

        /// <summary>
        /// The device with the tag, or null.
        /// </summary>
        public HostDevice Find(string uniqueDeviceTag)
        {
            lock (mDevices)
            {
                HostDevice device;
                mDevices.TryGetValue(uniqueDeviceTag ?? string.Empty, out device);
                return device;
            }
        }

        /// <summary>
        /// The device with the tag; an FAOperationFault when the host does not know it.
        /// </summary>
        public HostDevice Get(string uniqueDeviceTag)
        {
            HostDevice device = Find(uniqueDeviceTag);
            if (device == null)
            {
                throw HostFaults.Operation("Unknown device " + uniqueDeviceTag, "The host was never told about this device");
            }
            return device;
        }

        public List<HostDevice> All()
        {
            lock (mDevices)
            {
                return new List<HostDevice>(mDevices.Values);
            }
        }
    }
}
