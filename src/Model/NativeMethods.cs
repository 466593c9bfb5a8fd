/*
 * Declares three entry points of a native engine library. All of them use the Cdecl calling
 * convention, so the caller clears the stack after each call.
 */
using System;
using System.Runtime.InteropServices;

namespace ObriNor.Model
{
    class NativeMethods
    {
      
        /// <summary>
        /// The native side returns a SAFEARRAY of unsigned bytes, which the marshaller turns into a
        /// managed byte array.
        /// </summary>
        [DllImport("gartatix.engine.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        public static extern byte[] ConvertData( string filename,
                                                 string nextFile,
                                                 char level,
                                                 long equinox);

        [DllImport("gartatix.engine.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetParameters(double shift, double scale, int loadMax, int loadScaling);

        [DllImport("gartatix.engine.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int DetermineIdentifier(String folder);
  
    }
}
