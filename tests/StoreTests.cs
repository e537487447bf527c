/*
 * Checks that territories survive saving to the world file and reading back, in a dedicated server
 * world. One test saves, reopens the world and compares every rule; the other strips the rules
 * from the file by hand and checks the defaults a reload fills in.
 */
using System.IO;
using Xunit;

namespace TerroritySmellatory.Tests
{
    public class StoreTests
    {
        [Fact]
        public void Territories_keep_exactly_their_rules_across_a_restart_in_both_forms()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Dedicated);
            Assert.True(TerritoryStore.IsLoaded);

            // Building alone: Protection, a combination holding Building, must not be written.
            var top = TerritoryStore.Add(new Territory { Name = "Keep", Flags = TerritoryFlags.BuildProtect | TerritoryFlags.Announce });
            // A sub-territory that follows two rules writes the map of the others.
            var sub = TerritoryStore.Add(new Territory
            {
                Name = "Yard",
                ParentId = top.Id,
                Flags = TerritoryFlags.HarvestProtect,
                FollowFlags = TerritoryFlags.BuildProtect | TerritoryFlags.Announce
            });
            Assert.True(TerritoryStore.Save(out string error), error);
            string json = File.ReadAllText(world.WorldFile);
            // Flags are written by name; a combined name such as Protection would also carry bits
            // that were not set, so only single rules may be written.
            Assert.DoesNotContain("Protection\"", json);

            // Reopening reads the territories back from the world file, not from memory.
            world.Reopen();

            var topBack = TerritoryStore.Get(top.Id);
            var subBack = TerritoryStore.Get(sub.Id);
            Assert.Equal("Keep", topBack.Name);
            Assert.Equal(TerritoryFlags.BuildProtect | TerritoryFlags.Announce, topBack.Flags);
            Assert.Equal(TerritoryFlags.None, topBack.FollowFlags);
            Assert.Equal(top.Id, subBack.ParentId);
            Assert.Equal(TerritoryFlags.BuildProtect | TerritoryFlags.Announce, subBack.FollowFlags);
            // The sub's own rule is what is left of Flags once the followed ones are masked off,
            // here HarvestProtect alone.
            Assert.Equal(TerritoryFlags.HarvestProtect, subBack.Flags & ~subBack.FollowFlags);
        }

        [Fact]
        public void A_file_without_rules_gives_a_top_territory_the_three_protections()
        {
            using var world = TestWorld.Start(ZNet.StandInMode.Dedicated);
            TerritoryStore.Add(new Territory { Name = "Old" });
            Assert.True(TerritoryStore.Save(out string error), error);
            string json = File.ReadAllText(world.WorldFile);
            // Cuts from the "flags" key through the closing bracket of its array, then folds the
            // comma left behind, with its newline and indent, into one, so the file still parses.
            int at = json.IndexOf("\"flags\"");
            int end = json.IndexOf(']', at);
            File.WriteAllText(world.WorldFile, json.Remove(at, end + 1 - at).Replace(",\n      ,", ","));

            // Reload reports success even though the territory has no rules in the file.
            Assert.True(TerritoryStore.Reload());

            var back = TerritoryStore.Territories[0];
            Assert.Equal(TerritoryFlags.BuildProtect | TerritoryFlags.AccessProtect | TerritoryFlags.HarvestProtect, back.Flags);
        }
    }
}
