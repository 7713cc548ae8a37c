using System;
using System.Runtime.InteropServices;

namespace torneTec.Common.DSSecureInit
{
    /// <summary>
    /// The native service object. It is only ever handled through a pointer, so its layout stays
    /// on the native side.
    /// </summary>
    internal struct DSCService99
    {
    }

    /// <summary>
    /// The native heap and the entry points of the native service library DSCService99.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        private const string ServiceLibrary = "DSCService99";

        public static void* New(uint uiSize)
        {
            // The size is widened to IntPtr for AllocHGlobal. The block comes back uninitialised,
            // and the native service object is built in it.
            return Marshal.AllocHGlobal((IntPtr)uiSize).ToPointer();
        }

        public static void Delete(void* p)
        {
            // Only pointers returned by New belong here, each freed once, since both go through
            // the HGlobal heap.
            Marshal.FreeHGlobal((IntPtr)p);
        }

        [DllImport(ServiceLibrary)]
        public static extern DSCService99* ConstructService(DSCService99* pService);

        [DllImport(ServiceLibrary)]
        public static extern void DS5288(DSCService99* pC);

        /// <summary>
        /// initStrings points to iNumInitStrings null-terminated byte strings, so the count must
        /// match the array.
        /// </summary>
        [DllImport(ServiceLibrary)]
        public static extern void DS4552(DSCService99* pC, sbyte** initStrings, int iNumInitStrings, int iRegnil);

        [DllImport(ServiceLibrary)]
        public static extern void DS0766(DSCService99* pC);

        [DllImport(ServiceLibrary)]
        public static extern uint DS9293(DSCService99* pC, int Index);

        [DllImport(ServiceLibrary)]
        public static extern long DS7156(DSCService99* pC, int Index);

        [DllImport(ServiceLibrary)]
        public static extern uint DS4801(DSCService99* pC);

        [DllImport(ServiceLibrary)]
        public static extern sbyte* DS8666(DSCService99* pC);

        /// <summary>
        /// A P/Invoke bool is marshalled as a four-byte BOOL by default, not as one byte.
        /// </summary>
        [DllImport(ServiceLibrary)]
        public static extern bool DS6755(DSCService99* pC);

        [DllImport(ServiceLibrary)]
        public static extern int DS8475(DSCService99* pC, int Index);

        [DllImport(ServiceLibrary)]
        public static extern void DS7374(DSCService99* pC, bool bDialog);

        /// <summary>
        /// iNum is the number of entries in Parameters.
        /// </summary>
        [DllImport(ServiceLibrary)]
        public static extern void DS9016(DSCService99* pC, int lMessage, sbyte** Parameters, int iNum, int lMain, int lSub, sbyte* Name, sbyte* Cap, bool bDialog);
    }
}
