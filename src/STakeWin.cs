/*
 * On entry the seat's status becomes Win, and OnLogAction is raised with the seat, a win, the
 * round id, the bet and 0.5. When the base calls SetBetState for a new round, the seat goes back
 * to Ready.
 */
using org.ElvoMex.Core.Model;
using SolreTec.Common.GameComponents.Stats;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    /// <summary>
    /// End of the round for a seat that took its win.
    /// </summary>
    public class STakeWin : AStatePlayerBaseRocket {
        public override string StateName => "TakeWin";

        public STakeWin(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
        }

        public void Enter() {
            Status = EPilotPlayerStateType.Win;
            Model.EventManager.Invoke("OnLogAction", PlayerIndex, BetStatus.Win, State.Id, PilotBet, 0.5f);
        }

        protected override void SetBetState() {
            Parent.Change("Ready", false);
        }
    }
}
