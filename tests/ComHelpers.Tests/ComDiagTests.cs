using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ComHelpers;
using Xunit;

namespace ComHelpers.Tests
{
    /// <summary>
    /// ComDiag writes to the console, so every test that reads it stays in this one class, whose
    /// tests xunit runs one at a time.
    /// </summary>
    public class ComDiagTests
    {
        const string IUnknownLine = "{00000000-0000-0000-c000-000000000046} : [0x";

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
            MethodInfo main = Assembly.Load("DumpCOM").EntryPoint;
            string[] lines = capture(() => main.Invoke(null, new object[] { new string[0] }));

            Assert.Equal(2, Array.FindAll(lines, l => l.StartsWith(IUnknownLine) && l.EndsWith("] IUnknown")).Length);
            Assert.Contains("Object doesn't support IServiceProvider interface", lines);
        }

        [Fact]
        public void DumpInterfaces_ZeroPointer_PrintsHeaderAndSeparatorsOnly()
        {
            string[] lines = capture(() => ComDiag.DumpInterfaces(IntPtr.Zero));

            Assert.Equal(new[] { "Dump interfaces for IUnknown 0x00000000", "--", "--" }, lines);
        }
    } // ComDiagTests
} // namespace ComHelpers.Tests
