/*
 * Starts the stand-in game client (stubs/gameclient) on a file of test matches and points the
 * kernel32 stand-in at it, for the tests that read a process. One client serves the whole run.
 */
using System;
using System.Diagnostics;
using System.IO;
using ProcessMemoryReaderLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotaPlayerSpy.Tests
{
    public class StandInClient : IDisposable
    {
        // Where the stand-in client keeps its list, its records and its globals.
        public const int List = 0x30005800;
        public const int Records = 0x20000000;
        public const int GlobalList = 0x41000000;
        public const int GlobalGlobals = 0x41100000;

        // Page 1: each mode's header. Page 2: an unknown mode (7), a player with an invalid
        // SteamID before a valid one, and page 1's All Pick match again.
        public const string Matches =
            "2 76561198000000001:1:Alpha 76561198000000002:2:Bravo\n" +
            "1 76561198000000011:1:Echo\n" +
            "3 76561198000000021:2:Golf\n" +
            "4 76561198000000031:1:India\n" +
            "5 76561198000000041:1:Kilo\n" +
            "6 76561198000000051:2:Mike\n" +
            "7 76561198000000061:1:Oscar\n" +
            "1 76561198000000071:1:Romeo 0x0110000200000001:2:Invalid 76561198000000073:2:Tango\n" +
            "2 76561198000000001:1:Alpha 76561198000000002:2:Bravo\n";

        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public Process Process { get; private set; }
        string matchesFile = Path.GetTempFileName();

        public StandInClient()
        {
            File.WriteAllText(matchesFile, Matches);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Folder, "gameclient"), matchesFile);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process = Process.Start(start);
            Assert.Equal("ready", Process.StandardOutput.ReadLine());
            Environment.SetEnvironmentVariable("KERNEL32_PROCESS_ID", Process.Id.ToString());
        }

        /// <summary>
        /// Asks the client for a page through the list and waits for it, as the program does.
        /// </summary>
        public void ShowPage(int page)
        {
            LiveGameListManager list = new LiveGameListManager(Editor(), List);
            list.CurrentPage = page;
            list.RequestUpdate();
            list.WaitForUpdate();
        }

        public ProcessMemoryEditor Editor()
        {
            ProcessMemoryEditor editor = new ProcessMemoryEditor();
            editor.Process = Process;
            return editor;
        }

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit();
            File.Delete(matchesFile);
        }
    }

    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<StandInClient>
    {
    }
}
