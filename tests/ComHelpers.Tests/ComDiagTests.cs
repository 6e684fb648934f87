/*
 * Checks ComDiag's console output line by line. Each call runs inside capture, which swaps
 * Console.Out for a StringWriter and splits what was written into non-empty lines. The tests
 * either run DumpCOM's entry point through reflection or hand ComDiag an IUnknown pointer. Some of
 * those pointers are built by NativeObject, whose delegate vtable slots stand in for QueryService,
 * GetClassInfo and GetDocumentation. The expected lines are a header with the pointer in hex, "--"
 * separators and one line per found GUID.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace ComHelpers.Tests
{
    /// <summary>
    /// ComDiag writes to the console, so every test that reads it stays in this one class, whose
    /// tests xunit runs one at a time.
    /// </summary>
    public class ComDiagTests
    {
        /// <summary>
        /// Start of a line for the IUnknown IID: braced, lower-case, then a bracketed hex value.
        /// </summary>
        const string IUnknownLine = "{00000000-0000-0000-c000-000000000046} : [0x";

        /// <summary>
        /// Console.Out is restored in finally, so a throwing action still leaves later output going
        /// to the real console; RemoveEmptyEntries means expected arrays list only non-blank lines.
        /// </summary>
        static string[] capture(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return sw.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void Program_DumpsBothObjectsAndTheBrowsersServices()
        {
            // The static entry point is invoked with a null target and an empty argument array.
            MethodInfo main = Assembly.Load("DumpCOM").EntryPoint;
            string[] lines = capture(() => main.Invoke(null, new object[] { new string[0] }));

            // Each of the two dumped objects yields exactly one IUnknown line.
            Assert.Equal(2, Array.FindAll(lines, l => l.StartsWith(IUnknownLine) && l.EndsWith("] IUnknown")).Length);
            Assert.Contains("Object doesn't support IServiceProvider interface", lines);
        }

        [Fact]
        public void DumpInterfaces_ZeroPointer_PrintsHeaderAndSeparatorsOnly()
        {
            string[] lines = capture(() => ComDiag.DumpInterfaces(IntPtr.Zero));

            // A zero pointer prints only the header, with the pointer as eight hex digits, and the
            // two separators.
            Assert.Equal(new[] { "Dump interfaces for IUnknown 0x00000000", "--", "--" }, lines);
        }

        delegate int QueryServiceFn(IntPtr self, ref Guid sid, ref Guid riid, out IntPtr ppv);

        [Fact]
        public void DumpServices_ListsOnlyTheServicesGivenForIUnknown()
        {
            Guid[] services = { new Guid("00000300-0000-0010-8000-00AA006D2EA4"), new Guid("8856F961-340A-11D0-A96B-00C04FD705A2") };
            IntPtr pUnk = IntPtr.Zero;
            // The fake QueryService hands back pUnk only for IUnknown of one of the two listed
            // SIDs, otherwise E_NOINTERFACE and a null pointer; it reads pUnk when called, so it
            // sees the value assigned below.
            QueryServiceFn queryService = (IntPtr self, ref Guid sid, ref Guid riid, out IntPtr ppv) =>
            {
                ppv = (riid == NativeObject.IID_IUnknown && Array.IndexOf(services, sid) >= 0) ? pUnk : IntPtr.Zero;
                return (ppv == IntPtr.Zero) ? unchecked((int)0x80004002) : 0;
            };
            // The IServiceProvider IID is answered by QueryInterface, and the first method slot
            // after IUnknown's three is QueryService.
            pUnk = NativeObject.Create(new[] { new Guid("6D5140C1-7436-11CE-8034-00AA006009FA") }, queryService);

            string[] lines = capture(() => ComDiag.DumpServices(pUnk));

            // Header, separator, three service lines, separator: the first GUID matches two names,
            // giving two lines for one SID.
            Assert.Equal(6, lines.Length);
            Assert.StartsWith("00000300-0000-0010-8000-00aa006d2ea4 : [0x", lines[2]);
            Assert.EndsWith("] IID_IADOConnection", lines[2]);
            Assert.EndsWith("] SID_SADOConnection", lines[3]);
            Assert.StartsWith("{8856f961-340a-11d0-a96b-00c04fd705a2} : [0x", lines[4]);
            Assert.EndsWith("] Microsoft Web Browser", lines[4]);
        }

        delegate int GetClassInfoFn(IntPtr self, IntPtr ppTI);
        delegate int GetDocumentationFn(IntPtr self, int memid, IntPtr pName, IntPtr pDoc, IntPtr pContext, IntPtr pHelpFile);

        [Fact]
        public void DumpTypeInfo_PrintsTheClassNameFromItsTypeInfo()
        {
            // Writes a BSTR name through pName and zeros the other outputs, which is what ComDiag
            // prints.
            GetDocumentationFn getDocumentation = (self, memid, pName, pDoc, pContext, pHelpFile) =>
            {
                Marshal.WriteIntPtr(pName, Marshal.StringToBSTR("WebBrowser"));
                Marshal.WriteIntPtr(pDoc, IntPtr.Zero);
                Marshal.WriteInt32(pContext, 0);
                Marshal.WriteIntPtr(pHelpFile, IntPtr.Zero);
                return 0;
            };
            // GetDocumentation is ITypeInfo's slot 12, after the nine methods before it.
            IntPtr pTI = NativeObject.Create(new[] { new Guid("00020401-0000-0000-C000-000000000046") },
                null, null, null, null, null, null, null, null, null, getDocumentation);
            // Slot 3 of the IProvideClassInfo object returns the fake ITypeInfo.
            GetClassInfoFn getClassInfo = (self, ppTI) =>
            {
                Marshal.WriteIntPtr(ppTI, pTI);
                return 0;
            };
            IntPtr pUnk = NativeObject.Create(new[] { new Guid("B196B283-BAB4-101A-B69C-00AA00341D07") }, getClassInfo);

            string[] lines = capture(() => ComDiag.DumpTypeInfo(pUnk));

            Assert.Equal(new[] { "Dump Type Info for IUnknown 0x" + pUnk.ToInt64().ToString("X8"), "--", "WebBrowser", "--" }, lines);
        }

        [Fact]
        public void DumpTypeInfo_WithoutIProvideClassInfo_PrintsHeaderAndSeparatorsOnly()
        {
            IntPtr pUnk = Marshal.GetIUnknownForObject(new object());

            string[] lines = capture(() => ComDiag.DumpTypeInfo(pUnk));
            // Balances the reference GetIUnknownForObject added; afterwards pUnk is only used as a
            // number in the expected header.
            Marshal.Release(pUnk);

            Assert.Equal(new[] { "Dump Type Info for IUnknown 0x" + pUnk.ToInt64().ToString("X8"), "--", "--" }, lines);
        }
    } // ComDiagTests
} // namespace ComHelpers.Tests
