// A stand-in for RhinoCommon's Rhino.DocObjects.Tables.InstanceDefinitionTable, written for this
// project: enumeration (BrareLin's call) and Add, the way a host or test makes a block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>What changed in the instance definition table.</summary>
    public enum InstanceDefinitionTableEventType
    {
        Added = 0,
        Deleted = 1,
        Undeleted = 2,
        Modified = 3,
        Sorted = 4
    }

    /// <summary>Arguments of <see cref="RhinoDoc.InstanceDefinitionTableEvent"/>.</summary>
    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType eventType, InstanceDefinition newState)
        {
            Document = doc;
            EventType = eventType;
            NewState = newState;
        }

        /// <summary>The document.</summary>
        public RhinoDoc Document { get; }

        /// <summary>What changed.</summary>
        public InstanceDefinitionTableEventType EventType { get; }

        /// <summary>The definition as it is after the change.</summary>
        public InstanceDefinition NewState { get; }
    }

    /// <summary>The block definitions of one document.</summary>
    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc m_doc;
        private readonly List<InstanceDefinition> m_definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>The definition at <paramref name="index"/>, or null.</summary>
        public InstanceDefinition this[int index]
        {
            get { return index >= 0 && index < m_definitions.Count ? m_definitions[index] : null; }
        }

        /// <summary>The number of definitions.</summary>
        public int Count
        {
            get { return m_definitions.Count; }
        }

        /// <summary>
        /// Adds a definition named <paramref name="name"/> from copies of the geometry, moved so that
        /// <paramref name="basePoint"/> is the definition's origin; answers its index, or -1 when
        /// the name is empty or taken or there is no geometry.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || geometry == null ||
                m_definitions.Any(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            List<GeometryBase> items = geometry.ToList();
            List<ObjectAttributes> attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            if (items.Count == 0)
                return -1;
            var toOrigin = Transform.Translation(new Vector3d(-basePoint.X, -basePoint.Y, -basePoint.Z));
            var members = new RhinoObject[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                GeometryBase copy = items[i].Duplicate();
                copy.Transform(toOrigin);
                ObjectAttributes a = i < attrs.Count && attrs[i] != null ? attrs[i].Duplicate() : new ObjectAttributes();
                members[i] = new RhinoObject(m_doc, Guid.NewGuid(), copy, a);
            }
            var definition = new InstanceDefinition(m_definitions.Count, name, description, members);
            m_definitions.Add(definition);
            m_doc.Modified = true;
            RhinoDoc.OnInstanceDefinitionTableEvent(new InstanceDefinitionTableEventArgs(m_doc, InstanceDefinitionTableEventType.Added, definition));
            return definition.Index;
        }

        /// <summary>The definitions, deleted ones included, in index order.</summary>
        public IEnumerator<InstanceDefinition> GetEnumerator()
        {
            return m_definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
