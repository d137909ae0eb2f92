/*
 * Stand-in for NPointUpdater.exe, the separate program the NPoint Manager starts (UpdaterExePath)
 * after downloading an update. It only records the arguments it was started with, one line per
 * start, in NPointUpdater.args.log beside itself, and exits.
 */
using System;
using System.IO;

namespace NPointUpdater
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string line = DateTime.Now.ToString("o") + "\t" + string.Join("\t", args) + Environment.NewLine;
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "NPointUpdater.args.log"), line);
        }
    }
}
