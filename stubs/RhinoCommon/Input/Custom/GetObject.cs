// A stand-in for RhinoCommon's Rhino.Input.Custom.GetObject, written for this project: only the
// members BrareLin calls. Preselected objects answer the prompt when they fit it, as in Rhino;
// otherwise objects are picked by typing their ids, ended by Enter (or by reaching the maximum).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    /// <summary>Decides whether an object may be picked.</summary>
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    /// <summary>Asks for one or more document objects.</summary>
    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> m_picked = new List<ObjRef>();
        private bool m_preSelect = true;
        private bool m_ignoreUnacceptablePreselected = true;
        private GetObjectGeometryFilter m_customFilter;

        /// <summary>The kinds of objects accepted; None accepts all.</summary>
        public ObjectType GeometryFilter { get; set; } = ObjectType.None;

        /// <summary>Whether parts of objects may be picked (the stand-in picks whole objects).</summary>
        public bool SubObjectSelect { get; set; } = true;

        /// <summary>Whether picking one object of a group picks the group.</summary>
        public bool GroupSelect { get; set; }

        /// <summary>Whether the selection is cleared before objects are picked at the prompt.</summary>
        public bool DeselectAllBeforePostSelect { get; set; } = true;

        /// <summary>How many objects the last Get got.</summary>
        public int ObjectCount
        {
            get { return m_picked.Count; }
        }

        /// <summary>Whether objects selected before the prompt answer it.</summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
            m_preSelect = enable;
            m_ignoreUnacceptablePreselected = ignoreUnacceptablePreselectedObjects;
        }

        /// <summary>Adds a test every picked object must pass.</summary>
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter)
        {
            m_customFilter = filter;
        }

        /// <summary>Asks for one object.</summary>
        public GetResult Get()
        {
            return GetMultiple(1, 1);
        }

        /// <summary>Asks for at least <paramref name="minimumNumber"/> and at most <paramref name="maximumNumber"/> objects (0: no limit).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            m_picked.Clear();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return SetResult(GetResult.Cancel);
            int least = Math.Max(1, minimumNumber);

            if (m_preSelect)
            {
                var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
                var fit = selected.Where(Accepts).ToList();
                if (fit.Count > 0 && (fit.Count == selected.Count || m_ignoreUnacceptablePreselected) &&
                    fit.Count >= least && (maximumNumber <= 0 || fit.Count <= maximumNumber))
                {
                    m_picked.AddRange(fit.Select(o => new ObjRef(o)));
                    return SetResult(GetResult.Object);
                }
            }

            if (DeselectAllBeforePostSelect)
                doc.Objects.UnselectAll();
            var picks = new List<RhinoObject>();
            GetResult result = ReadInput(token =>
            {
                if (token.Quoted || !Guid.TryParse(token.Text, out Guid id))
                    return null;
                RhinoObject obj = doc.Objects.FindId(id);
                if (obj == null || !Accepts(obj))
                {
                    RhinoApp.WriteLine("Object " + token.Text + " cannot be picked here.");
                    return GetResult.NoResult;
                }
                if (!picks.Contains(obj))
                {
                    picks.Add(obj);
                    doc.Objects.SelectObject(obj);
                }
                return maximumNumber > 0 && picks.Count >= maximumNumber ? GetResult.Object : GetResult.NoResult;
            }, () =>
            {
                if (picks.Count >= least)
                    return GetResult.Object;
                return picks.Count == 0 && AcceptsNothing ? GetResult.Nothing : GetResult.Cancel;
            });

            if (result == GetResult.Object)
            {
                m_picked.AddRange(picks.Select(o => new ObjRef(o)));
                Rhino.Commands.Command.NotePostSelected(picks.Select(o => o.Id));
            }
            else if (result != GetResult.Option)
                foreach (RhinoObject obj in picks)
                    doc.Objects.Deselect(obj);
            return result;
        }

        /// <summary>The object picked at <paramref name="index"/>.</summary>
        public ObjRef Object(int index)
        {
            return m_picked[index];
        }

        /// <summary>All objects picked.</summary>
        public ObjRef[] Objects()
        {
            return m_picked.ToArray();
        }

        private bool Accepts(RhinoObject obj)
        {
            if (obj == null || !obj.IsSelectable || !TypeAccepted(obj.ObjectType))
                return false;
            return m_customFilter == null || m_customFilter(obj, obj.Geometry, ComponentIndex.Unset);
        }

        // As in Rhino, a Brep filter also takes surfaces and extrusions, and a surface or
        // polysurface filter takes Breps and extrusions.
        private bool TypeAccepted(ObjectType type)
        {
            ObjectType filter = GeometryFilter;
            if (filter == ObjectType.None || filter == ObjectType.AnyObject || (type & filter) != 0)
                return true;
            const ObjectType solids = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter;
            if (type == ObjectType.Extrusion || type == ObjectType.Brep)
                return (filter & solids) != 0;
            if (type == ObjectType.Surface)
                return (filter & ObjectType.Brep) != 0;
            return false;
        }
    }
}
