// Stand-in for the Godot engine API (not the engine): Godot.Collections.Array and Dictionary.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

public sealed class Array : IList<Variant>
{
    private readonly List<Variant> _items = new();

    public Array() { }
    public Array(IEnumerable<Variant> collection) => _items.AddRange(collection);

    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public int Resize(int newSize)
    {
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return 0;
    }

    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public override string ToString() => "[" + string.Join(", ", _items) + "]";
}

public sealed class Array<[MustBeVariant] T> : IList<T>
{
    private readonly List<T> _items = new();

    public Array() { }
    public Array(IEnumerable<T> collection) => _items.AddRange(collection);

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static explicit operator Array(Array<T> from) => new(from._items.Select(i => Variant.From(i)));
}

public sealed class Dictionary : IDictionary<Variant, Variant>
{
    /// <summary>
    /// Enumeration follows the .NET Dictionary, whose order is not guaranteed once keys have been
    /// removed. Godot's Dictionary always keeps insertion order.
    /// </summary>
    private readonly Dictionary<Variant, Variant> _items = new();

    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
    public ICollection<Variant> Keys => _items.Keys;
    public ICollection<Variant> Values => _items.Values;
    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public void Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);
    public void Clear() => _items.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => _items.Contains(item);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);
    public bool Remove(Variant key) => _items.Remove(key);
    /// <summary>
    /// Only the key is matched here, so the entry is removed whatever its value is. Godot's
    /// Dictionary removes a pair only when the stored value also equals the given one.
    /// </summary>
    public bool Remove(KeyValuePair<Variant, Variant> item) => _items.Remove(item.Key);
    public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
