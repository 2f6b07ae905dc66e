/*
 * Sends the player's bet to the server and waits for the result. Enter makes a new transaction id,
 * records the balance, and sends one request together with a balance request. A success, or an
 * accepted bet later found in CurrentPilotBets by the polling loop, goes through FindSuccessBet to
 * Bet. Errors are sorted into Error, Wait or ReturnState. The pending subscription is disposed on
 * exit, on disconnect and when the round moves on, so a late response cannot change state
 * afterwards.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using org.ElvoMex.Core.FiniteStateMachine;
using SolreTec.Common.Internal.Client;
using ZalmeNo.Internal.Proto.Stellar;
using UniRx;
using UnityEngine;
using org.ElvoMex.Core;
using org.ElvoMex.Core.Interface;
using org.ElvoMex.Core.Model;
using org.ElvoMex.Tools.Internal;

namespace RocketGame.FsmPlayer {
    public class SBetWait : AStatePlayerBaseRocket {
        /// <summary>
        /// A new GUID is made on each entry, so every placement attempt gets its own transaction
        /// id.
        /// </summary>
        private ByteString _trx;
        private IDisposable _request;
        /// <summary>
        /// Real balance at entry, used by StatsCheckBalance to check how much the server moved it.
        /// </summary>
        private long _balanceBefore;
        public override string StateName => "BetWait";

        public SBetWait(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            AddExit(Exit);
            // Polls for a bet that the server accepted but whose response did not reach this
            // state.
            AddLoop(CheckCurrentBets, 0.2f, 0.5f);
            Bind("OnDisconnect", DisposeRequest);
        }

        public void Enter() {
            IsNeedCheckBetOnWait = true;
            _trx = ByteString.CopyFrom(Guid.NewGuid().ToByteArray());
            _balanceBefore = BalanceReal;
            PlaceBet();
        }

        private void Exit() {
            _request?.Dispose();
        }

        private void DisposeRequest() {
            _request?.Dispose();
        }

        private void PlaceBet() {
            // Without a connection no request is sent, and the state returns at once to Ready or
            // Wait.
            if (!GameClient.Connected) {
                Stats.AddStat("PlaceBetGameClientNotConnected", 1);
                Parent.Change(ReturnState(), false);
                return;
            }

            PlayerLogInfo($"PLACING BET: {Bet}", "yellow");
            Stats.AddStat("PlaceBetTryCount", 1);

            // The subscription is kept so Exit, a disconnect or a round change can drop it.
            // Callbacks are moved to the main thread before they touch the model or the FSM.
            _request = Client
                .Request(
                    new PPilotGameRequest {
                        Trx = _trx,
                        Bet = new PPilotBet {
                            Place = (uint)PlayerIndex,
                            Bet = (uint)Bet
                        }
                    }, GetBalanceRequest())
                .ObserveOnMainThread()
                .Subscribe(
                    res => {
                        // A response without a bet counts as no placement, so the balance is
                        // expected to be unchanged (goal 0).
                        if (res.Pilot.Bet == null) {
                            Stats.AddStat("PlaceBetErrorNull", 1);
                            GoToWait();
                            StatsCheckBalance(0, _balanceBefore, res.Balances, "PlaceBetErrorNull", res.IsExpired);
                            return;
                        }

                        FindSuccessBet(res.Pilot.Bet, res.Balances, res.IsExpired);

                        // Balances are passed on only when present and not expired.
                        if (res.Balances.Count > 0 && !res.IsExpired)
                            Model.EventManager.Invoke("OnUpdateBalance", res.Balances);
                    },
                    err => {
                        PlayerLogError($"PLACE BET ERROR: {err}", "red");

                        if (err is GameTcpException<PPilotStatus> tcp) {
                            Stats.AddStat("PlaceBetError" + tcp.Status, 1);

                            switch (tcp.Status) {
                                case PPilotStatus.InsufficientBalance:
                                    Model.Set(Field("Error"), Translation.Text.Get("app.error.balance"));
                                    Parent.Change("Error", false);
                                    break;
                                // These statuses can arrive while the bet was in fact registered.
                                // When the round's bet list has one, it is taken as the success,
                                // otherwise the player waits.
                                case PPilotStatus.BetRequireFieldEmpty:
                                case PPilotStatus.BetNotFound:
                                case PPilotStatus.BetAlreadyCanceled:
                                    if (TryFindPlayerBet(out var bet)) {
                                        Stats.AddStat("BetIncorrectlyHandleStateBetWait", 1);
                                        PlayerLogWarn($"FOUND INCORRECTLY HANDLE BET in BetWait state: {bet}");

                                        FindSuccessBet(bet, Model.Get<RepeatedField<PBalance>>("AllServerBalancesRaw"), false);
                                    }
                                    else
                                        GoToWait();
                                    break;
                                default:
                                    Parent.Change(ReturnState(), false);
                                    break;
                            }
                        }
                        else {
                            // For errors that are not server status errors, the help is forced
                            // visible, and the message becomes part of the stat name.
                            Model.EventManager.Invoke(Event("HelpHardSetActive"), true);
                            Stats.AddStat("PlaceBetErrorUnknown" + err.Message, 1);
                            Parent.Change(ReturnState(), false);
                        }
                    });
        }

        /// <summary>
        /// Shared by the response, the error path and the polling loop, so every success path ends
        /// in Bet. With Bet 50 and a balance of 1000 before, a normal bet expects at most 950
        /// afterwards. A lucky bet expects no change and instead lowers BalanceOffset by 50, with
        /// the 50 stored for OnLuckyBetEnd.
        /// </summary>
        private void FindSuccessBet(PPilotBet bet, RepeatedField<PBalance> balances, bool isExpired) {
            PilotBet = bet;
            PlayerLogInfo("PLACE BET SUCCESS", "green");
            Stats.AddStat("PlaceBetSuccess", 1);

            if (bet.IsLucky) {
                Stats.AddStat("PlaceBetLucky", 1);
                StatsCheckBalance(0, _balanceBefore, balances, "PlaceBetLucky", isExpired);
                BalanceLuckyOffset = Bet;
                BalanceOffset -= Bet;
                Model.EventManager.Invoke(Event("OnLuckyBetEvent"));
            }
            else {
                StatsCheckBalance(Bet * -1, _balanceBefore, balances, "PlaceBet", isExpired);
                Stats.AddStat("PlaceBetSum", (long)bet.Bet);
            }

            Parent.Change("Bet", false);
        }

        private void CheckCurrentBets() {
            // Only an Accept status counts here, so a pending bet does not end the wait.
            if (TryFindPlayerBet(out var bet) && bet.Status == PPilotBetStatus.Accept) {
                PlayerLogInfo("FOUND INCORRECTLY HANDLE BET in BetWait", "yellow");
                Stats.AddStat("PlaceBetSuccessUnhandled", 1);
                FindSuccessBet(bet, Model.Get<RepeatedField<PBalance>>("AllServerBalancesRaw"), false);
            }
        }

        /// <summary>
        /// The round left the betting phase before a response came, so the request is dropped and
        /// the player waits.
        /// </summary>
        protected override void SetLoseState() {
            DisposeRequest();
            GoToWait();
        }

        protected override void SetPlayState() {
            DisposeRequest();
            GoToWait();
        }

        private void GoToWait() {
            Parent.Change("Wait", false);
        }
    }
}
