/*
 * Two explicitly numbered options, 0 and 1: fixed trim or free to trim.
 */
namespace BrareLin.Logic.Handlers
{
    public enum GZTrimMode
    {
        FixedTrim     = 0,
        FreeToTrim    = 1
    }
}
