// The IDE stand-in's start (not Visual Studio): devenv.exe [SOLUTION.sln] opens the solution, loads
// the add-ins registered beside this program, then runs the IDE commands read from standard input.
using System;

namespace VisualStudio
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var ide = Ide.Start(args.Length > 0 ? args[0] : null, AppDomain.CurrentDomain.BaseDirectory, Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                ide.Run(line.Trim());
                ide.WaitUntilIdle();
            }
            ide.Exit();
            return 0;
        }
    }
}
