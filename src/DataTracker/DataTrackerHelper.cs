/*
 * Declares the native entry points of the data-collection library and a separate client-signature
 * library, and wraps each in a static method. Every wrapper catches exceptions, writes them to
 * Trace, and returns a neutral result (false, -1, an empty string, or nothing), so callers never
 * see interop failures. String arguments to the collector go through UTF8Marshaler as
 * null-terminated UTF-8 buffers that the marshaler frees after each call. The client signature is
 * read back from a 1024-byte unmanaged buffer that this code allocates and frees itself. Whether
 * the collector must be started before the other calls is decided by the native library, not
 * checked here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace Syromex.DrFone.Common.DataTracker
{
    internal class DataTrackerHelper
    {
        /// <summary>
        /// The library is loaded on first call. If it cannot be found, the loader exception is
        /// caught by the wrapper that made the call.
        /// </summary>
        private const string DataCollectDllName = "data_api.dll";

        /// <summary>
        /// The marshaler is named by its full type name, so renaming or moving UTF8Marshaler breaks
        /// every declaration that uses it.
        /// </summary>
        [DllImport(DataCollectDllName, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 data_init(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String dir,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String brand);
        
        [DllImport(DataCollectDllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void data_stop();

        [DllImport(DataCollectDllName, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 data_base_info(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String trackid,
            Int32 pid,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String pver,
            Int32 tzone,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String ip,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String lang,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String os_name,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String os_ver,
            Int32 os_bit,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String os_lang,
            Int32 install_time,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String psource,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String uid);


        [DllImport(DataCollectDllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void data_event(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String type,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String action,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String label,
            Int32 value);

        /// <summary>
        /// The caller owns the buffer and passes its length. By default a bool parameter is
        /// marshaled as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DataCollectDllName, CallingConvention = CallingConvention.Cdecl)]
        static extern void get_clientsign(
            IntPtr outptr,
            int len,
            bool  original
            );

        /// <summary>
        /// A StringBuilder is passed as a writable buffer sized to its capacity, using the default
        /// ANSI character set of DllImport.
        /// </summary>
        [DllImport("ClientSignWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int CreateClientSign(
            StringBuilder clientSign);

        [DllImport(DataCollectDllName, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 data_base_ext(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String key,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Syromex.DrFone.Common.DataTracker.UTF8Marshaler")]String value);

        public static bool InitDataCollect(string dir, string brand)
        {
            try
            {
                // Returns true only when the native code returns 0, which is DATA_SUCESS. An
                // exception also yields false.
                return data_init(dir, brand) == 0;
            }catch(Exception ex)
            {

                Trace.WriteLine("[data_init] - data_init Exception: " + ex.Message);
                return false;
                
            }
        }

        public static void StopDataCollect()
        {
            try
            {
                data_stop();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[data_stop]---data_stop Exception" + ex.Message);
            }
            
        }

        /// <summary>
        /// Returns the native result code, or -1 when the call throws. -1 is not one of the
        /// DATA_RET values.
        /// </summary>
        public static int InitDataBaseInfo(string trackid, int pid, string pver, int zone, string ip, string lang, string osName, string osVersion, int osBit, string osLanguage, int installTime, string pSource="", string uid = "")
        {
            try
            {
                return data_base_info(trackid, pid, pver, zone, ip, lang, osName, osVersion, osBit, osLanguage, installTime, pSource, uid);
            }catch(Exception ex)
            {
                Trace.WriteLine("[data_base_info]---data_base_info Exception" + ex.Message);
                return -1;
            }
        }

        public static void DataEvent(string type, string action, string label = "", int value = 0)
        {
            try
            {
                data_event(type, action, label, value);
                // Every event also reads the client signature and discards the result. That call
                // catches and logs its own failures.
                GetClientsign();
            }catch(Exception ex)
            {
                Trace.WriteLine("[data_event]---data_event Exception" + ex.Message);
            }
            

        }

        public static string GetClientsign()
        {
            string clientsign = string.Empty;
            IntPtr pStr = IntPtr.Zero;
            try
            {
                // The native side is given 1024 bytes. The bytes are read up to the first zero
                // byte and then decoded as UTF-8.
                int size = 1024;
                pStr = Marshal.AllocHGlobal(size);
                get_clientsign(pStr, size, false);
                List<byte> bytesList = new List<byte>();
                int m = 0;
                while (true)
                {
                    byte one = Marshal.ReadByte(pStr, m);
                    if (one == 0)
                    {
                        break;
                    }
                    bytesList.Add(one);
                    m++;
                }

                  clientsign = Encoding.UTF8.GetString(bytesList.ToArray(), 0, bytesList.Count);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[data_event]---GetClientsign Exception" + ex.Message);
            }
            finally
            {
                // Runs even after an exception, so the buffer is released on every path where
                // allocation succeeded.
                if (pStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pStr); 
            }

            return clientsign;
        }

        public static string GetClientSignWin()
        {
            // The buffer holds 250 characters. If the call throws, whatever the builder holds,
            // possibly an empty string, is returned.
            StringBuilder clientSign = new StringBuilder(250);
            try
            {
                Trace.WriteLine("start CreateClientSign");
                var retcode = CreateClientSign(clientSign);
                // The return code is only logged and does not affect the result.
                Trace.WriteLine(string.Format("CreateClientSign retcode={0} value={1}", retcode, clientSign.ToString()));
                
            }
            catch (Exception ex)
            {
                Trace.WriteLine("CreateClientSign Failed" + ex.Message);
            }

            return clientSign.ToString();
        }


        public static void AddExtraBaseData(string key, string value)
        {
            try
            {
                // The native result code is discarded.
                data_base_ext(key, value);
            }
            catch(Exception ex)
            {
                Trace.WriteLine("[data_base_ext]---data_base_ext Exception" + ex.Message);
            }
        }

    }
}
