// A stand-in for RhinoCommon's Rhino.Collections.RhinoList<T> and Point3dList, written for this
// project: only the members the project calls (Count, the indexer, enumeration), plus the IList<T>
// plumbing those need.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Rhino.Collections
{
    /// <summary>
    /// A growable list.
    /// </summary>
    [Serializable]
    public class RhinoList<T> : IList<T>
    {
        internal List<T> m_items;

        internal RhinoList()
        {
            m_items = new List<T>();
        }

        internal RhinoList(IEnumerable<T> collection)
        {
            m_items = collection != null ? new List<T>(collection) : new List<T>();
        }

        /// <summary>The number of items.</summary>
        public int Count { get { return m_items.Count; } }

        /// <summary>The item at an index.</summary>
        public T this[int index]
        {
            get { return m_items[index]; }
            set { m_items[index] = value; }
        }

        bool ICollection<T>.IsReadOnly { get { return false; } }

        int IList<T>.IndexOf(T item) { return m_items.IndexOf(item); }

        void IList<T>.Insert(int index, T item) { m_items.Insert(index, item); }

        void IList<T>.RemoveAt(int index) { m_items.RemoveAt(index); }

        void ICollection<T>.Add(T item) { m_items.Add(item); }

        void ICollection<T>.Clear() { m_items.Clear(); }

        bool ICollection<T>.Contains(T item) { return m_items.Contains(item); }

        void ICollection<T>.CopyTo(T[] array, int arrayIndex) { m_items.CopyTo(array, arrayIndex); }

        bool ICollection<T>.Remove(T item) { return m_items.Remove(item); }

        /// <summary>Enumerates the items in order.</summary>
        public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return m_items.GetEnumerator(); }
    }

    /// <summary>
    /// A list of points.
    /// </summary>
    [Serializable]
    public class Point3dList : RhinoList<Rhino.Geometry.Point3d>
    {
        internal Point3dList()
        {
        }

        internal Point3dList(IEnumerable<Rhino.Geometry.Point3d> collection)
            : base(collection)
        {
        }
    }
}
