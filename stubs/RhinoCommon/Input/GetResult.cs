// A stand-in for RhinoCommon's Rhino.Input.GetResult, written for this project: the values the
// stand-in's prompts answer.
namespace Rhino.Input
{
    /// <summary>What a prompt got.</summary>
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Number = 4,
        Point = 8,
        Object = 14,
        String = 15
    }
}
