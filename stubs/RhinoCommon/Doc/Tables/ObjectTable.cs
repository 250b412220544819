// A stand-in for RhinoCommon's Rhino.DocObjects.Tables.ObjectTable, written for this project:
// the members BrareLin calls, plus a general Add for hosts and tests. Objects are kept in the
// order they were added; every change raises the document event Rhino raises for it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>The objects of one document.</summary>
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc m_doc;
        private readonly List<RhinoObject> m_objects = new List<RhinoObject>();
        private readonly List<RhinoObject> m_deleted = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>Adds a copy of <paramref name="geometry"/> with a copy of <paramref name="attributes"/>; answers the new id, or Guid.Empty.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null)
                return Guid.Empty;
            var obj = new RhinoObject(m_doc, Guid.NewGuid(), geometry.Duplicate(), CopyOf(attributes));
            return AddObject(obj);
        }

        /// <summary>Adds a Brep.</summary>
        public Guid AddBrep(Brep brep, ObjectAttributes attributes)
        {
            return Add(brep, attributes);
        }

        /// <summary>Adds a mesh.</summary>
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes)
        {
            return Add(mesh, attributes);
        }

        /// <summary>Adds an extrusion.</summary>
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes)
        {
            return Add(extrusion, attributes);
        }

        /// <summary>Adds a curve.</summary>
        public Guid AddCurve(Curve curve)
        {
            return Add(curve, null);
        }

        /// <summary>Adds a curve.</summary>
        public Guid AddCurve(Curve curve, ObjectAttributes attributes)
        {
            return Add(curve, attributes);
        }

        /// <summary>Adds a line as a line curve.</summary>
        public Guid AddLine(Line line, ObjectAttributes attributes)
        {
            return Add(new LineCurve(line.From, line.To), attributes);
        }

        /// <summary>Adds a point object.</summary>
        public Guid AddPoint(Point3d point, ObjectAttributes attributes)
        {
            return Add(new Point(point), attributes);
        }

        /// <summary>Adds a text dot.</summary>
        public Guid AddTextDot(TextDot dot)
        {
            return Add(dot, null);
        }

        /// <summary>Adds a text dot.</summary>
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes)
        {
            return Add(dot, attributes);
        }

        /// <summary>Adds a text dot made from <paramref name="text"/> at <paramref name="location"/>.</summary>
        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes)
        {
            return Add(new TextDot(text, location), attributes);
        }

        /// <summary>Adds a text entity.</summary>
        public Guid AddText(TextEntity text)
        {
            return Add(text, null);
        }

        /// <summary>Adds a text entity.</summary>
        public Guid AddText(TextEntity text, ObjectAttributes attributes)
        {
            return Add(text, attributes);
        }

        /// <summary>
        /// Adds an instance of the definition at <paramref name="instanceDefinitionIndex"/>, placed by
        /// <paramref name="instanceXform"/>; answers the new id, or Guid.Empty.
        /// </summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            InstanceDefinition definition = m_doc.InstanceDefinitions[instanceDefinitionIndex];
            if (definition == null || definition.IsDeleted)
                return Guid.Empty;
            return AddObject(new InstanceObject(m_doc, Guid.NewGuid(), definition, instanceXform, CopyOf(attributes)));
        }

        /// <summary>The live object with <paramref name="id"/>, or null.</summary>
        public RhinoObject Find(Guid id)
        {
            return FindId(id);
        }

        /// <summary>The live object with <paramref name="id"/>, or null.</summary>
        public RhinoObject FindId(Guid id)
        {
            for (int i = 0; i < m_objects.Count; i++)
            {
                if (m_objects[i].Id == id)
                    return m_objects[i];
            }
            return null;
        }

        /// <summary>
        /// The objects (not hidden, not deleted) with a user string whose key and value match the
        /// patterns; '*' matches any run of characters and '?' any one character.
        /// </summary>
        public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive)
        {
            Regex keyPattern = Wildcard(key, caseSensitive);
            Regex valuePattern = Wildcard(value, caseSensitive);
            var found = new List<RhinoObject>();
            foreach (RhinoObject obj in GetObjectList(new ObjectEnumeratorSettings()))
            {
                var all = obj.Attributes.GetUserStrings();
                foreach (string k in all.AllKeys)
                {
                    if (keyPattern.IsMatch(k) && valuePattern.IsMatch(all[k] ?? string.Empty))
                    {
                        found.Add(obj);
                        break;
                    }
                }
            }
            return found.ToArray();
        }

        /// <summary>The objects (not hidden, not deleted) whose kind is in <paramref name="typeFilter"/>.</summary>
        public RhinoObject[] FindByObjectType(ObjectType typeFilter)
        {
            return GetObjectList(new ObjectEnumeratorSettings())
                .Where(o => (o.ObjectType & typeFilter) != 0)
                .ToArray();
        }

        /// <summary>The objects the settings admit, in the order they were added.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            var list = new List<RhinoObject>();
            foreach (RhinoObject obj in m_objects)
            {
                bool admit = obj.IsHidden ? settings.HiddenObjects
                    : obj.IsLocked ? settings.LockedObjects
                    : settings.NormalObjects;
                if (admit)
                    list.Add(obj);
            }
            if (settings.DeletedObjects)
                list.AddRange(m_deleted);
            return list;
        }

        /// <summary>The selected objects.</summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return m_objects.Where(o => o.Selected).ToList();
        }

        /// <summary>Deletes an object.</summary>
        public bool Delete(RhinoObject item)
        {
            return Delete(item, true);
        }

        /// <summary>
        /// Deletes an object. As in Rhino, an object that is locked, hidden, or on a locked or
        /// hidden layer is not deleted.
        /// </summary>
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || !obj.IsSelectable || !m_objects.Contains(obj))
                return false;
            Remove(obj);
            return true;
        }

        /// <summary>Deletes the object with <paramref name="objectId"/>.</summary>
        public bool Delete(Guid objectId, bool quiet)
        {
            return Delete(FindId(objectId), quiet);
        }

        /// <summary>Replaces the object's geometry with a text dot.</summary>
        public bool Replace(Guid objectId, TextDot dot)
        {
            return ReplaceGeometry(objectId, dot);
        }

        /// <summary>Replaces the object's geometry with a surface.</summary>
        public bool Replace(Guid objectId, Surface surface)
        {
            return ReplaceGeometry(objectId, surface);
        }

        /// <summary>Replaces the object's geometry with a Brep.</summary>
        public bool Replace(Guid objectId, Brep brep)
        {
            return ReplaceGeometry(objectId, brep);
        }

        /// <summary>Gives the object copies of <paramref name="newAttributes"/>.</summary>
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null)
                return false;
            ObjectAttributes old = obj.Attributes.Duplicate();
            obj.Attributes = newAttributes.Duplicate();
            obj.SetCommitted();
            if (!obj.IsSelectable)
                Deselect(obj);
            RhinoDoc.OnModifyObjectAttributes(new RhinoModifyObjectAttributesEventArgs(m_doc, obj, old, obj.Attributes));
            return true;
        }

        /// <summary>
        /// Transforms a copy of the object's geometry. With <paramref name="deleteOriginal"/> the
        /// object is replaced and keeps its id; otherwise a new object is added. Answers the id of
        /// the transformed object, or Guid.Empty. As in Rhino, an object that is locked, hidden, or
        /// on a locked or hidden layer is not transformed.
        /// </summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            if (obj == null || !obj.IsSelectable)
                return Guid.Empty;
            RhinoObject moved;
            Guid id = deleteOriginal ? obj.Id : Guid.NewGuid();
            if (obj is InstanceObject instance)
            {
                moved = new InstanceObject(m_doc, id, instance.InstanceDefinition, xform * instance.InstanceXform, obj.Attributes.Duplicate());
            }
            else
            {
                GeometryBase geometry = obj.Geometry.Duplicate();
                if (!geometry.Transform(xform))
                    return Guid.Empty;
                moved = new RhinoObject(m_doc, id, geometry, obj.Attributes.Duplicate());
            }
            if (deleteOriginal)
                return ReplaceObject(obj, moved) ? id : Guid.Empty;
            return AddObject(moved);
        }

        /// <summary>Selects or deselects the object with <paramref name="objectId"/>.</summary>
        public bool Select(Guid objectId, bool select)
        {
            RhinoObject obj = FindId(objectId);
            if (obj == null)
                return false;
            if (select)
                return SelectObject(obj);
            Deselect(obj);
            return true;
        }

        /// <summary>Deselects every object; answers how many were selected.</summary>
        public int UnselectAll()
        {
            int count = 0;
            foreach (RhinoObject obj in m_objects)
            {
                if (obj.Selected)
                {
                    obj.Selected = false;
                    count++;
                }
            }
            if (count > 0)
                RhinoDoc.OnDeselectAllObjects(new RhinoDeselectAllObjectsEventArgs(m_doc, count));
            return count;
        }

        /// <summary>Shows a hidden object.</summary>
        public bool Show(Guid objectId, bool ignoreLayerMode)
        {
            return SetMode(objectId, ObjectMode.Hidden, ObjectMode.Normal);
        }

        /// <summary>Hides an object.</summary>
        public bool Hide(Guid objectId, bool ignoreLayerMode)
        {
            return SetMode(objectId, null, ObjectMode.Hidden);
        }

        /// <summary>Unlocks a locked object.</summary>
        public bool Unlock(Guid objectId, bool ignoreLayerMode)
        {
            return SetMode(objectId, ObjectMode.Locked, ObjectMode.Normal);
        }

        /// <summary>The live objects that are not hidden, in the order they were added.</summary>
        public IEnumerator<RhinoObject> GetEnumerator()
        {
            return GetObjectList(new ObjectEnumeratorSettings()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal bool SelectObject(RhinoObject obj)
        {
            if (!obj.IsSelectable)
                return false;
            if (!obj.Selected)
            {
                obj.Selected = true;
                RhinoDoc.OnSelectObjects(new RhinoObjectSelectionEventArgs(m_doc, true, new[] { obj }));
            }
            return true;
        }

        internal void Deselect(RhinoObject obj)
        {
            if (!obj.Selected)
                return;
            obj.Selected = false;
            RhinoDoc.OnDeselectObjects(new RhinoObjectSelectionEventArgs(m_doc, false, new[] { obj }));
        }

        private Guid AddObject(RhinoObject obj)
        {
            m_objects.Add(obj);
            m_doc.Modified = true;
            RhinoDoc.OnAddRhinoObject(new RhinoObjectEventArgs(obj));
            return obj.Id;
        }

        private void Remove(RhinoObject obj)
        {
            obj.Selected = false;
            m_objects.Remove(obj);
            obj.IsDeleted = true;
            m_deleted.Add(obj);
            m_doc.Modified = true;
            RhinoDoc.OnDeleteRhinoObject(new RhinoObjectEventArgs(obj));
        }

        private bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
        {
            RhinoObject old = FindId(objectId);
            if (old == null || geometry == null || old is InstanceObject)
                return false;
            return ReplaceObject(old, new RhinoObject(m_doc, objectId, geometry.Duplicate(), old.Attributes.Duplicate()));
        }

        // As in Rhino: the replace event, then the old object's delete event, then the new
        // object's add event. The new object takes the old one's place in the table.
        private bool ReplaceObject(RhinoObject old, RhinoObject replacement)
        {
            int index = m_objects.IndexOf(old);
            if (index < 0)
                return false;
            old.Selected = false;
            m_objects[index] = replacement;
            old.IsDeleted = true;
            m_deleted.Add(old);
            m_doc.Modified = true;
            RhinoDoc.OnReplaceRhinoObject(new RhinoReplaceObjectEventArgs(m_doc, old, replacement));
            RhinoDoc.OnDeleteRhinoObject(new RhinoObjectEventArgs(old));
            RhinoDoc.OnAddRhinoObject(new RhinoObjectEventArgs(replacement));
            return true;
        }

        private bool SetMode(Guid objectId, ObjectMode? from, ObjectMode to)
        {
            RhinoObject obj = FindId(objectId);
            if (obj == null)
                return false;
            ObjectMode mode = obj.Attributes.Mode;
            if (mode == to)
                return true;
            if (from.HasValue && mode != from.Value)
                return false;
            ObjectAttributes attributes = obj.Attributes.Duplicate();
            attributes.Mode = to;
            return ModifyAttributes(obj, attributes, true);
        }

        private static ObjectAttributes CopyOf(ObjectAttributes attributes)
        {
            return attributes != null ? attributes.Duplicate() : new ObjectAttributes();
        }

        private static Regex Wildcard(string pattern, bool caseSensitive)
        {
            string regex = "^" + Regex.Escape(pattern ?? string.Empty).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return new Regex(regex, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        }
    }
}
