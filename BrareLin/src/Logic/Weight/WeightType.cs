/*
 * Three explicitly numbered weight categories, 0 to 2: area, volume or length.
 */
namespace BrareLin.Logic.Weight
{
    public enum WeightType
    {
        Area   = 0,
        Volume = 1,
        Length = 2
    }
}
