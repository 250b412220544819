// A stand-in for RhinoCommon's Rhino.DocObjects.InstanceDefinition, written for this project:
// the members BrareLin calls, plus what the table needs to create one.
using System;

namespace Rhino.DocObjects
{
    /// <summary>A block definition: named geometry placed by instance objects.</summary>
    public class InstanceDefinition
    {
        private readonly RhinoObject[] m_objects;

        internal InstanceDefinition(int index, string name, string description, RhinoObject[] objects)
        {
            Index = index;
            Id = Guid.NewGuid();
            Name = name;
            Description = description;
            m_objects = objects;
        }

        /// <summary>The definition's index in the document's table.</summary>
        public int Index { get; }

        /// <summary>The definition's id.</summary>
        public Guid Id { get; }

        /// <summary>The definition's name.</summary>
        public string Name { get; }

        /// <summary>The definition's description.</summary>
        public string Description { get; }

        /// <summary>True once the definition was deleted.</summary>
        public bool IsDeleted { get; internal set; }

        /// <summary>The objects that make up the definition, in definition space.</summary>
        public RhinoObject[] GetObjects()
        {
            return (RhinoObject[])m_objects.Clone();
        }
    }
}
