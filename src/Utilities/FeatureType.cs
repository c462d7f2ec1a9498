/*
 * Feature codes with explicit values 1 and 2, so the value zero matches no named feature.
 */
namespace EcuSimulator.Utilities
{
	public enum FeatureType
	{
		CHECKSUM_CALCULATOR = 1,
		EXPORT_SCRIPT_CSV = 2
	}
}
