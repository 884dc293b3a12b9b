/*
 * Sets the XSharp runtime options and VO dialect, initializes each runtime and library module,
 * then runs the program's init procedure. ShutdownRuntime exits the same modules in the same order
 * and then runs the exit procedure. Start calls InitializeRuntime first and ShutdownRuntime in its
 * finally block.
 */
using System;
using XBPerfXS.Exe;

internal static class Module1
{
    internal static void InitializeRuntime() // Init
    {
        try
        {
            XSharp.RuntimeState.AppModule = typeof(Functions).Module;
            XSharp.RuntimeState.CompilerOptionOVF = true;
            XSharp.RuntimeState.CompilerOptionVO11 = true;
            XSharp.RuntimeState.CompilerOptionVO13 = true;
            XSharp.RuntimeState.CompilerOptionFox2 = false;
            XSharp.RuntimeState.Dialect = XSharp.XSharpDialect.VO;
            XSharp.RT.Functions.__InitModule();
            XSharp.VO.Functions.__InitModule();
            VOConsoleClasses.Functions.__InitModule();
            VOWin32APILibrary.Functions.__InitModule();
            Functions.RunInitProcedure();
        }
        catch (Exception e)
        {
            // Any failure during initialization is rethrown with the original exception kept as
            // the inner exception.
            throw new Exception("Error when executing code in INIT procedure(s)", e);
        }
    }

    internal static void ShutdownRuntime() //Exit
    {
        XSharp.RT.Functions.__ExitModule();
        XSharp.VO.Functions.__ExitModule();
        VOConsoleClasses.Functions.__ExitModule();
        VOWin32APILibrary.Functions.__ExitModule();
        Functions.RunExitProcedure();
    }
}
