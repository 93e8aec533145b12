// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Memory it hands out: every result (a struct and all the blocks hanging off it) is one
// NativeBlock; the caller gives the root pointer back to a Free* / FreePtrMemory entry point,
// which frees the whole block.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace BHCysaVexCryptography
{
    internal sealed unsafe class NativeBlock
    {
        private static readonly Dictionary<nint, NativeBlock> Published = new Dictionary<nint, NativeBlock>();
        private readonly List<nint> _parts = new List<nint>();

        /// <summary>Zeroed memory owned by this block.</summary>
        public nint Alloc(int size)
        {
            var p = (nint)NativeMemory.AllocZeroed((nuint)Math.Max(size, 1));
            _parts.Add(p);
            return p;
        }

        public nint Struct<T>(T value) where T : unmanaged
        {
            var p = Alloc(sizeof(T));
            *(T*)p = value;
            return p;
        }

        public nint Bytes(byte[] data)
        {
            if (data == null) return 0;
            var p = Alloc(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            return p;
        }

        /// <summary>NUL-terminated UTF-8 (how Mono reads CharSet.Auto / Ansi strings); null or "" gives 0.</summary>
        public nint Utf8(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            var bytes = Encoding.UTF8.GetBytes(s);
            var p = Alloc(bytes.Length + 1);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }

        /// <summary>A block of pointers; 0 for an empty list.</summary>
        public nint Pointers(IList<nint> items)
        {
            if (items == null || items.Count == 0) return 0;
            var p = Alloc(items.Count * sizeof(nint));
            for (var i = 0; i < items.Count; i++) ((nint*)p)[i] = items[i];
            return p;
        }

        /// <summary>Hands the block out under its root pointer (the first allocation unless given).</summary>
        public nint Publish(nint root = 0)
        {
            if (root == 0) root = _parts[0];
            lock (Published) Published[root] = this;
            return root;
        }

        /// <summary>Frees the block published under root; an unknown or zero pointer is ignored.</summary>
        public static void Free(nint root)
        {
            if (root == 0) return;
            NativeBlock block;
            lock (Published)
            {
                if (!Published.Remove(root, out block)) return;
            }
            foreach (var p in block._parts) NativeMemory.Free((void*)p);
        }

        /// <summary>Reads a NUL-terminated UTF-8 string the caller passed (GetPtr / GetPtrAnsi under Mono).</summary>
        public static string ReadUtf8(nint p) => p == 0 ? null : Marshal.PtrToStringUTF8(p);

        public static byte[] ReadBytes(nint p, long length)
        {
            if (p == 0 || length <= 0) return null;
            var data = new byte[length];
            Marshal.Copy(p, data, 0, (int)length);
            return data;
        }
    }
}
