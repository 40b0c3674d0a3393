using System.Collections;

namespace Collections
{
	/// <summary>
	/// Growable list of objects with Vector-style element methods (index after the element).
	/// Other folders reach it as FileSystem.ObjectList / Asn1Io.ChunkList, ArrayHelpers.ObjectList
	/// and the bare ObjectList of Cryptography.Internal; Runtime2 is this namespace. The elements
	/// live in a shared ArrayList, so a list seen under another of its names is the same list.
	/// </summary>
	internal class ObjectList : IEnumerable
	{
		internal readonly ArrayList items;

		internal ObjectList() { items = new ArrayList(); }

		protected ObjectList(ArrayList shared) { items = shared; }

		public object this[int index] { get { return items[index]; } set { items[index] = value; } }

		public int Count { get { return items.Count; } }

		public int Add(object value) { return items.Add(value); }

		public void Clear() { items.Clear(); }

		public bool Contains(object value) { return items.Contains(value); }

		public int IndexOf(object value) { return items.IndexOf(value); }

		public int IndexOf(object value, int startIndex) { return items.IndexOf(value, startIndex); }

		public void Insert(int index, object value) { items.Insert(index, value); }

		public void Remove(object value) { items.Remove(value); }

		public void RemoveAt(int index) { items.RemoveAt(index); }

		public System.Array ToArray(System.Type type) { return items.ToArray(type); }

		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

		public void Insert(object value, int index) { items.Insert(index, value); }

		public void InsertAt(object value, int index) { items.Insert(index, value); }

		public void SetElementAt(object value, int index) { this[index] = value; }

		public void SetItem(object value, int index) { this[index] = value; }

		public object ItemAt(int index) { return this[index]; }

		public object Get(int index) { return this[index]; }

		public void RemoveElementAt(int index) { RemoveAt(index); }

		public void RemoveItem(object value) { Remove(value); }

		public int Size() { return Count; }

		public bool IsEmpty() { return Count == 0; }

		public void ReplaceAt(object value, int index) { this[index] = value; }

		public void InsertElementAt(object value, int index) { items.Insert(index, value); }

		public object ElementAt(int index) { return this[index]; }

		public int GetCount() { return Count; }

		public bool HasNoItems() { return Count == 0; }

		public void StoreAt(object value, int index) { this[index] = value; }

		public void _J2c(int index) { RemoveAt(index); }
	}

	/// <summary>Last element of a list (Vector.lastElement).</summary>
	internal class CollectionUtil
	{
		internal static object GetLast(ObjectList list) { return list[list.Count - 1]; }

		internal static object Last(ObjectList list) { return GetLast(list); }

		internal static object LastElement(ObjectList list) { return GetLast(list); }

		internal static object _YoA(ObjectList list) { return GetLast(list); }
	}
}

namespace FileSystem
{
	internal class ChunkList : Collections.ObjectList
	{
		internal ChunkList() { }

		internal ChunkList(ArrayList shared) : base(shared) { }

		public static implicit operator ChunkList(ObjectList list) { return list == null ? null : new ChunkList(list.items); }
	}

	/// <summary>Asn1Io.ChunkList under its other name: each converts to the other over the same elements.</summary>
	internal class ObjectList : Collections.ObjectList
	{
		internal ObjectList() { }

		internal ObjectList(int capacity) : base(new ArrayList(capacity)) { }

		internal ObjectList(ArrayList shared) : base(shared) { }

		public static implicit operator ObjectList(ChunkList list) { return list == null ? null : new ObjectList(list.items); }
	}

	internal class ListHelper : Collections.CollectionUtil { }
}

namespace ArrayHelpers
{
	internal class ObjectList : Collections.ObjectList { }
}

// Cryptography.Internal imports its runtime names from _3A.
namespace _3A
{
	internal class ObjectList : Collections.ObjectList { }
}
