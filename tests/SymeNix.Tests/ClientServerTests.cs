/*
 * Starts a server as a separate dotnet process from the host assembly, with alice in its admin
 * list and a one-realm table on disk. It then connects an in-process client as alice to the port
 * the server prints. The test checks, in order, that the client replaces its built-in table with
 * the server's and reads the server's gate value. It then checks that vgr_create is forwarded and
 * answered in chat, and that a vgr_tp typed into the server's console shows up in a report the
 * client asks for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SymeNixHost;
using Xunit;

namespace SymeNix.Tests;

public class ClientServerTests
{
    // Ticks this machine's game while the server process runs in real time.
    static bool Wait(Func<bool> done, int seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 10 ms of wall time and ticks 0.05 s of local game time per pass, so local
        // game time does not follow real time; one last check is made after the deadline.
        while (sw.Elapsed.TotalSeconds < seconds) { if (done()) return true; UnityEngine.UnityHost.Tick(0.05f); Thread.Sleep(10); }
        return done();
    }

    [Fact]
    public void ClientGetsTheServersTableAndGateAndItsAdminCommandsAnswered()
    {
        string server = Harness.Folder("server");
        File.WriteAllText(Path.Combine(server, "adminlist.txt"), "alice\n");
        Directory.CreateDirectory(Path.Combine(server, "w"));
        File.WriteAllText(Path.Combine(server, "w", RealmTable.FileName),
            "{\n  \"format\": 1,\n  \"seeded\": true,\n  \"realms\": [\n    { \"id\": \"testN\", \"cx\": 0, \"cz\": 22528, \"radius\": 3500, \"test_terrain\": true, \"src_x\": 0, \"src_z\": 7200, \"fade\": 600 }\n  ]\n}\n");
        // The host gets world name w, the server folder, server mode and 0; the port actually used
        // is read from the output below.
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(HostWorld).Assembly.Location}\" w \"{server}\" server 0")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using var proc = Process.Start(psi);
        // Stderr is drained and thrown away, so the server cannot stall on a full error pipe.
        proc.ErrorDataReceived += (s, e) => { };
        proc.BeginErrorReadLine();
        try
        {
            string first;
            // Skips output up to the listening line; if the stream ends first, first is null and
            // the assert fails.
            while ((first = proc.StandardOutput.ReadLine()) != null && !first.StartsWith("server listening on port ")) { }
            Assert.NotNull(first);
            // For example, "server listening on port 2456" gives 2456.
            int port = int.Parse(first.Substring("server listening on port ".Length));

            using var client = new HostWorld("w", Harness.Folder("client"), "client", port, "alice");
            // The table: the client starts from the built-in realms and takes the server's.
            Assert.True(Wait(() => RealmTable.Source == "server"));
            // The single realm from the server's file, formatted as id @(cx,cz) r radius.
            Assert.Equal(new[] { "testN @(0,22528) r 3500" }, client.Run("vgr_list"));
            Assert.True(Wait(() => client.Run("vgr_gate").Single().Contains("(server value)")));

            var said = global::Console.instance.m_chatBuffer;
            client.Run("vgr_create Helheim");
            Assert.Contains("sent to the server: vgr_create Helheim", said);
            // Placing entrances gets 120 s, twice the default wait.
            Assert.True(Wait(() => said.Any(s => s.Contains("entrances placed for Helheim")), 120));
            Assert.Contains(said, s => s.StartsWith("vgr_create: 1 realm(s) added"));
            Assert.True(Wait(() => Realms.Find("Helheim") != null));

            // The server's player, once in a far realm, is counted in its far sectors.
            proc.StandardInput.WriteLine("vgr_tp testN");
            proc.StandardInput.WriteLine("vgr_info");
            string line;
            // Reads the server's output until vgr_info shows a far sector, so the report is asked
            // for only after the move.
            while ((line = proc.StandardOutput.ReadLine()) != null && !line.Contains("(far)")) { }
            Diag.Ask("report");
            // Replies is read under its own lock because it is filled outside this loop.
            Assert.True(Wait(() => { lock (Diag.Replies) return Diag.Replies.Any(r => r.StartsWith("report: sector array 2,621,440") && r.Contains("far sectors used 1 holding 1 ZDOs")); }));
        }
        finally
        {
            proc.StandardInput.Close();
            // Kill(true) ends the whole process tree if the server has not exited within 30 s of
            // its input closing.
            if (!proc.WaitForExit(30000)) proc.Kill(true);
        }
    }
}
