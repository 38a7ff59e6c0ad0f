// Stand-in for the bundled program that the launcher starts (outputs\ClipFever-1.x\ClipFever.exe);
// the real program is not part of this project. It prints its folder and arguments, and in check
// mode (--smoke --verify FILE) exits 0 when FILE exists and 1 when it does not.
using System;
using System.IO;

internal static class ClipFever
{
    public static int Main(string[] args)
    {
        Console.WriteLine(AppDomain.CurrentDomain.BaseDirectory + " " + string.Join(" ", args));
        if (args.Length == 3 && args[0] == "--smoke" && args[1] == "--verify")
        {
            return File.Exists(args[2]) ? 0 : 1;
        }

        return 0;
    }
}
