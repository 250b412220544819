// A stand-in for the namespace Rhino.Render, written for this project: BrareLin names the
// namespace in a using directive and uses nothing from it, so it holds one empty placeholder.
namespace Rhino.Render
{
    /// <summary>Placeholder so that the namespace exists; nothing uses it.</summary>
    public abstract class RenderContent
    {
    }
}
