/*
 * Shows a per-player error and leaves it again. Entry sets status Ready and ErrorVisible, and exit
 * clears it. GoBack is registered through AddOne with 2f and moves to ReturnState. A key release
 * leaves at once. A bet refresh that finds a bet for this round sends the player to Play.
 */
using org.ElvoMex.Core;
using org.ElvoMex.Core.Model;
using SolreTec.Common.Device;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    public class SError : AStatePlayerBaseRocket {
        public override string StateName => "Error";

        public SError(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            AddExit(Exit);
            AddOne(GoBack, 2f);
            Bind("OnPlayerBetRefresh", OnPlayerBetRefresh);
            Bind<ECustomInputCode, bool>("OnDeviceEvent", OnDeviceEvent);
        }

        public void Enter() {
            Status = EPilotPlayerStateType.Ready;
            Model.Set(Field("ErrorVisible"), true);
        }

        /// <summary>
        /// A bet for this round that is not cancelled means a placement did succeed, so it is
        /// stored and play resumes.
        /// </summary>
        public void OnPlayerBetRefresh() {
            if (TryFindPlayerBet(out var bet)) {
                Stats.AddStat("BetIncorrectlyHandleStateError", 1);
                PlayerLogWarn($"FOUND INCORRECTLY HANDLE BET in ERROR state: {bet}");

                PilotBet = bet;
                Parent.Change("Play", false);
            }
        }

        public void Exit() {
            Model.Set(Field("ErrorVisible"), false);
        }

        public void GoBack() {
            Parent.Change(ReturnState(), false);
        }

        /// <summary>
        /// Any key release leaves the error. During betting the key is stored in TransparentKey
        /// before going to Ready.
        /// </summary>
        public void OnDeviceEvent(ECustomInputCode key, bool value) {
            if (value)
                return;

            switch (State.GameState) {
                case PEventGameState.Bet:
                    Model.Set(Field("TransparentKey"), key);
                    Parent.Change("Ready", false);
                    break;
                default:
                    Parent.Change("Wait", false);
                    break;
            }
        }
    }
}
