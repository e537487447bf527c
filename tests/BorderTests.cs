using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TerroritySmellatory.Tests
{
    /// <summary>The border on the ground round a 20 m circle at the origin, seen by the host's player.</summary>
    public class BorderTests : IDisposable
    {
        private static readonly Vector3 NearEdge = new Vector3(25f, 32f, 0f);

        public BorderTests()
        {
            // Each test is a new start of the game, whose first world is where the outline is found.
            BarrierTests.Fresh(typeof(Borders), "_harvested", false);
        }

        // The panel is the game's own, open until closed: the next test's player has not opened it.
        public void Dispose()
        {
            if (TerritoryPanel.IsOpen) TerritoryPanel.Close();
        }

        private static Territory Keep(TerritoryFlags flags) => new Territory { Name = "Keep", Y = 32f, HalfX = 20f, HalfZ = 20f, Flags = flags };

        private static Territory Claim(TerritoryFlags flags)
        {
            Assert.True(TerritoryClient.Send(RequestOp.Create, Keep(flags)));
            TestWorld.Frames(1);
            return TerritoryIndex.All.Single();
        }

        // The server's list as a client gets it: the same territory without the border rule, and whether this player is an admin.
        private static void ListFromServer(bool admin, int revision)
        {
            Territory keep = Keep(TerritoryFlags.NoMonsterSpawns);
            keep.Id = 1;
            TerritoryClient.OnSnapshot(null, new ZPackage(Protocol.WriteSnapshot(1L, revision, admin, false, new[] { keep }, null).GetArray()));
        }

        // The border pieces standing in the world once the outline has been placed again (once a second).
        private static GameObject[] Pieces()
        {
            TestWorld.Frames(15);
            return Resources.FindObjectsOfTypeAll<BorderOutline>().Where(o => o != null && o.gameObject.activeInHierarchy)
                .SelectMany(o => Enumerable.Range(0, o.transform.childCount).Select(i => o.transform.GetChild(i).gameObject))
                .Where(g => g.activeSelf).ToArray();
        }

        [Fact]
        public void Near_an_edge_the_station_s_outline_pieces_stand_along_it_within_range_on_the_ground()
        {
            // The player stands 6 m up, on a roof, say: the pieces are still on the ground below.
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: NearEdge + Vector3.up * 6f);
            TSConfig.BorderRange.Value = 10f;
            Claim(TerritoryFlags.ShowBorder);

            GameObject[] pieces = Pieces();
            Assert.InRange(pieces.Length, 5, 12);
            foreach (GameObject piece in pieces)
            {
                Vector3 at = piece.transform.position;
                Assert.Equal("areamarker_segment(Clone)", piece.name);
                Assert.Equal(20f, new Vector2(at.x, at.z).magnitude, 2);
                Assert.InRange(Vector3.Distance(new Vector3(at.x, 38f, at.z), world.Player.transform.position), 0f, 10f);
                Assert.Equal(32f, at.y);
            }
        }

        [Fact]
        public void The_show_borders_setting_decides_when_they_show()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: NearEdge);
            Claim(TerritoryFlags.ShowBorder);
            Assert.NotEmpty(Pieces());

            TSConfig.Borders.Value = BorderMode.Off;
            Assert.Empty(Pieces());
            TSConfig.Borders.Value = BorderMode.PanelOnly;
            Assert.Empty(Pieces());
            TerritoryPanel.Open();
            Assert.NotEmpty(Pieces());
            TerritoryPanel.Close();

            TSConfig.Borders.Value = BorderMode.PanelOrBuilding;
            Assert.Empty(Pieces());
            world.Player.StandInPlaceMode = true;
            Assert.NotEmpty(Pieces());
        }

        [Fact]
        public void Only_near_the_edge_and_without_the_border_rule_only_to_an_admin_with_the_panel_open()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: NearEdge);
            TSConfig.BorderRange.Value = 10f;
            Claim(TerritoryFlags.NoMonsterSpawns);
            Assert.Empty(Pieces());
            TerritoryPanel.Open();
            Assert.NotEmpty(Pieces());

            world.Player.transform.position = new Vector3(5f, 32f, 0f);
            Assert.Empty(Pieces());
            world.Player.transform.position = new Vector3(35f, 32f, 0f);
            Assert.Empty(Pieces());
            world.Player.transform.position = new Vector3(-25f, 32f, 0f);
            Assert.NotEmpty(Pieces());

            // A client the server does not call an admin sees none with the panel open, until it does.
            BarrierTests.Fresh(typeof(Borders), "_harvested", false);
            using var client = TestWorld.Start(ZNet.StandInMode.Client, playerAt: NearEdge);
            TerritoryPanel.Open();
            ListFromServer(admin: false, revision: 1);
            Assert.Empty(Pieces());
            ListFromServer(admin: true, revision: 2);
            Assert.NotEmpty(Pieces());
        }
    }
}
