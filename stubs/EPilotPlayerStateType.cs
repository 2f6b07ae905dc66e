// Stand-in for the game server client's seat status enum (outside code).
namespace ZalmeNo.Internal.Proto.Stellar {
    public enum EPilotPlayerStateType { Empty, Ready, Wait, WaitPlay, Play, Win, Lose }
}
