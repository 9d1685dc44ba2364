/*
 * Converts between a structure and its bytes by way of an unmanaged buffer, so sizes and field
 * positions follow the Marshal layout, not the managed one.
 */
using System;
using System.Runtime.InteropServices;

namespace LorroviaTool
{
    /// <summary>
    /// 结构体与字节数组的转换(Marshal布局)
    /// </summary>
    public static class JConvertTool
    {
        public static byte[] StructToBytes(object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            byte[] bytes = new byte[size];
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                // false because the newly allocated buffer holds no earlier structure whose
                // references would need freeing.
                Marshal.StructureToPtr(structObj, p, false);
                Marshal.Copy(p, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
            return bytes;
        }

        public static object BytesToStruct(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            // Short or null input gives null; longer input is read from its first size bytes only.
            if (bytes == null || bytes.Length < size)
            {
                return null;
            }
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(bytes, 0, p, size);
                return Marshal.PtrToStructure(p, type);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }
    }
}
