using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ComHelpers.Tests
{
    /// <summary>
    /// Builds a native-shaped COM object in unmanaged memory: a pointer to a vtable of
    /// QueryInterface, AddRef, Release and then the given methods (a null leaves its slot empty).
    /// QueryInterface answers IUnknown and the given IIDs with the object itself. Nothing is freed
    /// and every delegate stays referenced, since the runtime may release its wrappers at any time.
    /// </summary>
    static class NativeObject
    {
        delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        delegate int RefCountFn(IntPtr self);

        public static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        static readonly List<Delegate> s_keep = new List<Delegate>();

        public static IntPtr Create(Guid[] iids, params Delegate[] methods)
        {
            IntPtr obj = Marshal.AllocHGlobal(IntPtr.Size);
            QueryInterfaceFn queryInterface = (IntPtr self, ref Guid iid, out IntPtr ppv) =>
            {
                ppv = (iid == IID_IUnknown || Array.IndexOf(iids, iid) >= 0) ? obj : IntPtr.Zero;
                return (ppv == IntPtr.Zero) ? unchecked((int)0x80004002) : 0; // E_NOINTERFACE : S_OK
            };
            RefCountFn refCount = self => 1;

            Delegate[] slots = new Delegate[3 + methods.Length];
            slots[0] = queryInterface;
            slots[1] = refCount;
            slots[2] = refCount;
            methods.CopyTo(slots, 3);

            IntPtr vtbl = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);
            for (int i = 0; i < slots.Length; i++)
            {
                IntPtr fn = (slots[i] == null) ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(slots[i]);
                Marshal.WriteIntPtr(vtbl, i * IntPtr.Size, fn);
            }
            Marshal.WriteIntPtr(obj, vtbl);
            lock (s_keep)
            {
                s_keep.AddRange(slots);
            }
            return obj;
        }
    } // NativeObject
} // namespace ComHelpers.Tests
