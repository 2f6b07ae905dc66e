using org.ElvoMex.Core.Model;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    /// <summary>
    /// The seat sits the round out; a bet whose reply was lost in BetWait is looked for in the shared
    /// bet list, and the seat joins the round with it.
    /// </summary>
    public class SWait : AStatePlayerBaseRocket {
        public override string StateName => "Wait";

        public SWait(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            Bind("OnPlayerBetRefresh", CheckBet);
        }

        public void Enter() {
            Status = EPilotPlayerStateType.Wait;
            CheckBet();
        }

        private void CheckBet() {
            // Only the Bet and Play phases have a bet to join.
            if (!IsNeedCheckBetOnWait || State.GameState == PEventGameState.Win || !TryFindPlayerBet(out var bet)) return;

            IsNeedCheckBetOnWait = false;
            PilotBet = bet;
            Parent.Change(State.GameState == PEventGameState.Bet ? "Bet" : "Play", false);
        }

        protected override void SetBetState() {
            Parent.Change("Ready", false);
        }

        protected override void SetPlayState() {
            CheckBet();
        }
    }
}
