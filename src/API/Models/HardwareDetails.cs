/*
 * The JSON body that ApiClient.CreateHardware posts, pairing a serial number with a status flag.
 */
using System;

namespace EcuSimulator.API.Models
{
    public class HardwareDetails
    {
        public String SerialNumber { get; set; }
        public Boolean Status { get; set; }
    }
}
