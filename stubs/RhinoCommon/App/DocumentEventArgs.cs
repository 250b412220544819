// A stand-in for RhinoCommon's document event arguments, written for this project: only the
// members BrareLin calls.
using System;

namespace Rhino
{
    /// <summary>Arguments of the document-wide events (new, close).</summary>
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc)
        {
            Document = doc;
        }

        /// <summary>The document the event is about.</summary>
        public RhinoDoc Document { get; }
    }

    /// <summary>Arguments of the open events.</summary>
    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName)
            : base(doc)
        {
            FileName = fileName;
        }

        /// <summary>The name of the file being opened.</summary>
        public string FileName { get; }
    }
}
