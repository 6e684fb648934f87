/*
 * Runs the diagnostics twice: first on a plain managed object's COM wrapper (interfaces only),
 * then on a WebBrowser COM object (interfaces and services).
 */
using System;
using System.Runtime.InteropServices;
using SHDocVw;
using ComHelpers;

namespace Dralalin.Samples.Interop.DumpCOM
{
    class CMain
    {
        [STAThread]
        static void Main(string[] args)
        {
            object obj = new object();
            IntPtr pUnk = Marshal.GetIUnknownForObject(obj);
            ComDiag.DumpInterfaces(pUnk);
            // GetIUnknownForObject adds a reference, and this Release balances it.
            Marshal.Release(pUnk);

            WebBrowserClass wb = new WebBrowserClass();
            pUnk = Marshal.GetIUnknownForObject(wb);
            ComDiag.DumpInterfaces(pUnk);
            ComDiag.DumpServices(pUnk);
            Marshal.Release(pUnk);
        }
    }
}
