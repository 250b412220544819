// A stand-in for RhinoCommon's object event arguments, written for this project: the members
// BrareLin and its handlers read.
using System;
using System.Collections.Generic;

namespace Rhino.DocObjects
{
    /// <summary>Arguments of the add and delete events.</summary>
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj)
        {
            TheObject = obj;
        }

        /// <summary>The object added or deleted.</summary>
        public RhinoObject TheObject { get; }

        /// <summary>Its id.</summary>
        public Guid ObjectId
        {
            get { return TheObject.Id; }
        }
    }

    /// <summary>Arguments of the replace event.</summary>
    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
        {
            Document = doc;
            OldRhinoObject = oldObject;
            NewRhinoObject = newObject;
        }

        /// <summary>The document.</summary>
        public RhinoDoc Document { get; }

        /// <summary>The id of the replaced object (the new one has the same).</summary>
        public Guid ObjectId
        {
            get { return OldRhinoObject.Id; }
        }

        /// <summary>The object being replaced.</summary>
        public RhinoObject OldRhinoObject { get; }

        /// <summary>The object replacing it.</summary>
        public RhinoObject NewRhinoObject { get; }
    }

    /// <summary>Arguments of the modify-attributes event.</summary>
    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            Document = doc;
            RhinoObject = obj;
            OldAttributes = oldAttributes;
            NewAttributes = newAttributes;
        }

        /// <summary>The document.</summary>
        public RhinoDoc Document { get; }

        /// <summary>The object whose attributes changed.</summary>
        public RhinoObject RhinoObject { get; }

        /// <summary>The attributes before the change.</summary>
        public ObjectAttributes OldAttributes { get; }

        /// <summary>The attributes after the change.</summary>
        public ObjectAttributes NewAttributes { get; }
    }

    /// <summary>Arguments of the select and deselect events.</summary>
    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects)
        {
            Document = doc;
            Selected = selected;
            RhinoObjects = objects;
        }

        /// <summary>The document.</summary>
        public RhinoDoc Document { get; }

        /// <summary>True for a selection, false for a deselection.</summary>
        public bool Selected { get; }

        /// <summary>The objects whose selection changed.</summary>
        public RhinoObject[] RhinoObjects { get; }
    }

    /// <summary>Arguments of the deselect-all event.</summary>
    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
        {
            Document = doc;
            ObjectCount = count;
        }

        /// <summary>The document.</summary>
        public RhinoDoc Document { get; }

        /// <summary>How many objects were deselected.</summary>
        public int ObjectCount { get; }
    }
}
