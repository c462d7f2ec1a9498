/*
 * Wraps a single license key string in an object with one Key property.
 */
namespace EcuSimulator.ProtocolParams
{
    internal class SavedLicenseKey
    {
        public string Key { get; set; }
    }
}
