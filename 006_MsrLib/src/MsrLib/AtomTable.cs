/*
 * Interns strings as reference-counted integer atoms. AddAtom either bumps the count of an
 * existing string or claims a slot, CopyAtom adds a reference, and DeleteAtom drops one and frees
 * the slot at zero. FindAtom and GetAtomName look up in either direction without touching counts.
 * An atom's value is its slot index plus firstAtom, so value 0 never names a slot and serves as
 * Atom.Null. Every lookup and change runs under one lock, which keeps the dictionary, slot list
 * and free list consistent with each other.
 */
using System;
using System.Collections.Generic;

namespace MsrLib
{
	/// <summary>
	/// Wraps an int so atoms compare and hash by value alone; default(Atom) has value 0 and so
	/// equals Null.
	/// </summary>
	public struct Atom : IEquatable<Atom>
	{
		private readonly Int32 _value;

		public bool IsNull {
			get { return Value == 0; }
		}

		internal int Value { get { return _value; } }

		public override int GetHashCode ()
		{
			return Value;
		}

		public override bool Equals (object obj)
		{
			return obj is Atom ? (((Atom) obj).Value == Value) : false;
		}

		public bool Equals(Atom other)
		{
			return Value == other.Value;
		}

		internal Atom (int v)
		{
			_value = v;
		}

		public static readonly Atom Null = new Atom ();


		public static explicit operator int (Atom a)
		{
			return a.Value;
		}


		public static explicit operator Atom (int v)
		{
			return new Atom (v);
		}


		public static bool operator == (Atom a, Atom b)
		{
			return a.Value == b.Value;
		}


		public static bool operator != (Atom a, Atom b)
		{
			return a.Value != b.Value;
		}


		private static readonly AtomEqualityComparer _equalityComparer = new AtomEqualityComparer ();

		public static IEqualityComparer<Atom> EqualityComparer { get { return _equalityComparer; } }

		private class AtomEqualityComparer : IEqualityComparer<Atom>
		{
			public bool Equals (Atom x, Atom y)
			{
				return x == y;
			}

			public int GetHashCode (Atom obj)
			{
				return obj.GetHashCode ();
			}
		}


		/// <summary>
		/// Formats as a hash sign and the number, for example #5.
		/// </summary>
		public override string ToString ()
		{
			return String.Format ("#{0}", Value);
		}
	}


	public sealed class AtomTable : IAtomTable
	{
		/// <summary>
		/// The free-list stack doubles as the lock object guarding all three collections.
		/// </summary>
		private object SyncRoot { get { return freeList; } }

		/// <summary>
		/// Maps each interned string to its slot index. Its comparer decides which strings share an
		/// atom, so with the default OrdinalIgnoreCase "Card" and "CARD" get the same atom.
		/// </summary>
		private readonly Dictionary<string, int> string2index;
		private List<Entry> atomTable = new List<Entry> ();
		private Stack<int> freeList = new Stack<int> ();

		private readonly int _firstAtom;
		private readonly int _maxAtoms;

		public AtomTable (int firstAtom, int maxAtoms)
			: this (firstAtom, maxAtoms, StringComparer.OrdinalIgnoreCase)
		{
		}

		public AtomTable (int firstAtom, int maxAtoms, IEqualityComparer<string> comparer)
		{
			if (firstAtom < 1)
				throw new ArgumentOutOfRangeException ("firstAtom must be greater than or equal to 1", firstAtom, "firstAtom");

			if (maxAtoms < 1)
				throw new ArgumentOutOfRangeException ("maxAtoms must be at least 1", maxAtoms, "maxAtoms");


			string2index = new Dictionary<string, int> (comparer);
			_firstAtom = firstAtom;
			_maxAtoms = maxAtoms;
		}

		public IEqualityComparer<string> Comparer { get { return string2index.Comparer; } }

		/// <summary>
		/// Reuses the most recently freed slot first; otherwise appends a null slot, or returns -1
		/// once maxAtoms slots exist. Its one caller, AddAtom, holds the lock.
		/// </summary>
		private int GetNextFreeIndex ()
		{
			if (freeList.Count > 0) {
				return freeList.Pop ();
			}


			if (atomTable.Count >= _maxAtoms) {
				// table is full
				return -1;
			}


			// add a new one
			atomTable.Add (null);
			return atomTable.Count - 1;
		}

		public Atom CopyAtom (Atom a)
		{
			lock (SyncRoot) {
				// Converts back to a slot index: with firstAtom 100, atom #105 gives slot 5. Null
				// and atoms below firstAtom give a negative index and are rejected.
				int idx = a.Value - _firstAtom;
				if (idx < 0 || idx >= atomTable.Count) {
					return Atom.Null;
				}

				Entry e = atomTable [idx];
				if (e == null) {
					return Atom.Null;
				}

				e.ReferenceCount++;

				return a;
			}
		}

		public Atom AddAtom (string s)
		{
			if (s == null) throw new ArgumentNullException("s");

			Entry e;

			lock (SyncRoot) {
				int idx;
				bool found = string2index.TryGetValue (s, out idx);
				if (found) {
					e = atomTable [idx];
					e.ReferenceCount++;
				} else {
					idx = GetNextFreeIndex ();
					if (idx < 0) {
						return Atom.Null;
					}

					e = new Entry (new Atom (idx + _firstAtom), s);
					string2index [s] = idx;
					atomTable [idx] = e;

					// give it an initial reference count. though it is not technically
					// referenced by anything, that could change if the table were
					// full and something else wanted to use it
				}
			}

			return e.Atom;
		}

		/// <summary>
		/// Returns the atom without adding a reference and never creates one, so a later DeleteAtom
		/// on the result drops a reference taken elsewhere.
		/// </summary>
		public Atom FindAtom (string s)
		{
			if (s == null)
				return Atom.Null;

			lock (SyncRoot) {
				int idx;
				bool found = string2index.TryGetValue (s, out idx);
				if (found) {
					return new Atom (idx + _firstAtom);
				}
			}

			return Atom.Null;
		}

		public bool DeleteAtom (Atom a)
		{
			if (a.IsNull) {
				return false;
			}

			lock (SyncRoot) {
				int idx = a.Value - _firstAtom;
				if (idx < 0 || idx >= atomTable.Count) {
					return false;
				}

				Entry e = atomTable [idx];
				if (e == null) {
					return false;
				}

				// When the last reference goes, the string is unmapped. A tail slot is removed
				// outright; any other slot is nulled and pushed for reuse, so the values of later
				// atoms stay unchanged.
				if (--e.ReferenceCount == 0) {
					string2index.Remove (e.String);
					if (idx == atomTable.Count - 1) {
						// last one, lop off the tail
						atomTable.RemoveAt (idx);
					} else {
						// add it to the free list and keep the slot
						atomTable [idx] = null;
						freeList.Push (idx);
					}
				}

				return true;
			}
		}

		public string GetAtomName (Atom a)
		{
			if (a.IsNull) {
				return null;
			}

			lock (SyncRoot) {
				int idx = a.Value - _firstAtom;
				if (idx >= 0 && idx < atomTable.Count) {
					Entry e = atomTable[idx];
					if (e != null) {
						return e.String;
					}
				}
			}


			return null;
		}

		private class Entry
		{
			public readonly Atom Atom;
			public readonly string String;
			public Int32 ReferenceCount;

			public Entry (Atom atom, string s)
			{
				Atom = atom;
				String = s;
				ReferenceCount = 1;
			}
		}
	}
}
