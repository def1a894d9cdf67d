using System;
using System.Runtime.InteropServices;

namespace std {
    // The string that Form2.MarshalString fills: size bytes at ptr, in a block from Module1.@new.
    internal struct AnsiString {
        public unsafe sbyte* ptr;
        public uint size;
    }
}

// The native helpers: allocation, and the std string copies.
internal static partial class Module1
{
    // Blocks come back zeroed.
    public unsafe static void* @new(uint size)
    {
        byte* ptr = (byte*)Marshal.AllocHGlobal((int)size).ToPointer();
        for (uint i = 0u; i < size; i++)
        {
            ptr[i] = 0;
        }
        return ptr;
    }

    public unsafe static void delete(void* ptr)
    {
        Marshal.FreeHGlobal(new IntPtr(ptr));
    }

    public unsafe static void* newarray(uint size)
    {
        return Module1.@new(size);
    }

    public unsafe static void deletearray(void* ptr)
    {
        Module1.delete(ptr);
    }

    // Copies up to count characters of source from pos into the empty buffer: inline while they fit
    // the capacity of 7, else in a separate block whose pointer takes the first word.
    public unsafe static void assign(std.StringBuffer* buffer, std.StringBuffer* source, uint pos, uint count)
    {
        uint num = Math.Min(count, *(uint*)((nint)source + 16) - pos);
        char* src = (8u <= *(uint*)((nint)source + 20)) ? *(char**)source : (char*)source;
        char* dst = (char*)buffer;
        if (7u < num)
        {
            dst = (char*)Module1.@new((num + 1u) * 2u);
            *(char**)buffer = dst;
            *(uint*)((nint)buffer + 20) = num;
        }
        for (uint i = 0u; i < num; i++)
        {
            dst[i] = src[pos + i];
        }
        dst[num] = '\0';
        *(uint*)((nint)buffer + 16) = num;
    }

    // s is freed by the caller right after, so its n bytes are copied.
    public unsafe static void assign(std.AnsiString* os, sbyte* s, uint n)
    {
        os->ptr = (sbyte*)Module1.@new(n);
        Buffer.MemoryCopy(s, os->ptr, n, n);
        os->size = n;
    }
}
