// Stand-in for the HelixToolkit renderer (HelixToolkit.SharpDX.Core): only the members RALRAVIK.Viewer calls; nothing is rendered.
using System.Collections;
using SharpDX;

namespace HelixToolkit.SharpDX.Core;

/// <summary>A growable list whose backing array the caller may fill directly.</summary>
public class FastList<T> : IReadOnlyList<T>
{
    T[] items;
    public FastList() : this(0) { }
    public FastList(int capacity) { items = new T[Math.Max(0, capacity)]; }
    public FastList(IEnumerable<T> source) : this(0) { AddRange(source); }

    public int Count { get; private set; }
    public T this[int i]
    {
        get => (uint)i < (uint)Count ? items[i] : throw new ArgumentOutOfRangeException(nameof(i));
        set { if ((uint)i >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(i)); items[i] = value; }
    }

    /// <summary>The backing array; its first <see cref="Count"/> entries are the items.</summary>
    public T[] GetInternalArray() => items;

    /// <summary>Sets <see cref="Count"/>, growing the backing array when needed.</summary>
    public void Resize(int count)
    {
        if (count > items.Length) Array.Resize(ref items, count);
        else if (count < Count) Array.Clear(items, count, Count - count);
        Count = count;
    }

    public void Add(T item)
    {
        if (Count == items.Length) Array.Resize(ref items, Math.Max(4, items.Length * 2));
        items[Count++] = item;
    }
    public void AddRange(IEnumerable<T> source) { foreach (var x in source) Add(x); }
    public void Clear() => Resize(0);
    public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Count; i++) yield return items[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Vector3Collection : FastList<Vector3>
{
    public Vector3Collection() { }
    public Vector3Collection(int capacity) : base(capacity) { }
    public Vector3Collection(IEnumerable<Vector3> items) : base(items) { }
}

public sealed class IntCollection : FastList<int>
{
    public IntCollection() { }
    public IntCollection(int capacity) : base(capacity) { }
    public IntCollection(IEnumerable<int> items) : base(items) { }
}

public sealed class Color4Collection : FastList<Color4>
{
    public Color4Collection() { }
    public Color4Collection(int capacity) : base(capacity) { }
    public Color4Collection(IEnumerable<Color4> items) : base(items) { }
}

public sealed class Vector2Collection : FastList<Vector2>
{
    public Vector2Collection() { }
    public Vector2Collection(int capacity) : base(capacity) { }
    public Vector2Collection(IEnumerable<Vector2> items) : base(items) { }
}
