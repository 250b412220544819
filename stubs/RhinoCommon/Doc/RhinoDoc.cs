// A stand-in for RhinoCommon's Rhino.RhinoDoc, written for this project: the members BrareLin
// calls, plus the host's part (make a new document, open one, close it), which fires the
// document events Rhino fires. The document lives in memory.
using System;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    /// <summary>A model: objects, layers, block definitions, user text, views and settings.</summary>
    public sealed class RhinoDoc
    {
        private uint m_undoRecord;
        private uint m_nextUndoRecord = 1;

        private RhinoDoc(string name)
        {
            Name = name;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Strings = new StringTable(this);
            Views = new ViewTable(this);
            Layers.Add(new Layer { Name = "Default" });
            Modified = false;
        }

        /// <summary>Raised after an object is added (also for the new object of a replace).</summary>
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;

        /// <summary>Raised after an object is deleted (also for the old object of a replace).</summary>
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;

        /// <summary>Raised when an object's geometry is replaced, before its delete and add events.</summary>
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;

        /// <summary>Raised after an object's attributes change.</summary>
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;

        /// <summary>Raised when the block definition table changes.</summary>
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;

        /// <summary>Raised when objects are selected.</summary>
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;

        /// <summary>Raised when objects are deselected one by one.</summary>
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;

        /// <summary>Raised when all objects are deselected at once.</summary>
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;

        /// <summary>Raised before a file is read into a new document.</summary>
        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;

        /// <summary>Raised after a file was read.</summary>
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        /// <summary>Raised when a document closes.</summary>
        public static event EventHandler<DocumentEventArgs> CloseDocument;

        /// <summary>Raised when a new, empty document was made.</summary>
        public static event EventHandler<DocumentEventArgs> NewDocument;

        /// <summary>The document commands and panels work on.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>
        /// Host: closes the active document (CloseDocument), makes a new empty one with a
        /// "Default" layer, makes it active and raises NewDocument.
        /// </summary>
        public static RhinoDoc New()
        {
            CloseActive();
            var doc = new RhinoDoc("Untitled");
            ActiveDoc = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        /// <summary>
        /// Host: opens a document as Rhino does with a file: closes the active document, raises
        /// BeginOpenDocument, makes the new document active, lets <paramref name="load"/> fill it
        /// (the reading of the file), marks it unmodified and raises EndOpenDocument.
        /// </summary>
        public static RhinoDoc Open(string fileName, Action<RhinoDoc> load)
        {
            CloseActive();
            var doc = new RhinoDoc(System.IO.Path.GetFileNameWithoutExtension(fileName ?? "Untitled"));
            BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, fileName));
            ActiveDoc = doc;
            load?.Invoke(doc);
            doc.Modified = false;
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, fileName));
            return doc;
        }

        /// <summary>Host: closes the active document (CloseDocument); afterwards there is none.</summary>
        public static void CloseActive()
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null)
                return;
            CloseDocument?.Invoke(null, new DocumentEventArgs(doc));
            ActiveDoc = null;
        }

        /// <summary>The document's name.</summary>
        public string Name { get; }

        /// <summary>The objects.</summary>
        public ObjectTable Objects { get; }

        /// <summary>The layers.</summary>
        public LayerTable Layers { get; }

        /// <summary>The block definitions.</summary>
        public InstanceDefinitionTable InstanceDefinitions { get; }

        /// <summary>The document user text.</summary>
        public StringTable Strings { get; }

        /// <summary>The views.</summary>
        public ViewTable Views { get; }

        /// <summary>The absolute tolerance in model units (default 0.001).</summary>
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        /// <summary>The model's length unit (default millimetres).</summary>
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        /// <summary>Whether annotations in model space are scaled.</summary>
        public bool ModelSpaceAnnotationScalingEnabled { get; set; } = true;

        /// <summary>True when the document has changes not saved.</summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Opens an undo record; answers its serial number, or 0 when one is already open or a
        /// command is running (a command records its own undo).
        /// </summary>
        public uint BeginUndoRecord(string description)
        {
            if (m_undoRecord != 0 || Rhino.Commands.Command.InCommand())
                return 0;
            m_undoRecord = m_nextUndoRecord++;
            return m_undoRecord;
        }

        /// <summary>Closes the undo record <paramref name="undoRecordSerialNumber"/>; false when it is not the open one.</summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != m_undoRecord)
                return false;
            m_undoRecord = 0;
            return true;
        }

        internal static void OnAddRhinoObject(RhinoObjectEventArgs e)
        {
            AddRhinoObject?.Invoke(e.TheObject.Document, e);
        }

        internal static void OnDeleteRhinoObject(RhinoObjectEventArgs e)
        {
            DeleteRhinoObject?.Invoke(e.TheObject.Document, e);
        }

        internal static void OnReplaceRhinoObject(RhinoReplaceObjectEventArgs e)
        {
            ReplaceRhinoObject?.Invoke(e.Document, e);
        }

        internal static void OnModifyObjectAttributes(RhinoModifyObjectAttributesEventArgs e)
        {
            e.Document.Modified = true;
            ModifyObjectAttributes?.Invoke(e.Document, e);
        }

        internal static void OnInstanceDefinitionTableEvent(InstanceDefinitionTableEventArgs e)
        {
            InstanceDefinitionTableEvent?.Invoke(e.Document, e);
        }

        internal static void OnSelectObjects(RhinoObjectSelectionEventArgs e)
        {
            SelectObjects?.Invoke(e.Document, e);
        }

        internal static void OnDeselectObjects(RhinoObjectSelectionEventArgs e)
        {
            DeselectObjects?.Invoke(e.Document, e);
        }

        internal static void OnDeselectAllObjects(RhinoDeselectAllObjectsEventArgs e)
        {
            DeselectAllObjects?.Invoke(e.Document, e);
        }
    }
}
