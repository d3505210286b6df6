/*
 * Shared enums for the game phase, network status, team side and arena mode.
 */
namespace Martian
{
    public enum GameState { None, ChooseTeam, Battle, Started, Results }

    public enum NetStatus { Disconnected, Connected, InLobby, InRoom }

    public enum TeamName { Red, Blue }

    public enum ArenaMode { Deathmatch, TeamDeathmatch, CaptureTheFlag }
}
