using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TerroritySmellatory.Tests
{
    public class MapTests
    {
        private static readonly Vector3 Away = new Vector3(-200f, 32f, 0f);

        // A territory made the way the panel makes one: sent to the server, which keeps it and hands it to the index.
        private static Territory Claim(string name, TerritoryFlags flags, TerritoryShape shape, params TerritoryShape[] more)
        {
            var record = new Territory
            {
                Name = name, Kind = shape.Kind, X = shape.CenterX, Y = 32f, Z = shape.CenterZ,
                HalfX = shape.HalfX, HalfZ = shape.HalfZ, Yaw = shape.Yaw, Flags = flags,
                ExtraParts = more.ToList()
            };
            Assert.True(TerritoryClient.Send(RequestOp.Create, record));
            TestWorld.Frames(2);
            return TerritoryIndex.All.Single(t => t.Name == name);
        }

        private static TerritoryShape Circle(float x, float z, float r) => new TerritoryShape(TerritoryShapeKind.Circle, x, z, r, r, 0f);

        private static Minimap Map => Minimap.instance;
        private static IEnumerable<RawImage> BothMaps => new[] { Map.m_mapImageSmall, Map.m_mapImageLarge };

        private static MapAreaMesh[] Outlines(RawImage image) => image.GetComponentsInChildren<MapAreaMesh>(true);
        private static TextMeshProUGUI[] Names(RawImage image) => image.GetComponentsInChildren<TextMeshProUGUI>(true);
        private static TextMeshProUGUI NameOf(RawImage image, string name) => Names(image).Single(n => n.text == name);

        // A mesh vertex, in map pixels, back on the ground.
        private static Vector3 World(Vector3 pixel)
        {
            float half = Map.m_textureSize / 2;
            return new Vector3((pixel.x - half - 0.5f) * Map.m_pixelSize, 0f, (pixel.y - half - 0.5f) * Map.m_pixelSize);
        }

        // The vertices drawn as line, not as the tint inside or the fading edge.
        private static List<Vector3> LineVertices(Mesh mesh)
        {
            Vector3[] v = mesh.vertices;
            Color32[] c = mesh.colors32;
            return Enumerable.Range(0, v.Length).Where(i => c[i].a >= 200).Select(i => World(v[i])).ToList();
        }

        private static GameObject Gate(RawImage image) => image.transform.Find("TS_ExploredGate").gameObject;

        private static float Explored(Vector3 p)
        {
            var mask = (Texture2D)Gate(Map.m_mapImageSmall).GetComponent<RawImage>().texture;
            Map.WorldToPixel(p, out int x, out int y);
            return mask.GetPixel(x, y).a;
        }

        private static void Walk(Player me, Vector3 to, int frames = 3)
        {
            me.transform.position = to;
            TestWorld.Frames(frames);
        }

        [Fact]
        public void Two_overlapping_parts_are_drawn_as_one_outline_under_both_maps()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            var farm = Claim("Farm", Territory.DefaultFlags, Circle(0f, 0f, 60f), Circle(70f, 0f, 50f));
            Assert.Equal(2, farm.Ground.Count);
            float line = 1.5f * Map.m_pixelSize + 0.5f;   // the rim and half the feather inside the border

            int vertices = -1;
            foreach (RawImage image in BothMaps)
            {
                MapAreaMesh outline = Assert.Single(Outlines(image));
                Mesh mesh = outline.StandInMesh();
                Assert.True(mesh.triangles.Length >= 3 && mesh.triangles.Length % 3 == 0);
                // One geometry, shared by the two maps.
                if (vertices >= 0) Assert.Equal(vertices, mesh.vertexCount);
                vertices = mesh.vertexCount;

                List<Vector3> lines = LineVertices(mesh);
                Assert.NotEmpty(lines);
                foreach (Vector3 p in lines)
                {
                    // Never deep inside either part: where the parts overlap their own lines are cut away.
                    float depth = Mathf.Max(60f - Vector3.Distance(p, new Vector3(0f, 0f, 0f)), 50f - Vector3.Distance(p, new Vector3(70f, 0f, 0f)));
                    Assert.True(depth <= line, $"a line vertex at {p} lies {depth} m inside the ground");
                    Assert.True(farm.Ground.DistanceOutside(p) <= line);
                }
                // The line goes right round: its far ends on both parts, and over and under the waist.
                Assert.Contains(lines, p => p.x < -50f);
                Assert.Contains(lines, p => p.x > 110f);
                Assert.Contains(lines, p => Mathf.Abs(p.x - 40f) < 10f && p.z > 30f);
                Assert.Contains(lines, p => Mathf.Abs(p.x - 40f) < 10f && p.z < -30f);

                Assert.Equal("Farm", Assert.Single(Names(image)).text);
            }
        }

        [Fact]
        public void The_drawing_follows_the_small_maps_window_as_the_player_walks()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            Claim("Keep", Territory.DefaultFlags, Circle(0f, 0f, 40f));

            foreach (Vector3 at in new[] { Away, new Vector3(60f, 32f, 30f) })
            {
                Walk(world.Player, at);
                RawImage image = Map.m_mapImageSmall;
                Rect uv = image.uvRect;
                Rect rect = image.rectTransform.rect;
                // The territory's centre, where the image shows it.
                Vector2 pixel = MapAreas.ToMap(Map, Vector3.zero);
                float expectX = (pixel.x / Map.m_textureSize - uv.x) / uv.width * rect.width;
                float expectY = (pixel.y / Map.m_textureSize - uv.y) / uv.height * rect.height;

                var shapes = (RectTransform)Outlines(image)[0].transform.parent;
                Vector3 scale = shapes.localScale;
                Assert.Equal(expectX, shapes.anchoredPosition.x + pixel.x * scale.x, 2);
                Assert.Equal(expectY, shapes.anchoredPosition.y + pixel.y * scale.y, 2);
            }
        }

        [Fact]
        public void A_turned_rectangle_is_drawn_turned_the_way_the_ground_is()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            var shape = new TerritoryShape(TerritoryShapeKind.Rectangle, 0f, 0f, 80f, 20f, 30f);
            Claim("Wall", Territory.DefaultFlags, shape);

            Vector3[] drawn = Outlines(Map.m_mapImageLarge).Single().StandInMesh().vertices.Select(World).ToArray();
            // Everything within the soft outer edge, half a pixel beyond each side (so a little more at the corners).
            float edge = 0.5f * Map.m_pixelSize * Mathf.Sqrt(2f) + 0.5f;
            foreach (Vector3 p in drawn) Assert.True(shape.DistanceOutside(p) <= edge, $"{p} is outside the rectangle");
            // And every corner reached.
            for (int k = 0; k < 4; k++)
            {
                Vector3 corner = shape.Corner(k);
                Assert.Contains(drawn, p => Vector3.Distance(p, corner) <= Map.m_pixelSize);
            }
        }

        [Fact]
        public void Name_only_draws_the_name_alone_in_the_middle()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            Claim("Northlands", TerritoryFlags.ShowOnMap | TerritoryFlags.MapNameOnly, Circle(0f, 300f, 200f));

            foreach (RawImage image in BothMaps)
            {
                Assert.Empty(Outlines(image));
                TextMeshProUGUI name = NameOf(image, "Northlands");
                Assert.Equal(new Vector2(0.5f, 0.5f), name.rectTransform.pivot);
            }
            // On the large map, which shows it all, it sits on the circle's middle.
            RectTransform at = NameOf(Map.m_mapImageLarge, "Northlands").rectTransform;
            Vector2 middle = MapAreas.ToMap(Map, new Vector3(0f, 0f, 300f));
            Assert.Equal(middle.x / Map.m_textureSize, at.anchorMin.x, 4);
            Assert.Equal(middle.y / Map.m_textureSize, at.anchorMin.y, 4);
        }

        [Fact]
        public void The_name_stands_over_the_own_shapes_top_unless_another_part_covers_it()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            // A higher annex beside the top: the name keeps to the territory's own shape.
            Claim("Hall", Territory.DefaultFlags, Circle(0f, 0f, 30f), Circle(40f, 25f, 20f));
            // An annex grown over the top: the name goes over the annex's.
            Claim("Tower", Territory.DefaultFlags, Circle(500f, 0f, 30f), Circle(500f, 35f, 20f));

            RectTransform hall = NameOf(Map.m_mapImageLarge, "Hall").rectTransform;
            Assert.Equal(new Vector2(0.5f, 0f), hall.pivot);
            Assert.Equal(MapAreas.ToMap(Map, new Vector3(0f, 0f, 30f)).y / Map.m_textureSize, hall.anchorMin.y, 4);
            RectTransform tower = NameOf(Map.m_mapImageLarge, "Tower").rectTransform;
            Assert.Equal(MapAreas.ToMap(Map, new Vector3(500f, 0f, 55f)).y / Map.m_textureSize, tower.anchorMin.y, 4);
        }

        [Fact]
        public void Without_the_rule_or_the_setting_nothing_is_drawn_and_a_change_redraws()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            var shown = Claim("Shown", Territory.DefaultFlags, Circle(0f, 0f, 40f));
            Claim("Hidden", Territory.DefaultFlags & ~TerritoryFlags.ShowOnMap, Circle(200f, 0f, 40f));

            foreach (RawImage image in BothMaps)
            {
                Assert.Single(Outlines(image));
                Assert.Equal(new[] { "Shown" }, Names(image).Select(n => n.text));
            }

            // The territory list changes: the admin takes the rule away.
            var edit = shown.Clone();
            edit.Flags &= ~TerritoryFlags.ShowOnMap;
            Assert.True(TerritoryClient.Send(RequestOp.Update, edit, shown.Id));
            TestWorld.Frames(2);
            foreach (RawImage image in BothMaps)
            {
                Assert.Empty(Outlines(image));
                Assert.Empty(Names(image));
            }

            // The rule back, then the player's setting off. A yard made inside meanwhile is drawn over
            // the territory it sits in, though that one's outline is made after its own.
            var yard = Claim("Yard", Territory.DefaultFlags, Circle(0f, 0f, 15f));
            Assert.True(TerritoryClient.Send(RequestOp.Update, shown.Clone(), shown.Id));
            TestWorld.Frames(2);
            Assert.Equal(new[] { "TS_MapArea_" + shown.Id, "TS_MapArea_" + yard.Id }, Outlines(Map.m_mapImageSmall).Select(o => o.name));
            TSConfig.MapAreas.Value = false;
            TestWorld.Frames(2);
            foreach (RawImage image in BothMaps)
            {
                Assert.Null(image.transform.Find("TS_ExploredGate"));
                Assert.Empty(Outlines(image));
                Assert.Empty(Names(image));
            }
        }

        [Fact]
        public void With_hide_unexplored_off_the_drawing_is_not_masked()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            Claim("Keep", Territory.DefaultFlags, Circle(300f, 0f, 40f));

            foreach (RawImage image in BothMaps)
            {
                GameObject gate = Gate(image);
                Assert.False(gate.GetComponent<RawImage>().enabled);
                Assert.False(gate.GetComponent<Mask>().enabled);
                Assert.Single(Outlines(image));
            }
        }

        [Fact]
        public void Hide_unexplored_masks_the_drawing_and_names_revealing_them_as_the_player_explores_and_hiding_them_on_a_reset()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            Assert.True(TSConfig.MapHideUnexplored.Value);
            Vector3 keep = new Vector3(300f, 32f, 0f);
            Claim("Keep", Territory.DefaultFlags, Circle(keep.x, keep.z, 40f));
            TestWorld.Frames(25);   // the map explores where the player stands every two seconds

            foreach (RawImage image in BothMaps)
            {
                GameObject gate = Gate(image);
                var shown = gate.GetComponent<RawImage>();
                Assert.True(shown.enabled);
                Assert.True(gate.GetComponent<Mask>().enabled);
                // The mask is seen through the same window as the map.
                Assert.Equal(image.uvRect, shown.uvRect);
                // The outline and the name both sit under it.
                Assert.True(Outlines(image)[0].transform.IsChildOf(gate.transform));
                Assert.True(NameOf(image, "Keep").transform.IsChildOf(gate.transform));
            }
            Assert.Equal(1f, Explored(Away));
            Assert.Equal(0f, Explored(keep));

            // Walking there uncovers it.
            Walk(world.Player, keep, 25);
            Assert.Equal(1f, Explored(keep));

            // A cell from another player's shared map.
            Vector3 far = new Vector3(-600f, 0f, 600f);
            Map.WorldToPixel(far, out int fx, out int fy);
            Assert.Equal(0f, Explored(far));
            Map.ExploreOthers(fx, fy);
            TestWorld.Frames(1);
            Assert.Equal(1f, Explored(far));

            // A reset hides everything at once; a reset that brings a record back shows it at once.
            Map.Reset();
            TestWorld.Frames(1);
            Assert.Equal(0f, Explored(keep));
            Assert.Equal(0f, Explored(far));
            var record = new BitArray(Map.m_textureSize * Map.m_textureSize);
            record[fy * Map.m_textureSize + fx] = true;
            Map.ResetAndExplore(record, new BitArray(record.Length));
            TestWorld.Frames(1);
            Assert.Equal(1f, Explored(far));
            Assert.Equal(0f, Explored(keep));
        }

        [Fact]
        public void The_minimap_label_names_the_territory_in_its_colour_inside_and_the_biome_again_outside()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Host, playerAt: Away);
            TSConfig.MapHideUnexplored.Value = false;
            var keep = Claim("Keep", Territory.DefaultFlags, Circle(0f, 0f, 40f));
            Claim("Quiet", Territory.DefaultFlags & ~TerritoryFlags.ShowOnMap, Circle(0f, 300f, 40f));
            TMP_Text label = Map.m_biomeNameSmall;
            Assert.Equal("Meadows", label.text);
            TextMeshProUGUI onMinimap = NameOf(Map.m_mapImageSmall, "Keep");

            Walk(world.Player, new Vector3(0f, 32f, 0f));
            Assert.Equal(keep.Id, MapBiomeLabel.Showing?.Id);
            string hex = Territory.ColorToHex(MapBiomeLabel.Readable(keep.Color));
            Assert.Equal("<color=" + hex + "><nobr>Keep</nobr></color>", label.text);
            // The label names it already, so the minimap does not name it again; the large map does.
            Assert.False(onMinimap.gameObject.activeSelf);
            Assert.True(NameOf(Map.m_mapImageLarge, "Keep").gameObject.activeSelf);

            Walk(world.Player, new Vector3(0f, 32f, 120f));
            Assert.Null(MapBiomeLabel.Showing);
            Assert.Equal("Meadows", label.text);
            Assert.True(onMinimap.gameObject.activeSelf);

            // A territory not shown on the map leaves the biome's name.
            Walk(world.Player, new Vector3(0f, 32f, 300f));
            Assert.Equal("Quiet", Presence.Current?.Name);
            Assert.Equal("Meadows", label.text);
        }
    }
}
