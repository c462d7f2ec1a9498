/*
 * The JSON body that ApiClient.CreateFwUpdateLog posts to record a firmware version for a serial
 * number.
 */
using System;

namespace EcuSimulator.API.Models
{
    public class FirmwareUpdateLog
    {
        public String SerialNumber { get; set; }
        public String FirmwareVersion { get; set; }
        public long DateUpdated { get; set; }
        public String Comments { get; set; }
    }
}
