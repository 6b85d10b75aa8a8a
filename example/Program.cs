using System;

namespace BugReporter.Example
{
    /// <summary>
    /// Does the host program's part: creates the Reporter, hands it one report from the command line
    /// and prints what Report returns.
    /// Usage: Example.exe [--unattended] [--title T] [--error E] [--version V] [--machine M]
    ///        [--message LINE]... [--callstack C] [--file PATH]... [--screenshot PATH]
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            IReporter reporter = new Reporter();
            reporter.Init(Array.IndexOf(args, "--unattended") >= 0);

            for (int i = 0; i + 1 < args.Length; ++i)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--title": reporter.AddTitle(value); break;
                    case "--error": reporter.AddError(value); break;
                    case "--version": reporter.AddVersion(value); break;
                    case "--machine": reporter.AddMachine(value); break;
                    case "--message": reporter.AddMessage(value); break;
                    case "--callstack": reporter.AddCallstack(value); break;
                    case "--file": reporter.AddFile(value); break;
                    case "--screenshot": reporter.AddScreenShot(value); break;
                    default: continue;
                }
                ++i;
            }

            Console.WriteLine(reporter.Report());
        }
    }
}
