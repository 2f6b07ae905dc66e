/*
 * Base class for the per-player rocket game states, built on one shared DynamicModel. The
 * constructor binds every subclass to round updates, game events, default-bet changes and
 * lucky-bet ends. OnStateChanged turns the server round phase into one of three virtual hooks, and
 * each concrete state overrides them to pick its next state by name. Bet, balance and status
 * values live in the model, some under per-player keys from Field, so all states of one player
 * share them. Helpers here keep the bet within the balance, find the player's bet for the current
 * round and count balance mismatches in Stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.Collections;
using org.ElvoMex.Core.FiniteStateMachine;
using SolreTec.Common.Device;
using SolreTec.Common.Internal.Client;
using SolreTec.Common.SingleGames;
using ZalmeNo.Internal.Proto.Stellar;
using UniRx;
using UnityEngine;
using org.ElvoMex.Core;
using org.ElvoMex.Core.Interface;
using org.ElvoMex.Core.Model;
using org.ElvoMex.Core.Utils;
using org.ElvoMex.Tools.Internal;

namespace RocketGame.FsmPlayer {
    public abstract class AStatePlayerBaseRocket : AStatePlayerBase {
        /// <summary>
        /// Idle limit in seconds; once LastInputTime is older than this, BetDegradationBlock turns
        /// true.
        /// </summary>
        public const double DetectInactiveSeconds = 300;

        protected IGameClientRequester<PPilotGameRequest> Client => Model.Get<IGameClientRequester<PPilotGameRequest>>("RocketGameClient");
        public PPilotState State => Model.Get<PPilotState>("State");
        /// <summary>
        /// Stored under a per-player key, so each state of this player reads and writes the same
        /// status.
        /// </summary>
        public EPilotPlayerStateType Status { get { return Model.Get<EPilotPlayerStateType>(Field("Status")); } set { Model.Set(Field("Status"), value); } }
        public long BalanceLuckyOffset { get { return Model.GetLong("BalanceLuckyOffset"); } set { Model.Set("BalanceLuckyOffset", value); } }
        public PPilotBet PilotBet { get { return Model.Get<PPilotBet>(Field("PilotBet")); } set { Model.Set(Field("PilotBet"), value); } }
        /// <summary>
        /// Falls back to a new empty list when the model has no value, so callers can query it
        /// without a null check.
        /// </summary>
        public List<PPilotBet> CurrentPilotBets { get { return Model.Get("PilotPlayerBets", new List<PPilotBet>()); } set { Model.Set("PilotPlayerBets", value); } }
        /// <summary>
        /// LastInputTime is refreshed by a positive cash-in on this place (OnGameEvent) and by a
        /// default-bet change (OnBetDefaultChanged).
        /// </summary>
        protected bool BetDegradationBlock => DateTime.Now.Subtract(LastInputTime).TotalSeconds > DetectInactiveSeconds;
        public bool IsNeedCheckBetOnWait { get { return Model.GetBool("IsNeedCheckBetOnWait"); } set { Model.Set("IsNeedCheckBetOnWait", value); } }

        /// <summary>
        /// Enter and bind calls here run for every concrete state, so each state logs its name on
        /// entry and reacts to the same events.
        /// </summary>
        protected AStatePlayerBaseRocket(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(EnterStats);
            Bind("OnStateChanged", OnStateChanged);
            Bind<PGameEvent>("OnGameEvent", OnGameEvent);
            Bind("OnBetDefaultChanged", OnBetDefaultChanged);
            Bind("OnLuckyBetEnd", OnLuckyBetEnd);
        }

        protected void EnterStats() {
            Stats.AddTimedAction("CurrentState", StateName, 0, keepForMaxMinutes: false);
        }

        /// <summary>
        /// A null round state is ignored. StateChanged runs before the hook, so subclasses see the
        /// new state before any transition. A Win phase goes to SetLoseState, and other phases call
        /// no hook.
        /// </summary>
        public void OnStateChanged() {
            var state = State;
            if (state == null) return;
            StateChanged(state);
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

        protected virtual void SetBetState() { }
        protected virtual void SetPlayState() { }
        protected virtual void SetLoseState() { }

        /// <summary>
        /// Checks run in order, and the first match returns. With BetArray {10,20,50,100}, Bet 50
        /// and balance 35, the possible bets are {10,20}, so the bet becomes 20 and BetIndex 1.
        /// With balance 5 none fit, so the bet drops to the minimum, 10, at index 0.
        /// </summary>
        public void CheckBetDegradation() {
            // Если юзер не жмет ставку слишком долго
            if (BetDegradationBlock) {
                SetDefaultBet();
                return;
            }

            // Если юзер в демо режиме и ставка == ставка по умолчанию, то пропускаем
            if (BalanceReal == 0 && Bet >= Model.GetInt("BetDefault")) {
                // A demo bet above the default is cut back to it. A bet equal to the default is
                // kept.
                if (Bet != Model.GetInt("BetDefault")) {
                    SetDefaultBet();
                }

                return;
            }

            // Если ставка больше, чем доступный баланс
            var balance = Model.GetLong(Field("Balance"));
            if (balance >= Bet) return;

            var bets = Model.Get<int[]>("BetArray");
            var possibleBets = bets.Where(b => balance >= b).ToList();
            var bet = bets.Min();

            if (possibleBets.Count() != 0) {
                bet = possibleBets.Max();
            }

            // BetIndex is always a position in BetArray. The chosen value comes from that array,
            // so IndexOf finds it.
            BetIndex = bets.ToList().IndexOf(bet);
        }

        /// <summary>
        /// Hook called by OnStateChanged with the non-null state before any phase hook runs.
        /// </summary>
        protected virtual void StateChanged(PPilotState state) { }

        /// <summary>
        /// Default return target after a failed request: Ready while bets are open, otherwise Wait.
        /// State must be non-null here.
        /// </summary>
        protected virtual string ReturnState() {
            if (State.GameState == PEventGameState.Bet) return "Ready";
            return "Wait";
        }

        /// <summary>
        /// Matches this place, the current round's UniqueId and any status except Cancel. State is
        /// read inside the lambda, so an empty list never touches it.
        /// </summary>
        protected bool TryFindPlayerBet(out PPilotBet bet) {
            bet = CurrentPilotBets.FirstOrDefault(b => b.Place == PlayerIndex && b.StateId == State.UniqueId && b.Status != PPilotBetStatus.Cancel);

            return bet != null;
        }

        /// <summary>
        /// Sent with each game request so the response carries balances. PlayersCount is cast to
        /// uint, so a negative model value would wrap.
        /// </summary>
        protected PClientRequest GetBalanceRequest() {
            return new PClientRequest {
                Module = PModule.PGamesPilot,
                PlayersCount = new PPlayersCount {
                    PlayerCount = (uint)Model.GetInt("PlayersCount")
                }
            };
        }

        /// <summary>
        /// The per-player flag makes this run once until OnBetDefaultChanged clears it, so repeated
        /// degradation checks do not keep resetting the bet. When BetDefault is not in BetArray,
        /// index 0 is used.
        /// </summary>
        protected void SetDefaultBet() {
            if (Model.GetBool(Field("SetDefaultBet"))) return;

            var defaultBet = Model.GetInt("BetDefault");
            BetIndex = BetArray.Contains(defaultBet) ? BetArray.IndexOf(defaultBet) : 0;
            Model.Set(Field("SetDefaultBet"), true);
        }

        /// <summary>
        /// Counts a stat when the balance moved differently from the expected delta. With
        /// balanceBefore 1000 and goal -50, a current 950 passes, but 1000 (delta 0 &gt; -50)
        /// counts ErrorBalanceDelta. A goal of 0 or more counts an error when the rise is smaller
        /// than the goal.
        /// </summary>
        protected void StatsCheckBalance(long balanceDeltaGoal, long balanceBefore, RepeatedField<PBalance> balances, string statPrefix, bool isExpiredBalance) {
            var playerBalance = balances.FirstOrDefault(b => b.Place == PlayerIndex);

            if (playerBalance == null) {
                Stats.AddStat($"{statPrefix}ErrorBalanceResponseNotFound", 1);
                return;
            }

            // For an expired response the server value is not used, and the local BalanceReal is
            // taken instead.
            var balanceCurrent = (long)(isExpiredBalance ? (ulong)BalanceReal : playerBalance.Value);

            if (balanceDeltaGoal >= 0) {
                if (balanceCurrent - balanceBefore < balanceDeltaGoal)
                    Stats.AddStat($"{statPrefix}ErrorBalanceDelta", 1);
            }
            else if (balanceCurrent - balanceBefore > balanceDeltaGoal)
            {
                Stats.AddStat($"{statPrefix}ErrorBalanceDelta", 1);
            }
        }

        /// <summary>
        /// SBetWait lowers BalanceOffset by the bet and stores the same amount in
        /// BalanceLuckyOffset for a lucky bet. Here the amount is added back only while the offset
        /// is still negative, and the lucky offset is always cleared.
        /// </summary>
        private void OnLuckyBetEnd() {
            Model.EventManager.Invoke(Event("BalanceUpAnim"));
            if (BalanceOffset < 0) {
                BalanceOffset += BalanceLuckyOffset;
            }

            BalanceLuckyOffset = 0;
        }

        private void OnGameEvent(PGameEvent ev) {
            // Only a positive balance change for this place counts as player activity for the idle
            // check.
            if (ev.Balance != null && ev.Balance.Place == PlayerIndex && ev.Balance.Amount > 0) {
                LastInputTime = DateTime.Now;
            }

            LogGameEvent(ev);
        }

        private void LogGameEvent(PGameEvent ev) {
            if (ev.Balance != null && ev.Balance.Place == PlayerIndex) {
                // An amount of zero or less is counted as a cash-out, and its absolute value is
                // summed.
                if (ev.Balance.Amount > 0) {
                    Stats.AddStat("GameEventCashIn", 1);
                    Stats.AddStat("GameEventCashInSum", ev.Balance.Amount);
                }
                else {
                    Stats.AddStat("GameEventCashOut", 1);
                    Stats.AddStat("GameEventCashOutSum", Math.Abs(ev.Balance.Amount));
                }
            }

            if (ev.Jackpot != null && ev.Jackpot.Place == PlayerIndex) {
                Stats.AddStat("GameEventJackpot", 1);
                Stats.AddStat("GameEventJackpotSum", ev.Jackpot.Amount);
            }

            if (ev.FinalBonus != null && ev.FinalBonus.Place == PlayerIndex) {
                Stats.AddStat("GameEventFinalBonus", 1);
                Stats.AddStat("GameEventFinalBonusSum", ev.FinalBonus.Amount);
            }

            // A global jackpot is counted only when its token matches this client's token and its
            // place matches this player.
            if (ev.GlobalJackpot != null && ev.GlobalJackpot.Token.Equals(GameClient.GetToken()) && ev.GlobalJackpot.Place == PlayerIndex) {
                Stats.AddStat("GameEventJackpotGlobal", 1);
                Stats.AddStat("GameEventJackpotGlobalSum", ev.GlobalJackpot.Amount);
            }
        }

        /// <summary>
        /// Counts as player activity and clears the SetDefaultBet guard, so the next degradation
        /// can apply the new default.
        /// </summary>
        private void OnBetDefaultChanged() {
            LastInputTime = DateTime.Now;
            Model.Set(Field("SetDefaultBet"), false);
        }

        /// <summary>
        /// State is read with null-conditionals, so logging works before the first round state
        /// arrives.
        /// </summary>
        protected override string GetLogMsg(string message) {
            return $"{base.GetLogMsg(message)}[StateId={State?.Id}][StateUniqId={State?.UniqueId}][State.Status={State?.GameState}][PlayerStatus={Status}][PlayerState={Parent.CurrentStateName}]";
        }
    }
}
