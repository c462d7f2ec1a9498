/*
 * One entry in LicenseKeyDetails.Features, holding an integer feature code, its status and an
 * update time.
 */
using System;

namespace EcuSimulator.API.Models
{
    public class SoftwareFeature
    {
        public int Feature { get; set; }
        public Boolean Status { get; set; }
        public long LastUpdated { get; set; }
    }
}
