/*
 * First state of a player. It loads or creates the shared GameStats, sets status Empty, and polls
 * the round state until InfoApplied lets it go to Ready (Bet phase) or Wait. On exit it either
 * degrades the bet after idle time or restores the last index.
 */
using SolreTec.GameStats;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    public class SPInit : AStatePlayerBaseRocket {
        public override string StateName => "Init";

        public SPInit(int playerIndex, org.ElvoMex.Core.Model.DynamicModel model) : base(playerIndex, model) {
            AddEnter(EnterThis);
            AddOne(SetStatus, 0.05f);
            AddLoop(OnStateChecker, 1f, 0.1f);
            AddExit(Exit);
        }

        private void EnterThis() {
            // Runs before the other states' Stats calls, and falls back to a new GameStats when
            // the model has none for this player.
            Stats = Model.Get<GameStats>(Field("GameStats"), new GameStats());
        }

        private void SetStatus() {
            Status = EPilotPlayerStateType.Empty;
        }

        /// <summary>
        /// Polls the model instead of waiting for OnStateChanged, so a round state set before entry
        /// is still seen.
        /// </summary>
        public void OnStateChecker() {
            var state = Model.Get<PPilotState>("State");
            if (state == null) return;

            switch (state.GameState) {
                case PEventGameState.Bet:
                    SetBetState();
                    break;
                case PEventGameState.Play:
                    SetPlayState();
                    break;
                case PEventGameState.Win:
                    SetLoseState();
                    break;
            }
        }

        /// <summary>
        /// Stays in Init until InfoApplied is set, and the loop tries again on each tick.
        /// </summary>
        protected override void SetBetState() {
            if (Model.GetBool("InfoApplied"))
                Parent.Change("Ready", false);
        }

        protected override void SetPlayState() {
            if (Model.GetBool("InfoApplied"))
                Parent.Change("Wait", false);
        }

        protected override void SetLoseState() {
            if (Model.GetBool("InfoApplied"))
                Parent.Change("Wait", false);
        }

        private void Exit() {
            // Если юзер не жмет ставку слишком долго
            if (BetDegradationBlock) {
                SetDefaultBet();
                return;
            }

            // An out-of-range saved index falls back to 0. With BetIndexLast 5 and four bets,
            // index 0 is used.
            BetIndex = BetIndexLast < BetArray.Length ? BetIndexLast : 0;
        }
    }
}
