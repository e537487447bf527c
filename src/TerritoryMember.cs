/*
 * Holds a territory member's id and name; the two-argument constructor turns a null name into
 * empty.
 */
namespace TerroritySmellatory
{
    public sealed class TerritoryMember
    {
        public long Id;
        public string Name = "";

        public TerritoryMember() { }
        public TerritoryMember(long id, string name) { Id = id; Name = name ?? ""; }
    }
}
