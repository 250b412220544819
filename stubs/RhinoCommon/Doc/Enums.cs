// A stand-in for RhinoCommon's document enums, written for this project: only the values
// BrareLin uses, with Rhino's numbering.
using System;

namespace Rhino.DocObjects
{
    /// <summary>Kinds of document objects; also a filter for object pickers.</summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Annotation = 0x200,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        PolysrfFilter = 0x200000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    /// <summary>An object's visibility and lock state.</summary>
    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2
    }

    /// <summary>Where an object's display colour comes from.</summary>
    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3
    }
}
