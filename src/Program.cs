/// <summary>
/// Entry point in place of the Main that the X# compiler generates: runs Start.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        XBPerfXS.Exe.Functions.Start();
    }
}
