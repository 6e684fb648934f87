// Stand-in for the Internet Explorer WebBrowser COM class of the interop assembly Interop.SHDocVw
// (made from shdocvw.dll). That COM server exists only on Windows, so this is a plain managed class
// that lets DumpCOM create a browser object and dump what the runtime exposes for it.
namespace SHDocVw
{
    public class WebBrowserClass
    {
    } // WebBrowserClass
} // namespace SHDocVw
