/*
 * The program's start. Finds the game client's process by name and its live-match list, then for
 * each requested page asks the client to refresh the list, waits for it and prints every match
 * found in the client's memory that was not printed before. Ctrl+C ends the wait and the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DotaPlayerSpy
{
    class Program
    {
        static bool stop = false;

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Security <process name> [pages]");
                return 1;
            }
            Process[] processes = Process.GetProcessesByName(args[0]);
            if (processes.Length == 0)
            {
                Console.WriteLine("No process named " + args[0] + " is running.");
                return 1;
            }
            Process process = processes[0];
            LiveGameListManager listManager = LiveGameListManager.FromProcess(process);
            if (listManager == null)
            {
                Console.WriteLine("No live-match list found in " + args[0] + ".");
                return 1;
            }
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop = true; };

            int pages = args.Length > 1 ? int.Parse(args[1]) : 1;
            List<LiveGameManager> printed = new List<LiveGameManager>();
            for (int page = 1; page <= pages && !stop; page++)
            {
                listManager.CurrentPage = page;
                listManager.RequestUpdate();
                listManager.WaitForUpdate(ref stop);
                Console.WriteLine("Page " + page + ":");
                foreach (LiveGameManager game in LiveGameManager.FromProcess(process))
                {
                    if (!printed.Contains(game))
                    {
                        printed.Add(game);
                        Console.WriteLine(game);
                    }
                }
            }
            listManager.Dispose();
            return 0;
        }
    }
}
