/*
 * Wraps a fixed-size UTF-16 char buffer that native code writes a C string into, and turns it back
 * into a managed string. On the way out, the marshaller allocates a native block of Buffer's
 * length. On return, it builds a new instance from that block and copies the chars into it, then
 * Free releases the block.
 */
using System.Linq;
using System.Runtime.InteropServices.Marshalling;

namespace Jallavia.Hardware.Sony;

[NativeMarshalling(typeof(CStringOutParameterMarshaller))]
class CStringOutParameter
{
    public char[] Buffer;
    public int Size;

    public CStringOutParameter(int size = 256)
    {
        Size = size;
        Buffer = new char[Size];
    }

    public override string ToString()
    {
        // Stops at the first '\0'. If there is no terminator, the whole buffer becomes the string,
        // for example all 256 chars of a default instance.
        return new string(Buffer.TakeWhile(c => c != '\0').ToArray());
    }
}

[CustomMarshaller(typeof(CStringOutParameter), MarshalMode.Default, typeof(CStringOutParameterMarshaller))]
static unsafe class CStringOutParameterMarshaller
{
    public static CStringOutParameterUnmanaged ConvertToUnmanaged(CStringOutParameter managed)
    {
        // Only allocates a native block of Buffer.Length chars; nothing from Buffer is copied into
        // it here. size receives that element count, not a byte count.
        return new CStringOutParameterUnmanaged
        {
            buffer = ArrayMarshaller<char, char>.AllocateContainerForUnmanagedElements(managed.Buffer, out int size),
            size = size
        };
    }

    public static CStringOutParameter ConvertToManaged(CStringOutParameterUnmanaged unmanaged)
    {
        // new() first allocates the default 256-char array, which the initializer then replaces
        // with one of unmanaged.size.
        CStringOutParameter res = new()
        {
            Buffer = ArrayMarshaller<char, char>.AllocateContainerForManagedElements(unmanaged.buffer, unmanaged.size),
            Size = unmanaged.size
        };
        ArrayMarshaller<char, char>.GetUnmanagedValuesSource(unmanaged.buffer, unmanaged.size).CopyTo(ArrayMarshaller<char, char>.GetManagedValuesDestination(res.Buffer));
        return res;
    }

    public static void Free(CStringOutParameterUnmanaged unmanaged)
    {
        ArrayMarshaller<char, char>.Free(unmanaged.buffer);
    }

    internal unsafe ref struct CStringOutParameterUnmanaged
    {
        public char* buffer;
        public int size;
    }
}
