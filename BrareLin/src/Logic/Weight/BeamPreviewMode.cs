/*
 * Three explicitly numbered actions, 0 to 2: preview, bake or clear.
 */
namespace BrareLin.Logic.Weight
{
    public enum BeamPreviewMode
    {
        Preview = 0,
        Bake    = 1,
        Clear   = 2
    }
}
