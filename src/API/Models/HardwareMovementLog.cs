/*
 * The JSON body that ApiClient.CreateHardwareMovementLog posts, linking a serial number to a key
 * with a date and comments.
 */
using System;

namespace EcuSimulator.API.Models
{
    public class HardwareMovementLog
    {
        public String SerialNumber { get; set; }
        public String Key { get; set; }
        public long DateMoved { get; set; }
        public String Comments { get; set; }
    }
}
