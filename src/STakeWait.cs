/*
 * On entry, sends a take request for the held PilotBet and moves on by the reply: TakeWin on
 * success, and on error Play while the round is still in Play, otherwise Lose. The subscription is
 * kept in _request, so leaving the state, OnDisconnect or the round's end disposes it and a late
 * reply changes nothing.
 */
using System;
using org.ElvoMex.Core.Model;
using SolreTec.Common.Internal.Client;
using ZalmeNo.Internal.Proto.Stellar;
using UniRx;

namespace RocketGame.FsmPlayer {
    /// <summary>
    /// Sends the take request for the held PilotBet and waits for the win.
    /// </summary>
    public class STakeWait : AStatePlayerBaseRocket {
        private IDisposable _request;
        public override string StateName => "TakeWait";

        public STakeWait(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            AddExit(Exit);
            Bind("OnDisconnect", DisposeRequest);
        }

        public void Enter() {
            TakeWin();
        }

        private void Exit() {
            _request?.Dispose();
        }

        public void DisposeRequest() {
            _request?.Dispose();
        }

        private void TakeWin() {
            // With no connection no request is sent; the Change to Play runs Exit, which finds
            // _request null.
            if (!GameClient.Connected) {
                Stats.AddStat("TakeWinGameClientNotConnected", 1);
                // With no connection, the bet stays in play.
                Parent.Change("Play", false);
                return;
            }

            PlayerLogInfo($"TAKING WIN: {PilotBet}", "yellow");
            Stats.AddStat("TakeWinTryCount", 1);
            // This is read before the request, so StatsCheckBalance can compare it with the
            // balances in the reply.
            var balanceBefore = BalanceReal;

            _request = Client
                .Request(
                    new PPilotGameRequest {
                        Take = new PPilotTake {
                            Place = PilotBet.Place,
                            Id = PilotBet.Id
                        }
                    }, GetBalanceRequest())
                .ObserveOnMainThread()
                .Subscribe(
                    res => {
                        // The reply's bet replaces the held one, so Win is the server's figure.
                        PilotBet = res.Pilot.Bet;
                        StatsCheckBalance((long)PilotBet.Win, balanceBefore, res.Balances, "TakeWin", res.IsExpired);
                        Stats.AddStat("TakeWinSuccess", 1);
                        PlayerLogInfo("TAKE WIN SUCCESS", "green");

                        // The balance event is raised only when the reply carries balances and has
                        // not expired.
                        if (res.Balances.Count > 0 && !res.IsExpired)
                            Model.EventManager.Invoke("OnUpdateBalance", res.Balances);

                        // This Change runs Exit, which disposes the subscription this callback
                        // belongs to.
                        Parent.Change("TakeWin", false);
                    },
                    err => {
                        PlayerLogError($"TAKE WIN ERROR: {err}", "red");

                        if (err is GameTcpException<PPilotStatus> tcp)
                            Stats.AddStat("TakeWinError" + tcp.Status, 1);
                        else
                            Stats.AddStat("TakeWinErrorUnknown" + err.Message, 1);

                        Parent.Change(State.GameState == PEventGameState.Play ? "Play" : "Lose", false);
                    });
        }

        protected override void SetLoseState() {
            // The round is over, so a late reply is dropped.
            DisposeRequest();
            Parent.Change("Lose", false);
        }
    }
}
