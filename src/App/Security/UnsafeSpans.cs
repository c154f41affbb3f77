/*
 * Reinterprets a value's memory as elements of another type, as a read-only span or one element
 * reference.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace App.Security;

internal sealed class UnsafeSpans
{
    internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
    {
        // Length counts TTo elements and is not checked.
        return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);
    }

    internal static ref TTo ElementRef<TFrom, TTo>(ref TFrom source, int index)
    {
        return ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref source), index);
    }
}
