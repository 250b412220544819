/*
 * Three explicitly numbered calculation levels, 0 to 2: Fast, Medium and Precise.
 */
namespace BrareLin.Logic
{
    public enum CalculationMode
    {
        Fast    = 0,
        Medium  = 1,
        Precise = 2
    }
}
