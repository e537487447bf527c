// Stand-in for the game's session object and player profile (Game, PlayerProfile): only what this plug-in
// calls.
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile("Player", 1L);

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public partial class PlayerProfile
{
    string m_playerName;
    long m_playerID;

    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}
