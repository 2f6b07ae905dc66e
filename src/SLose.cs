/*
 * Lose state: sets the status, and when there was no bet or no win, logs a lose action with the
 * current bet amount. The next round phase moves the player to Ready or Wait.
 */
using org.ElvoMex.Core.Model;
using SolreTec.Common.GameComponents.Stats;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    public class SLose : AStatePlayerBaseRocket {
        public override string StateName => "Lose";

        public SLose(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(EnterThis);
        }

        public virtual void EnterThis() {
            Status = EPilotPlayerStateType.Lose;
            PlayerLogInfo("LOSE");

            // A stored bet with a positive Win skips the lose log.
            if (PilotBet == null || PilotBet.Win <= 0)
                Model.EventManager.Invoke("OnLogAction", PlayerIndex, BetStatus.Lose, State.Id, new PPilotBet { Bet = (ulong)Bet }, 0.5f);
        }

        protected override void SetBetState() {
            Parent.Change("Ready", false);
        }

        protected override void SetPlayState() {
            Parent.Change("Wait", false);
        }

        protected override void SetLoseState() {
            Parent.Change("Wait", false);
        }
    }
}
