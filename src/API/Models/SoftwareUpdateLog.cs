/*
 * The JSON body that ApiClient.CreateSoftwareUpdateLog posts to record a software version against
 * a key.
 */
using System;

namespace EcuSimulator.API.Models
{
    public class SoftwareUpdateLog
    {
        public String Version { get; set; }
        public long DateUpdated { get; set; }
        public String Key { get; set; }
    }
}
