/*
 * Wraps a native service object, reached through pointer calls on NativeMethods, behind a managed
 * disposable API. DSCSecureInitHelper owns the native pointer. It allocates and constructs the
 * object when created and rebuilds it in DS4656 if the pointer is null. For calls that take
 * strings, it copies them into ANSI heap memory and frees them after the call. It releases the
 * object through DS5288 and then Delete when disposed or finalized. DSCSecureInit4 holds one
 * helper and forwards each call to it; only DS4656 first turns an IEnumerable into a string array.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Collections;

namespace torneTec.Common.DSSecureInit
{
    internal class DSCSecureInitHelper : IDisposable
    {
        /// <summary>
        /// Native object pointer. It is null if New returned null, and again after release. Every
        /// member except DS4656 passes it to NativeMethods as it is, null included.
        /// </summary>
        unsafe private DSCService99* m_pC;

        /// <summary>
        /// Runs only when Dispose() was never called, since Dispose suppresses finalization. It
        /// frees the native object through FinalizeService.
        /// </summary>
        ~DSCSecureInitHelper()
        {
            Dispose(false);
        }

        unsafe public DSCSecureInitHelper()
        {
            DSCService99* pService = (DSCService99*)NativeMethods.New(4u);
            DSCService99* pC;
            // Stays false only if ConstructService throws. The finally block then deletes the raw
            // allocation, so it is not lost while the exception propagates.
            bool bConstructed = false;
            try
            {
                if (pService != null)
                {
                    pC = NativeMethods.ConstructService(pService);
                }
                else
                {
                    // New returned null, so there is nothing to construct. bConstructed still
                    // becomes true, so Delete is not called on the null pointer.
                    pC = null;
                }
                bConstructed = true;
            }
            finally
            {
                if (!bConstructed)
                {
                    NativeMethods.Delete(pService);
                }
            }
            m_pC = pC;
        }

        /// <summary>
        /// Setting m_pC to null after Delete makes any repeated call a no-op instead of a second
        /// free.
        /// </summary>
        unsafe private void ReleaseService()
        {
            if (m_pC != null)
            {
                DSCService99* pC = m_pC;
                // DS5288 runs on the pointer before Delete, so it is given the object while its
                // memory is still allocated.
                NativeMethods.DS5288(pC);
                NativeMethods.Delete(pC);
                m_pC = null;
            }
        }

        unsafe private void FinalizeService()
        {
            if (m_pC != null)
            {
                DSCService99* pC = m_pC;
                NativeMethods.DS5288(pC);
                NativeMethods.Delete(pC);
                m_pC = null;
            }
        }

        /// <summary>
        /// If the native object is null, for example after Dispose, it is rebuilt with the same
        /// steps as the constructor. The strings are then handed over as a native array of ANSI
        /// copies.
        /// </summary>
        unsafe public void DS4656(string[] initStrings, int iRegnil)
        {
            if (m_pC == null)
            {
                DSCService99* pService = (DSCService99*)NativeMethods.New(4u);
                DSCService99* pC;
                bool bConstructed = false;
                try
                {
                    if (pService != null)
                    {
                        pC = NativeMethods.ConstructService(pService);
                    }
                    else
                    {
                        pC = null;
                    }
                    bConstructed = true;
                }
                finally
                {
                    if (!bConstructed)
                    {
                        NativeMethods.Delete(pService);
                    }
                }
                m_pC = pC;
            }

            sbyte** array;
            uint iNumInitStrings = (uint)initStrings.Length;
            uint uiSize;
            // Each pointer slot takes sizeof(sbyte*) bytes, so 3 strings need 24 bytes on a 64-bit
            // runtime. Above uint.MaxValue / sizeof(sbyte*) entries the product would overflow, so
            // the largest size is requested instead.
            if (iNumInitStrings <= uint.MaxValue / (uint)sizeof(sbyte*))
            {
                uiSize = iNumInitStrings * (uint)sizeof(sbyte*);
            }
            else
            {
                uiSize = uint.MaxValue;
            }
            // With an empty input, uiSize is 0, both loops are skipped, and DS4552 receives a
            // count of 0.
            array = (sbyte**)NativeMethods.New(uiSize);
            int i = 0;
            if (0 < initStrings.Length)
            {
                while (true)
                {
                    // Each string is copied into unmanaged memory. A null entry yields
                    // IntPtr.Zero, so its slot holds a null pointer.
                    IntPtr hGlobalAnsi = Marshal.StringToHGlobalAnsi(initStrings[i]);
                    array[i] = (sbyte*)hGlobalAnsi.ToPointer();
                    ++i;
                    if (i >= initStrings.Length)
                    {
                        break;
                    }
                }
            }
            // The ANSI copies must stay allocated until this call returns, which is why freeing
            // happens only afterwards.
            NativeMethods.DS4552(m_pC, array, initStrings.Length, iRegnil);
            int j = 0;
            if (0 < initStrings.Length)
            {
                while (true)
                {
                    // Frees each copy made above. FreeHGlobal ignores IntPtr.Zero, so null entries
                    // are harmless here.
                    Marshal.FreeHGlobal((IntPtr)array[j]);
                    ++j;
                    if (j >= initStrings.Length)
                    {
                        break;
                    }
                }
            }
            // The pointer array came from NativeMethods.New, so it is returned through
            // NativeMethods.Delete rather than FreeHGlobal.
            NativeMethods.Delete(array);
        }

        unsafe public void DS9835()
        {
            NativeMethods.DS0766(m_pC);
        }
        unsafe public uint DS2679(int Index)
        {
            return NativeMethods.DS9293(m_pC, Index);
        }

        /// <summary>
        /// A value of 0 or less maps to DateTime.MinValue, plus one hour when local rules report
        /// daylight saving for it. Otherwise the value is read as seconds after the 1970-01-01
        /// base, with 3600 added. For example, 60 gives 1 hour 1 minute after that base.
        /// </summary>
        unsafe public DateTime DS3574(int Index)
        {
            long num = NativeMethods.DS7156(m_pC, Index);
            DateTime result;
            if (0L >= num)
            {
                result = DateTime.MinValue;
                if (result.IsDaylightSavingTime())
                {
                    result = result.AddHours(1.0);
                }
            }
            else
            {
                DateTime dateTime = new DateTime(1970, 1, 1);
                result = dateTime.AddSeconds((double)(num + 3600L));
            }

            return result;
        }

        unsafe public uint DS5901()
        {
            return NativeMethods.DS4801(m_pC);
        }

        /// <summary>
        /// Copies the null-terminated sbyte string returned by DS8666. A null pointer gives an
        /// empty string.
        /// </summary>
        unsafe public string DS0133()
        {
            return new string(NativeMethods.DS8666(m_pC));
        }

        unsafe public bool DS0815()
        {
            return NativeMethods.DS6755(m_pC);
        }
        unsafe public int DS1943(int Index)
        {
            return NativeMethods.DS8475(m_pC, Index);
        }

        unsafe public void DS4711(bool bDialog)
        {
            NativeMethods.DS7374(m_pC, bDialog);
        }

        /// <summary>
        /// iNum is passed through as given. Only Parameters.Length sizes the array and drives the
        /// fill and free loops.
        /// </summary>
        unsafe public void DS2958(int lMessage, string[] Parameters, int iNum, int lMain, int lSub, string Name, string Cap, bool bDialog)
        {
            uint iNumParameters = (uint)Parameters.Length;
            sbyte** array;
            uint uiSize;
            // Pointer-array sizing uses the same rule as in DS4656: sizeof(sbyte*) bytes per
            // parameter, with the largest size requested on overflow.
            if (iNumParameters <= uint.MaxValue / (uint)sizeof(sbyte*))
            {
                uiSize = iNumParameters * (uint)sizeof(sbyte*);
            }
            else
            {
                uiSize = uint.MaxValue;
            }
            array = (sbyte**)NativeMethods.New(uiSize);
            int i = 0;
            if (0 < Parameters.Length)
            {
                while (true)
                {
                    IntPtr hGlobalAnsi = Marshal.StringToHGlobalAnsi(Parameters[i]);
                    array[i] = (sbyte*)hGlobalAnsi.ToPointer();
                    ++i;
                    if (i >= Parameters.Length)
                    {
                        break;
                    }
                }
            }
            // Name and Cap are copied the same way as the parameters and are freed only after
            // DS9016 returns.
            IntPtr nameGlobalAnsi = Marshal.StringToHGlobalAnsi(Name);
            sbyte* name = (sbyte*)nameGlobalAnsi.ToPointer();
            IntPtr capGlobalAnsi = Marshal.StringToHGlobalAnsi(Cap);
            sbyte* cap = (sbyte*)capGlobalAnsi.ToPointer();
            NativeMethods.DS9016(m_pC, lMessage, array, iNum, lMain, lSub, name, cap, bDialog);
            int i2 = 0;
            if (0 < Parameters.Length)
            {
                while (true)
                {
                    Marshal.FreeHGlobal((IntPtr)array[i2]);
                    ++i2;
                    if (i2 >= Parameters.Length)
                    {
                        break;
                    }
                }
            }
            Marshal.FreeHGlobal((IntPtr)name);
            Marshal.FreeHGlobal((IntPtr)cap);
            NativeMethods.Delete(array);
        }

        /// <summary>
        /// Both branches end with the same DS5288 and Delete steps and then null the pointer, so a
        /// later Dispose or the finalizer does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        unsafe protected virtual void Dispose(bool bDispose)
        {
            if (bDispose)
            {
                DSCService99* pC = m_pC;
                if (pC != null)
                {
                    NativeMethods.DS5288(pC);
                    NativeMethods.Delete(pC);
                    m_pC = null;
                }
            }
            else
            {
                FinalizeService();
            }
        }

        /// <summary>
        /// Suppressing finalization after the native object is released keeps the finalizer from
        /// running Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Public wrapper that owns exactly one helper, created in the constructor. Any native memory
    /// left behind is freed by the helper's own finalizer.
    /// </summary>
    public class DSCSecureInit4 : IDisposable
    {
        private DSCSecureInitHelper m_pC;

        public DSCSecureInit4()
        {
            m_pC = new DSCSecureInitHelper();
        }

        /// <summary>
        /// Disposes the helper. A second dispose is harmless because the helper has already nulled
        /// its pointer.
        /// </summary>
        private void ReleaseHelper()
        {
            IDisposable disposable = m_pC;
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }

        public void DS4656(IEnumerable Strings, int iRegnil)
        {
            // Copies the sequence into a string array, growing it one element per item. Items must
            // be strings, because each one is stored in a string array.
            IEnumerator enumerator = Strings.GetEnumerator();
            string[] array = new string[0];
            int count = 0;
            if (enumerator.MoveNext())
            {
                while (true)
                {
                    // Grows the array by one slot per item. Three items resize it to lengths 1, 2
                    // and 3, copying the earlier entries each time.
                    Array.Resize(ref array, count + 1);
                    array[count] = (string)enumerator.Current;
                    ++count;
                    if (!enumerator.MoveNext())
                    {
                        break;
                    }
                }
            }
            // The helper rebuilds the native object here if an earlier Dispose released it.
            m_pC.DS4656(array, iRegnil);
        }

        public void DS9835()
        {
            m_pC.DS9835();
        }

        public uint DS2679(int Index)
        {
            return m_pC.DS2679(Index);
        }

        public DateTime DS3574(int Index)
        {
            return m_pC.DS3574(Index);
        }

        public uint DS5901()
        {
            return m_pC.DS5901();
        }

        public string DS0133()
        {
            return m_pC.DS0133();
        }

        public bool DS0815()
        {
            return m_pC.DS0815();
        }

        public int DS1943(int Index)
        {
            return m_pC.DS1943(Index);
        }

        public void DS4711(bool bDialog)
        {
            m_pC.DS4711(bDialog);
        }

        public void DS2958(int lMessage, string[] Parameters, int iNum, int lMain, int lSub, string Name, string Cap, bool bDialog)
        {
            m_pC.DS2958(lMessage, Parameters, iNum, lMain, lSub, Name, Cap, bDialog);
        }

        /// <summary>
        /// This class has no finalizer, so the false branch does nothing here. Native cleanup in
        /// that case relies on the helper's finalizer.
        /// </summary>
        protected virtual void Dispose(bool bDispose)
        {
            if (bDispose)
            {
                IDisposable disposable = m_pC;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
