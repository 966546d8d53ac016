// Stand-in for the Windows Script Host object model (IWshRuntimeLibrary), whose COM reference
// does not resolve in this build. It reaches the real WScript.Shell object through COM: WshShell
// creates the class that ProgID WScript.Shell names, and both interfaces are late-bound through
// IDispatch, so each member is looked up by its name. Only the members the Service calls are here.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>The class registered under ProgID WScript.Shell.</summary>
    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
    public class WshShellClass
    {
    }

    /// <summary>WScript.Shell, created with new WshShell().</summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), CoClass(typeof(WshShellClass))]
    public interface WshShell
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut(string PathLink);
    }

    /// <summary>The shortcut object that CreateShortcut returns.</summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }
}
