// Stand-in for Il2CppInterop, which wraps the game's IL2CPP arrays for managed code:
// here the wrapper holds a plain managed array.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        internal readonly T[] Items;

        internal Il2CppArrayBase(T[] items)
        {
            Items = items;
        }

        public int Length => Items.Length;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(int length) : base(new T[length])
        {
        }

        /// <summary>
        /// Keeps the given array; Il2CppInterop copies it into IL2CPP memory.
        /// </summary>
        public Il2CppStructArray(T[] items) : base(items)
        {
        }
    }
}
