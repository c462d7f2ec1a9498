// Stand-in for the package DeviceId.Windows.Wmi, which no registry here serves: the two
// DeviceIdBuilder extensions that Utils.GetMachineId calls. Each adds a component that reads one
// WMI property, and gives no value where WMI is not there.
using System;
using System.Management;
using DeviceId.Components;

namespace DeviceId
{
    public static class WmiDeviceIdBuilderExtensions
    {
        /// <summary>
        /// Adds the processor ID (Win32_Processor.ProcessorId).
        /// </summary>
        public static DeviceIdBuilder AddProcessorId(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("ProcessorId", new DeviceIdComponent(() => ReadWmiValue("Win32_Processor", "ProcessorId")));
        }

        /// <summary>
        /// Adds the motherboard serial number (Win32_BaseBoard.SerialNumber).
        /// </summary>
        public static DeviceIdBuilder AddMotherboardSerialNumber(this DeviceIdBuilder builder)
        {
            return builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => ReadWmiValue("Win32_BaseBoard", "SerialNumber")));
        }

        /// <summary>
        /// The first non-empty value of the property, or null when WMI cannot be queried.
        /// </summary>
        private static string ReadWmiValue(string wmiClass, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        string value = item[property]?.ToString();
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message + "\n" + e.StackTrace);
            }
            return null;
        }
    }
}
