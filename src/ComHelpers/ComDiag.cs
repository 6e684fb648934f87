/*
 * Lists which COM interfaces and services an object answers to, by reading GUIDs from the registry
 * and printing to the console each one the object hands back a pointer for, along with the
 * registry's friendly name. DumpInterfaces and DumpServices each take a raw IUnknown pointer and
 * try every subkey name under HKEY_CLASSES_ROOT\Interface and then \CLSID. DumpServices first
 * tries its own fixed GUID table. DumpTypeInfo asks the object for its class type info and prints
 * the type's name. Every pointer that comes back is released right after it is printed, so the
 * caller keeps ownership of pUnk.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ComHelpers
{
    public class ComDiag
    {
        /// <summary>
        /// Pairs a label with a GUID so that DumpServices can print a readable name for each
        /// service it finds in its fixed probe table.
        /// </summary>
        private struct SID_INFO
        {
            public string name;
            public Guid guid;
            public SID_INFO(string _name, Guid _guid)
            {
                name = _name;
                guid = _guid;
            }
        } // SID_INFO

        /// <summary>
        /// Passing -1 as the member id to GetDocumentation asks for the documentation of the type
        /// itself rather than of one of its members.
        /// </summary>
        const int MEMBERID_NIL = unchecked((int)0xffffffff);

        static Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        static Guid IID_IProvideClassInfo = new Guid("B196B283-BAB4-101A-B69C-00AA00341D07");

        /// <summary>
        /// Tried in order by DumpServices before the registry scan. An entry prints only when the
        /// provider hands back a non-null pointer, so a GUID shared by two entries can print twice.
        /// </summary>
        static SID_INFO[] s_sids = new SID_INFO[] {
				new SID_INFO("_LIBID_ADO", new Guid("00000200-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("CLSID_CoCatalog", new Guid("00000310-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("CLSID_CoConnection", new Guid("00000311-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("CLSID_CoCommand", new Guid("00000312-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("CLSID_CoRecordset", new Guid("00000313-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("CLSID_CoParameter", new Guid("00000316-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("CLSID_CoProperty", new Guid("00000504-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("IID_IADOCatalog", new Guid("00000301-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("IID_IADOCommand", new Guid("00000305-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("IID_IADOConnection", new Guid("00000300-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("IID_IADOError", new Guid("00000500-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("IID_IADOParameter", new Guid("0000050C-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("IID_IADORecordset", new Guid("0000050E-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("SID_SADOCatalog ", new Guid("00000301-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("SID_SADOCommand", new Guid("00000305-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("SID_SADOConnection", new Guid("00000300-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("SID_SADOError", new Guid("00000500-0000-0010-8000-00AA006D2EA4")),
				new SID_INFO("SID_SADORecordset", new Guid("0000050E-0000-0010-8000-00AA006D2EA4"))
			};


        #region DumpInterfaces
        /// <summary>
        /// The header and the two "--" lines are printed even when pUnk is zero. In that case the
        /// registry is not read at all.
        /// </summary>
        public static void DumpInterfaces(IntPtr pUnk)
        {
            dump("Dump interfaces for IUnknown 0x" + toHex(pUnk));

            dump("--");
            if (pUnk != IntPtr.Zero)
            {
                RegistryKey ifaceKey = Registry.ClassesRoot.OpenSubKey("Interface");
                InternalDumpInterfaces(pUnk, ifaceKey);
                ifaceKey.Close();

                RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID");
                InternalDumpInterfaces(pUnk, clsidKey);
                clsidKey.Close();
            }
            dump("--");
        }

        private static void InternalDumpInterfaces(IntPtr pUnk, RegistryKey key)
        {
            string[] names = key.GetSubKeyNames();
            foreach (string name in names)
            {
                try
                {
                    // Subkey names that are not GUIDs make this constructor throw, and the empty
                    // catch below skips that name silently. The same catch also swallows any
                    // registry or interop failure for that one entry.
                    Guid iid = new Guid(name);
                    IntPtr ppv = IntPtr.Zero;
                    // A successful QueryInterface adds a reference to the returned pointer, which
                    // the Release at the end of this block balances. A failed query leaves ppv at
                    // zero, so nothing is printed.
                    Marshal.QueryInterface(pUnk, ref iid, out ppv);
                    if (ppv != IntPtr.Zero)
                    {
                        RegistryKey nameKey = key.OpenSubKey(name);
                        // The empty value name reads the key's default value, which holds the
                        // friendly name. A missing default value becomes an empty string rather
                        // than null in the output.
                        object obj = nameKey.GetValue("");
                        nameKey.Close();
                        string nameValue = (obj == null) ? "" : obj.ToString();
                        dump(name + " : [0x" + toHex(ppv) + "] " + nameValue);
                        Marshal.Release(ppv);
                    }
                }
                catch (Exception)
                {
                }
            }
        } // InternalDumpInterfaces

        #endregion // DumpInterfaces

        #region DumpServices

        public static void DumpServices(IntPtr pUnk)
        {
            dump("Dump Services for IUnknown 0x" + toHex(pUnk));

            dump("--");
            if (pUnk != IntPtr.Zero)
            {
                // The runtime wrapper gives a managed object, and the 'as' cast below queries it
                // for the nested IServiceProvider declaration; a null result means the object does
                // not expose it.
                object obj = Marshal.GetObjectForIUnknown(pUnk);
                IServiceProvider sp = obj as IServiceProvider;
                if (sp != null)
                {
                    foreach (SID_INFO si in s_sids)
                    {
                        IntPtr pservice = IntPtr.Zero;
                        Guid siGuid = si.guid;
                        // The requested interface is always IUnknown, so a service counts as found
                        // whatever interfaces it supports. The HRESULT is ignored, and only a
                        // non-zero pointer decides whether anything is printed.
                        sp.QueryService(ref siGuid, ref IID_IUnknown, out pservice);
                        if (pservice != IntPtr.Zero)
                        {
                            dump(si.guid + " : [0x" + toHex(pservice) + "] " + si.name);
                            Marshal.Release(pservice);
                        }
                    }

                    {
                        RegistryKey ifaceKey = Registry.ClassesRoot.OpenSubKey("Interface");
                        InternalDumpServices(sp, ifaceKey);
                        ifaceKey.Close();

                        RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID");
                        InternalDumpServices(sp, clsidKey);
                        clsidKey.Close();
                    }

                }
                else
                {
                    dump("Object doesn't support IServiceProvider interface");
                }
            }
            dump("--");
        }

        /// <summary>
        /// Mirrors InternalDumpInterfaces, but each subkey GUID is passed to QueryService as a
        /// service id instead of being passed to QueryInterface as an interface id.
        /// </summary>
        private static void InternalDumpServices(IServiceProvider pSvc, RegistryKey key)
        {
            string[] names = key.GetSubKeyNames();
            foreach (string name in names)
            {
                try
                {
                    Guid iid = new Guid(name);
                    IntPtr ppv = IntPtr.Zero;
                    pSvc.QueryService(ref iid, ref IID_IUnknown, out ppv);
                    if (ppv != IntPtr.Zero)
                    {
                        RegistryKey nameKey = key.OpenSubKey(name);
                        object obj = nameKey.GetValue("");
                        nameKey.Close();
                        string nameValue = (obj == null) ? "" : obj.ToString();
                        dump(name + " : [0x" + toHex(ppv) + "] " + nameValue);
                        Marshal.Release(ppv);
                    }
                }
                catch (Exception)
                {
                }
            }
        } // InternalDumpServices

        #endregion // DumpServices

        #region DumpTypeInfo

        public static void DumpTypeInfo(IntPtr pUnk)
        {
            dump("Dump Type Info for IUnknown 0x" + toHex(pUnk));

            dump("--");
            if (pUnk != IntPtr.Zero)
            {
                IntPtr pProvideClassInfo;
                Marshal.QueryInterface(pUnk, ref IID_IProvideClassInfo, out pProvideClassInfo);
                if (pProvideClassInfo != IntPtr.Zero)
                {
                    Object classInfoProvider = Marshal.GetObjectForIUnknown(pProvideClassInfo);
                    // GetClassInfo writes the ITypeInfo pointer at the address it is given.
                    IntPtr ppTI = Marshal.AllocCoTaskMem(IntPtr.Size);
                    // The slot is zeroed first, so if GetClassInfo fails without writing to it,
                    // pTI reads back as zero and nothing is dumped.
                    Marshal.WriteIntPtr(ppTI, IntPtr.Zero);
                    ((IProvideClassInfo)classInfoProvider).GetClassInfo(ppTI);
                    IntPtr pTI = Marshal.ReadIntPtr(ppTI);
                    Marshal.FreeCoTaskMem(ppTI);
                    if (pTI != IntPtr.Zero)
                    {
                        // Only the type's name is printed. The type-info pointer from GetClassInfo
                        // already holds a reference, and the Release after this call drops it.
                        InternalDumpTypeInfo((UCOMITypeInfo)Marshal.GetObjectForIUnknown(pTI));
                        Marshal.Release(pTI);
                    }
                    Marshal.Release(pProvideClassInfo);
                }
            }

            dump("--");
        }

        /// <summary>
        /// Prints only the name part of the documentation for the whole type; the doc string, help
        /// context and help file are read but not used.
        /// </summary>
        private static void InternalDumpTypeInfo(UCOMITypeInfo ti)
        {
            if (ti == null)
            {
                return;
            }

            string pBstrName, pBstrDocString, pBstrHelpFile;
            int pdwHelpContext;
            ti.GetDocumentation(MEMBERID_NIL, out pBstrName, out pBstrDocString, out pdwHelpContext, out pBstrHelpFile);
            dump(pBstrName);

        } // InternalDumpTypeInfo

        #endregion // DumpTypeInfo

        static void dump(string s)
        {
            Console.WriteLine(s);
        }

        /// <summary>
        /// Formats the pointer as at least eight uppercase hex digits. For example, 0x1A2B prints
        /// as 00001A2B, and a 64-bit address wider than eight digits prints at full width.
        /// </summary>
        static string toHex(IntPtr p)
        {
            return string.Format("{0:X8}", p.ToInt64());
        }

        #region COM PInvoke

        /// <summary>
        /// PreserveSig makes the method return the raw HRESULT instead of throwing on failure.
        /// GetClassInfo takes the address of a pointer slot that the caller allocates.
        /// </summary>
        [ComImport()]
        [Guid("B196B283-BAB4-101A-B69C-00AA00341D07")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProvideClassInfo
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.I4)]
            int GetClassInfo(
                IntPtr p);
        } //  interface IProvideClassInfo

        [ComImport()]
        [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        internal interface IServiceProvider
        {
            /// <summary>
            /// With PreserveSig, a failed lookup returns an error HRESULT instead of raising an
            /// exception. That lets the probe loops carry on to the next GUID.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.I4)]
            int QueryService(
                [In] ref Guid guidService,
                [In] ref Guid riid,
                [Out] out IntPtr ppv
                );
        } // IServiceProvider

        #endregion // COM PInvoke
    } // class ComDiag

} // namespace ComHelpers
