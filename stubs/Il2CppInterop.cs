// Replacement for Il2CppInterop's array of IL2CPP objects: a fixed-size managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public class Il2CppReferenceArray<T>
{
    private readonly T[] _items;
    public Il2CppReferenceArray(long size) => _items = new T[size];
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Length => _items.Length;
}
