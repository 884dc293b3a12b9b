// Stand-in for the X# runtime libraries XSharp.VO, VOConsoleClasses and VOWin32APILibrary. These
// libraries hold no state in the stand-in, so their module init and exit do nothing.
namespace XSharp.VO
{
    public static class Functions
    {
        public static void __InitModule() { }
        public static void __ExitModule() { }
    }
}

namespace VOConsoleClasses
{
    public static class Functions
    {
        public static void __InitModule() { }
        public static void __ExitModule() { }
    }
}

namespace VOWin32APILibrary
{
    public static class Functions
    {
        public static void __InitModule() { }
        public static void __ExitModule() { }
    }
}

namespace VO
{
    /// <summary>Console window class; writes to standard output.</summary>
    public class Console
    {
        public Console(bool newConsole) { }

        public void WriteLine(string text) => System.Console.WriteLine(text);
    }
}
