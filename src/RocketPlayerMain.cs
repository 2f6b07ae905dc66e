/*
 * A player component that builds this player's state machine and sends outside events into it.
 * BindOnStart subscribes to game events, default-bet changes and lucky-bet ends. The handlers
 * forward them through Fsm.Invoke to the bound handlers in the states. The default-bet handler
 * filters out the initial value and zero values, and the lucky-bet handler filters by player
 * index.
 */
using org.ElvoMex.Core;
using org.ElvoMex.Core.FiniteStateMachine;
using SolreTec.SingleGameCommon.Players;
using ZalmeNo.Internal.Proto.Stellar;
using UnityEngine;

namespace RocketGame.FsmPlayer
{
    public class RocketPlayerMain : PlayerMain
    {
        /// <summary>
        /// -1 marks that no default bet has been seen yet, so the first reading is treated as
        /// initialization.
        /// </summary>
        private int _lastBetDefault = -1;
        [SerializeField] private UI.Players.RocketPlayer _rocketPlayer;

        protected override void BindOnStart() {
            base.BindOnStart();
            this.AutoBind<PGameEvent>("OnGameEvent", this.OnGameEvent);
            this.AutoBind("OnBetDefaultChanged", OnBetDefaultChanged);
            this.AutoBind<int>("OnLuckyBetEnd", OnLuckyBetEnd);
        }

        /// <summary>
        /// Each state gets the same player index and the shared Settings.Model. The states switch
        /// between each other through the StateName strings passed to Parent.Change.
        /// </summary>
        protected override FSM CreatePlayerFsm(int playerIndex) {
            var fsm = new FSM();
            fsm.Add(new SPInit(playerIndex, Settings.Model), "");
            fsm.Add(new SPReady(playerIndex, Settings.Model), "");
            fsm.Add(new SWait(playerIndex, Settings.Model), "");
            fsm.Add(new SBetWait(playerIndex, Settings.Model), "");
            fsm.Add(new SBet(playerIndex, Settings.Model), "");
            fsm.Add(new SCancelBet(playerIndex, Settings.Model), "");
            fsm.Add(new SPlay(playerIndex, Settings.Model), "");
            fsm.Add(new STakeWait(playerIndex, Settings.Model), "");
            fsm.Add(new STakeWin(playerIndex, Settings.Model), "");
            fsm.Add(new SLose(playerIndex, Settings.Model), "");
            fsm.Add(new SError(playerIndex, Settings.Model), "");

            return fsm;
        }

        protected void OnGameEvent(PGameEvent ev) {
            Fsm.Invoke("OnGameEvent", ev);
        }

        public override void SetBorderSettings(int all, int current) {
            base.SetBorderSettings(all, current);
            _rocketPlayer.SetBorderSettings(all, current);
        }

        /// <summary>
        /// The sequence 10, 20, 0, 10 primes the cache at 10, notifies on 20, stores 0 without
        /// notifying, and notifies again on 10.
        /// </summary>
        protected void OnBetDefaultChanged() {
            var currentBetDefault = Model.GetInt("BetDefault");

            // The first value seen only primes the cache; the FSM is notified when the default
            // changes to a nonzero value.
            if (currentBetDefault == _lastBetDefault) return;

            // Пропускаем установку дефолтного значения при инициализации
            if (_lastBetDefault == -1) {
                _lastBetDefault = currentBetDefault;
                return;
            }

            if(currentBetDefault != 0)
                Fsm.Invoke("OnBetDefaultChanged");

            _lastBetDefault = currentBetDefault;
        }

        /// <summary>
        /// Lucky-bet ends arrive for all places, and only the matching player's machine is
        /// notified.
        /// </summary>
        protected void OnLuckyBetEnd(int playerIndex) {
            if (playerIndex == Index) {
                Fsm.Invoke("OnLuckyBetEnd");
            }
        }
    }
}
