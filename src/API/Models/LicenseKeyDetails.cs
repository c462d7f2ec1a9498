/*
 * The license record that ApiClient.GetLicenseKey reads and UpdateLicenseKey sends back whole.
 * Features stays null when the JSON omits it.
 */
using System;
using System.Collections.Generic;

namespace EcuSimulator.API.Models
{
    public class LicenseKeyDetails
    {
        public String Key { get; set; }
        public String MachineId { get; set; }
        public long StartDate { get; set; }
        public long EndDate { get; set; }
        public Boolean Status { get; set; }
        public Boolean IsDeveloper { get; set; }
        public List<SoftwareFeature> Features { get; set; }
    }
}
