/*
 * Bus speed choices of 250K, 500K or a default; the leading underscores let names start with
 * digits.
 */
namespace EcuSimulator.Utilities
{
    public enum BaudRates
    {
        _250K,
        _500K,
        _DEFAULT
    };
}
