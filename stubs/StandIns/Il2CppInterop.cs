// Stand-in for Il2CppInterop.Runtime: the object base, the Il2Cpp array wrappers and class injection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every wrapped engine object; Pointer is zero once the native object is gone.</summary>
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        public IntPtr Pointer { get; private set; }

        /// <summary>
        /// Each wrapper gets an invented unique address, 16 apart, with nothing native behind it;
        /// Il2CppInterop's constructor instead takes the pointer of an existing native object.
        /// </summary>
        public Il2CppObjectBase() { Pointer = new IntPtr(System.Threading.Interlocked.Add(ref _nextPointer, 16)); }

        protected void ClearPointer() => Pointer = IntPtr.Zero;

        /// <summary>The wrapper as T when the object is one, else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Elements live in unmanaged memory behind a header of four pointer-sized fields, as an Il2Cpp
    /// array does, so code may read them from Pointer + IntPtr.Size * 4.
    /// </summary>
    public sealed unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private static readonly int HeaderBytes = IntPtr.Size * 4;
        private readonly int _length;

        public IntPtr Pointer { get; private set; }

        public Il2CppStructArray(long size)
        {
            _length = (int)size;
            long bytes = HeaderBytes + (long)sizeof(T) * _length;
            Pointer = Marshal.AllocHGlobal(new IntPtr(bytes));
            new Span<byte>((void*)Pointer, (int)bytes).Clear();
            ((IntPtr*)Pointer)[3] = new IntPtr(_length);
        }

        public Il2CppStructArray(T[] values) : this(values.Length)
        {
            values.AsSpan().CopyTo(new Span<T>(Data, _length));
        }

        ~Il2CppStructArray()
        {
            if (Pointer != IntPtr.Zero) Marshal.FreeHGlobal(Pointer);
            Pointer = IntPtr.Zero;
        }

        private T* Data => (T*)((byte*)Pointer + HeaderBytes);

        public override int Length => _length;

        public override T this[int index]
        {
            get { if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException(); return Data[index]; }
            set { if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException(); Data[index] = value; }
        }

        public static implicit operator Il2CppStructArray<T>(T[] values) => values == null ? null : new Il2CppStructArray<T>(values);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        /// <summary>
        /// Elements sit in a managed array here, not in native Il2Cpp memory as they do in
        /// Il2CppInterop.
        /// </summary>
        private readonly T[] _items;

        public Il2CppReferenceArray(long size) { _items = new T[size]; }
        public Il2CppReferenceArray(T[] values) { _items = (T[])values.Clone(); }

        public override int Length => _items.Length;

        public override T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));
        /// <summary>
        /// Only records the type in a set; Il2CppInterop builds and registers a native class for
        /// it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(Type type) => Registered.Add(type);
    }
}
