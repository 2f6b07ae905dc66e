/*
 * Cancels the player's placed bet on the server. Enter sends an UnBet for the stored PilotBet id
 * and place. On success it checks the refund, clears PilotBet, forwards balances and goes to
 * Ready. Failures return through an overridden ReturnState that checks the round phase and whether
 * an accepted bet still exists. The request is disposed on exit, on disconnect and when the round
 * leaves the betting phase.
 */
using System;
using Google.Protobuf;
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
    public class SCancelBet : AStatePlayerBaseRocket {
        private IDisposable _request;
        public override string StateName => "BetCancel";

        public SCancelBet(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            AddExit(Exit);
            Bind("OnDisconnect", DisposeRequest);
        }

        public void Enter() {
            CancelBet();
        }

        private void Exit() {
            _request?.Dispose();
        }

        public void DisposeRequest() {
            _request?.Dispose();
        }

        private void CancelBet() {
            // Without a connection the bet stays placed, so the player goes back to Bet.
            if (!GameClient.Connected) {
                Stats.AddStat("CancelBetGameClientNotConnected", 1);
                Parent.Change("Bet", false);
                return;
            }

            PlayerLogInfo($"CANCELING BET: {PilotBet}", "yellow");
            Stats.AddStat("CancelBetTryCount", 1);
            // Captured per attempt and read inside the response callback.
            var balanceBefore = BalanceReal;

            _request = Client
                .Request(
                    new PPilotGameRequest {
                        UnBet = new PPilotUnBet {
                            Place = PilotBet.Place,
                            Id = PilotBet.Id
                        }
                    }, GetBalanceRequest())
                .ObserveOnMainThread()
                .Subscribe(
                    res => {
                        // A normal cancel expects the balance to rise by Bet, and a lucky bet
                        // expects no change. This runs before PilotBet is cleared because it reads
                        // IsLucky.
                        StatsCheckBalance(PilotBet.IsLucky ? 0 : Bet, balanceBefore, res.Balances, "CancelBet", res.IsExpired);
                        PilotBet = null;
                        Stats.AddStat("CancelBetSuccess", 1);
                        PlayerLogInfo("CANCEL BET SUCCESS", "green");

                        if (res.Balances.Count > 0 && !res.IsExpired)
                            Model.EventManager.Invoke("OnUpdateBalance", res.Balances);

                        Parent.Change("Ready", false);
                    },
                    err => {
                        PlayerLogError($"CANCEL BET ERROR: {err}", "red");

                        if (err is GameTcpException<PPilotStatus> tcp) {
                            Stats.AddStat("CancelBetError" + tcp.Status, 1);

                            switch (tcp.Status) {
                                case PPilotStatus.InsufficientBalance:
                                    Model.Set(Field("Error"), Translation.Text.Get("app.error.balance"));
                                    Parent.Change("Error", false);
                                    break;
                                // The bet is already gone or unknown on the server, so the target
                                // is chosen from the round phase and the current bet list.
                                case PPilotStatus.BetNotFound:
                                case PPilotStatus.BetAlreadyCanceled:
                                    Parent.Change(ReturnState(), false);
                                    break;
                                default:
                                    Stats.AddStat("CancelBetErrorUnknown" + err.Message, 1);
                                    Parent.Change(ReturnState(), false);
                                    break;
                            }
                        }
                        else {
                            Stats.AddStat("CancelBetErrorUnknown" + err.Message, 1);
                            Parent.Change(ReturnState(), false);
                        }
                    });
        }

        /// <summary>
        /// While bets are open, an accepted bet for this round means the cancel did not happen, so
        /// the player returns to Bet. Otherwise Ready. The Play phase maps to Play, and any other
        /// phase to Lose.
        /// </summary>
        protected override string ReturnState() {
            switch (State.GameState) {
                case PEventGameState.Bet:
                    if (TryFindPlayerBet(out var b) && b.Status == PPilotBetStatus.Accept)
                        return "Bet";

                    return "Ready";
                case PEventGameState.Play:
                    return "Play";
                default:
                    return "Lose";
            }
        }

        protected override void SetLoseState() {
            DisposeRequest();
            Parent.Change("Wait", false);
        }

        protected override void SetPlayState() {
            DisposeRequest();
            Parent.Change("Wait", false);
        }
    }
}
