/*
 * Heel side choice: starboard, port or both, implicitly numbered 0, 1, 2.
 */
namespace BrareLin.View.Forms
{
    public enum HeelDirection
    {
        Starboard,
        Port,
        Both
    }
}
