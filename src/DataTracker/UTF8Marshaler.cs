/*
 * Converts between managed strings and null-terminated UTF-8 in unmanaged memory for P/Invoke
 * parameters. The runtime gets the one shared instance through GetInstance and ignores the cookie.
 * For each outgoing string it calls MarshalManagedToNative, then CleanUpNativeData to free the
 * buffer afterwards. A null string is passed as a zero pointer without allocating anything.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Syromex.DrFone.Common.DataTracker
{
    [Obfuscation]
    public class UTF8Marshaler : ICustomMarshaler
    {
        static UTF8Marshaler instance = new UTF8Marshaler();

        public void CleanUpManagedData(object managedObj)
        {
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public int GetNativeDataSize()
        {
            // -1 is the value that custom marshalers of reference types report instead of a fixed
            // size.
            return -1;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
                return IntPtr.Zero;
            if (!(managedObj is string))
                throw new InvalidOperationException();

            byte[] utf8Bytes = Encoding.UTF8.GetBytes(managedObj as string);
            // One extra byte holds the terminator, so "é", which is two UTF-8 bytes, allocates
            // three.
            IntPtr nativeUtf8Bytes = Marshal.AllocHGlobal(utf8Bytes.Length + 1);

            Marshal.Copy(utf8Bytes, 0, nativeUtf8Bytes, utf8Bytes.Length);
            Marshal.WriteByte(nativeUtf8Bytes, utf8Bytes.Length, 0);
            return nativeUtf8Bytes;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
                return null;

            // Bytes are collected up to the first zero byte and then decoded, so the native string
            // must be terminated.
            List<byte> lb = new List<byte>();
            int readPos = 0;
            while (true)
            {
                byte b = Marshal.ReadByte(pNativeData, readPos);
                if (b == 0)
                    break;

                lb.Add(b);
                readPos++;
            }
            byte[] arr = lb.ToArray();
            return Encoding.UTF8.GetString(arr, 0, lb.Count);
        }

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }
    }
}
