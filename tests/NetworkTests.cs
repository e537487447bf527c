/*
 * Tests the mod between a dedicated server, run from the example in a separate dotnet process, and
 * this process joined to it as a client. Server picks a free loopback port, writes the admin list
 * and any prepared files, and starts the process with that port and data folder. It then gathers
 * every output line under a lock and waits for the listening line. Until checks a condition again
 * and again, advancing frames only while a world is open, and fails with the server's whole output
 * once Patience runs out. Join starts a client world on the server's port and returns only once
 * the server peer is ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ServerSync;
using UnityEngine;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>
    /// A dedicated server in a process of its own (the example, its console fed from here) and this
    /// process a client of it over TCP on 127.0.0.1. Waits are for what shows up, within a time limit.
    /// </summary>
    public class NetworkTests
    {
        // The server's adminlist.txt names this id; the other is nobody's admin.
        private const long Admin = 7, Visitor = 8;
        /// <summary>
        /// Every wait in Until is bounded by this; once it has passed, the test fails.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        /// <summary>The example as a dedicated server, listening on a free port.</summary>
        private sealed class Server : IDisposable
        {
            internal readonly string Data;
            internal readonly int Port;
            private readonly Process _process;
            /// <summary>
            /// Output lines arrive on the process's reader threads, so _lines is only ever touched
            /// under its own lock.
            /// </summary>
            private readonly List<string> _lines = new List<string>();

            /// <summary>`prepare` writes into the data folder before the server starts.</summary>
            internal Server(string world = "NetWorld", Action<string> prepare = null)
            {
                Data = Path.Combine(Path.GetTempPath(), "ts-net-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(Data, "config"));
                // Only the Admin id is written, so Visitor gets no admin rights.
                File.WriteAllText(Path.Combine(Data, "adminlist.txt"), Admin + "\n");
                prepare?.Invoke(Data);
                // Binding to port 0 lets the system pick a free port, which is read and then
                // released for the server to take.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                var start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                };
                // ArgumentList passes each argument separately, so paths containing spaces need no
                // quoting.
                foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--server", "--port",
                    Port.ToString(CultureInfo.InvariantCulture), "--world", world, "--data", Data })
                    start.ArgumentList.Add(a);
                _process = Process.Start(start);
                // Standard output and standard error feed the same list, and a null Data, which
                // ends a stream, is skipped.
                DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _process.OutputDataReceived += keep;
                _process.ErrorDataReceived += keep;
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
                // Reading starts before this wait, so the listening line is caught even if it
                // comes at once.
                WaitFor("listening on 127.0.0.1:" + Port);
            }

            /// <summary>A line typed into the server's console.</summary>
            internal void Type(string line)
            {
                _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }

            /// <summary>
            /// Every line printed so far is searched, so a line printed before a wait began still
            /// counts.
            /// </summary>
            internal bool Said(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }

            internal string Output { get { lock (_lines) return string.Join("\n", _lines); } }

            internal void WaitFor(string text) => Until(() => Said(text), this, "the server to say \"" + text + "\"");

            public void Dispose()
            {
                try
                {
                    // The end of its input: it quits by itself.
                    _process.StandardInput.Close();
                    // The server gets ten seconds to quit after its input closes, and is killed if
                    // it has not.
                    if (!_process.WaitForExit(10000)) _process.Kill();
                }
                catch (InvalidOperationException) { }
                _process.Dispose();
                // Deleting the data folder may fail, for instance while a file is still held open,
                // and that IOException is ignored.
                try { Directory.Delete(Data, true); } catch (IOException) { }
            }
        }

        /// <summary>Frames pass here (when a world is open) until `done`, or the test fails with the server's output.</summary>
        private static void Until(Func<bool> done, Server server, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > Patience) Assert.Fail("Waited in vain for " + what + ". The server printed:\n" + server.Output);
                // Frames are advanced only while a client world is open so the client handles
                // network messages; before Join there is none.
                if (ZNet.instance != null) TestWorld.Frames(1, 0.03f);
                Thread.Sleep(15);
            }
        }

        private static void UntilSaid(string text, Server server) =>
            Until(() => Console.instance.m_lines.Any(l => l.Contains(text)), server, "the client's console to say \"" + text + "\"");

        /// <summary>This process as a client of the server, once the server has answered.</summary>
        private static TestWorld Join(Server server, string name, long id)
        {
            var world = TestWorld.Start(ZNet.StandInMode.Client, playerName: name, playerId: id, connectPort: server.Port);
            // The peer may still be null, making the whole expression null rather than false, so
            // it is compared with true.
            Until(() => ZNet.instance.GetServerPeer()?.IsReady() == true, server, "the server's answer");
            return world;
        }

        [Fact]
        public void An_admin_clients_here_combine_and_delete_reach_the_server_and_the_results_come_back()
        {
            using var server = new Server();
            using var client = Join(server, "Alice", Admin);
            // Once the first list has arrived, the client knows whether it is an admin.
            Until(() => TerritoryClient.HasSnapshot, server, "the first list");
            Assert.True(TerritoryClient.IsAdmin);

            // terr_here makes a circle of the given radius around the player, who moves 200 m east
            // before the second one so the two are apart.
            client.Run("terr_here 30");
            UntilSaid("[Territory] Created #1 'Territory 1' (60 m circle).", server);
            client.Player.transform.position = new Vector3(200f, 32f, 0f);
            client.Run("terr_here 20");
            UntilSaid("[Territory] Created #2 'Territory 2' (40 m circle).", server);
            client.Run("terr_combine 1 2");
            UntilSaid("[Territory] Combined 'Territory 2' (#2) into 'Territory 1' (#1)", server);
            client.Run("terr_delete 1");
            UntilSaid("[Territory] Deleted #1 'Territory 1'.", server);

            // The results also reach the HUD, prefixed with 'Territory:'.
            Assert.Contains(MessageHud.instance.StandInShown, l => l.Contains("Territory: Combined 'Territory 2' (#2) into 'Territory 1' (#1)"));
            Assert.Contains(MessageHud.instance.StandInShown, l => l.Contains("Territory: Deleted #1 'Territory 1'."));
            // The server logs who deleted the territory, by name and id.
            server.WaitFor("Alice (7) deleted territory #1 'Territory 1'.");
        }

        [Fact]
        public void A_client_who_is_not_an_admin_is_refused_by_the_server_and_leaving_removes_it()
        {
            using var server = new Server();
            using (var client = Join(server, "Bob", Visitor))
            {
                // Straight to the server, past the client's own check.
                var wanted = new Territory { Kind = TerritoryShapeKind.Circle, X = 0f, Y = 32f, Z = 0f, HalfX = 10f, HalfZ = 10f };
                ZNet.instance.GetServerPeer().m_rpc.Invoke(Protocol.RpcRequest, Protocol.WriteRequest(1, RequestOp.Create, wanted, 0));
                // The server sends its reason back to the client's console and logs the refused
                // operation with the player's name and id.
                UntilSaid("[Territory] Refused: Only server admins can change territories.", server);
                server.WaitFor("Refused territory Create from Bob (8): not an admin.");

                Until(() => TerritoryClient.HasSnapshot, server, "the first list");
                Assert.False(TerritoryClient.IsAdmin);
                // Once the list says the player is not an admin, terr_here is refused on the
                // client itself.
                Assert.Contains("the server says you are not one", client.Run("terr_here 10"));
                // :peers typed on the server console lists Bob with his ids while he is connected.
                server.Type(":peers");
                server.WaitFor("Bob (id 8, host 8), character ");
            }
            // Leaving the using block closes the client world, and the server then logs that Bob
            // left.
            server.WaitFor("[ZNet] Bob left.");
        }

        [Fact]
        public void Every_client_gets_the_servers_list_after_each_change_and_one_who_joins_later_on_joining()
        {
            using var server = new Server();
            // This territory is made on the server console before anyone joins, so the joining
            // client must receive it.
            server.Type("terr_place x=0 z=0 r=30");
            server.WaitFor("created territory #1");

            using var client = Join(server, "Bob", Visitor);
            Until(() => TerritoryIndex.Find(1) != null, server, "the list on joining");
            Assert.Contains("#1 'Territory 1' - 60 m circle at (0, 0)", client.Run("terr_list"));

            // Each later change on the server reaches the client without the client asking.
            server.Type("terr_place x=200 z=0 r=20");
            Until(() => TerritoryIndex.Find(2) != null, server, "the list after a territory was made");
            Assert.Contains("#2 'Territory 2' - 40 m circle at (200, 0)", client.Run("terr_list"));

            server.Type("terr_delete 1");
            Until(() => TerritoryIndex.Find(1) == null, server, "the list after a territory was deleted");
            string list = client.Run("terr_list");
            Assert.DoesNotContain("#1 'Territory 1'", list);
            Assert.Contains("#2 'Territory 2'", list);
        }

        [Fact]
        public void A_list_bigger_than_a_piece_goes_out_in_pieces_and_is_put_back_together()
        {
            // The welcome text is repeated three times so that each of the 450 entries is long
            // enough to push the list past one piece.
            string welcome = string.Concat(Enumerable.Repeat("The fields here are tended by the village; close the gates behind you. ", 3));
            using var server = new Server("Big", data =>
            {
                string worlds = Path.Combine(data, "config", "TerroritySmellatory", "worlds");
                Directory.CreateDirectory(worlds);
                // The plots lie on a grid 100 m apart, 30 to a row: plot i stands at x = i % 30 *
                // 100 and z = i / 30 * 100, so plot 31 is at (100, 100).
                File.WriteAllText(Path.Combine(worlds, "Big.json"), "{ \"version\": 6, \"worldName\": \"Big\", \"nextId\": 451, \"territories\": [ "
                    + string.Join(", ", Enumerable.Range(1, 450).Select(i => string.Format(CultureInfo.InvariantCulture,
                        "{{ \"id\": {0}, \"name\": \"Plot {0}\", \"shape\": \"Circle\", \"x\": {1}, \"z\": {2}, \"halfX\": 20, \"halfZ\": 20, \"enterMessage\": \"Plot {0}. {3}\" }}",
                        i, i % 30 * 100, i / 30 * 100, welcome))) + " ] }");
            });
            server.WaitFor("Loaded 450 territories for world 'Big'.");

            using var client = Join(server, "Bob", Visitor);
            Until(() => TerritoryIndex.All.Count == 450, server, "all 450 territories");
            // All 450 territories must arrive, and the client counts exactly one snapshot that
            // came in parts.
            Assert.Equal(1, TerritoryClient.PartedSnapshots);
            Assert.StartsWith("Plot 450. The fields", TerritoryIndex.Find(450).EnterMessage);
            // The server reports sending the list in two pieces of at most 64 KiB each.
            server.WaitFor("it goes to each player in 2 pieces of at most 64 KiB");
        }

        [Fact]
        public void The_servers_settings_hold_on_a_client_while_locked_and_an_admin_keeps_its_own()
        {
            using var server = new Server(prepare: data =>
                File.WriteAllText(Path.Combine(data, "config", Plugin.Guid + ".cfg"), "[1 - Server]\nMaxTerritories = 3\n"));

            using (var client = Join(server, "Bob", Visitor))
            {
                // The client takes MaxTerritories = 3 from the server, and the settings are
                // locked.
                Until(() => TSConfig.MaxTerritories.Value == 3, server, "the server's MaxTerritories on the client");
                Assert.True(TSConfig.Sync.IsLocked);
                // The player's own value goes to the file and waits there; the server's stays in force.
                TSConfig.MaxTerritories.Value = 50;
                Assert.Equal(3, TSConfig.MaxTerritories.Value);
                Assert.Contains("MaxTerritories = 50\n", File.ReadAllText(Path.Combine(client.Data, "config", Plugin.Guid + ".cfg")));

                // Closing the world drops the server's values, and the client's own 50 takes
                // effect.
                StandInWorld.Close();
                Assert.Equal(50, TSConfig.MaxTerritories.Value);
            }

            using (var admin = Join(server, "Alice", Admin))
            {
                // An admin joining is still locked to the server's settings, yet reads
                // MaxTerritories as 500 rather than the server's 3.
                Until(() => !TSConfig.Sync.IsSourceOfTruth, server, "the server's settings");
                Assert.True(TSConfig.Sync.IsLocked);
                Assert.Equal(500, TSConfig.MaxTerritories.Value);
            }
        }

        [Fact]
        public void A_client_below_the_minimum_version_is_refused_with_the_reason()
        {
            using var server = new Server();
            ConfigSync sync = ConfigSync.Find(Plugin.Guid);
            // The real version is kept here and put back in finally, because the sync object
            // outlives this test.
            string mine = sync.CurrentVersion;
            try
            {
                // Reporting version 0.4.1 makes the server refuse the client, and the wait ends
                // once a disconnect reason is set.
                sync.CurrentVersion = "0.4.1";
                using var client = TestWorld.Start(ZNet.StandInMode.Client, playerName: "Old", playerId: 9, connectPort: server.Port);
                Until(() => ZNet.StandInDisconnectReason != "", server, "the connection to end");
                // The reason names both the client's version and the lowest version the server
                // takes.
                Assert.Equal("the server refused the connection: TerroritySmellatory 0.4.1 is too old; version 0.5.0 or later is required.",
                    ZNet.StandInDisconnectReason);
                // After the refusal no server peer remains.
                Assert.Null(ZNet.instance.GetServerPeer());
                server.WaitFor("Old (host 9) is refused: TerroritySmellatory 0.4.1 is too old");
            }
            finally { sync.CurrentVersion = mine; }
        }
    }
}
