// Stand-in for the game server (a plain one): runs the rounds, holds each place's balance and the
// round's bets, and answers the seats' bet, un-bet and take requests as the server would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Google.Protobuf.Collections;
using org.ElvoMex.Core.Interface;
using org.ElvoMex.Core.Model;
using SolreTec.Common.Internal.Client;

namespace ZalmeNo.Internal.Proto.Stellar {
    public class PilotServer : IGameClientRequester<PPilotGameRequest> {
        private readonly DynamicModel _model;
        private readonly long[] _balances;
        private readonly List<PPilotBet> _bets = new List<PPilotBet>();
        private PPilotState _round = new PPilotState();
        private ulong _lastId;

        /// <summary>The next bet is lucky and costs nothing.</summary>
        public bool Lucky { get; set; }
        /// <summary>What a taken bet pays, times its amount.</summary>
        public double Rate { get; set; } = 1;

        /// <summary>Applies the game info to the model, as the client does on connecting.</summary>
        public PilotServer(DynamicModel model, int playersCount, int[] bets, int betDefault) {
            _model = model;
            _balances = new long[playersCount];
            model.Set("RocketGameClient", this);
            model.Set("PlayersCount", playersCount);
            model.Set("BetArray", bets);
            model.Set("BetDefault", betDefault);
            GameClient.Token = Guid.NewGuid().ToString();
            GameClient.Connected = true;
            model.Set("InfoApplied", true);
        }

        /// <summary>Moves the round to its next phase; a Bet phase starts a new round.</summary>
        public void Round(PEventGameState phase) {
            if (phase == PEventGameState.Bet) {
                _round = new PPilotState { Id = ++_lastId, UniqueId = ++_lastId };
                _bets.Clear();
            }

            _round.GameState = phase;
            _model.Set("State", _round);
            _model.EventManager.Invoke("OnStateChanged");
        }

        public IObservable<PClientResponse> Request(PPilotGameRequest request, PClientRequest balances) {
            PPilotBet bet;
            if (request.Bet != null) {
                var cost = Lucky ? 0 : (long)request.Bet.Bet;
                if (_balances[request.Bet.Place] < cost) return Refuse(PPilotStatus.InsufficientBalance);
                _balances[request.Bet.Place] -= cost;
                bet = new PPilotBet {
                    Id = ++_lastId, Place = request.Bet.Place, Bet = request.Bet.Bet, StateId = _round.UniqueId,
                    Status = PPilotBetStatus.Accept, IsLucky = Lucky
                };
                Lucky = false;
                _bets.Add(bet);
            }
            else if (request.UnBet != null) {
                bet = Find(request.UnBet.Place, request.UnBet.Id);
                if (bet == null) return Refuse(PPilotStatus.BetNotFound);
                if (bet.Status == PPilotBetStatus.Cancel) return Refuse(PPilotStatus.BetAlreadyCanceled);
                if (!bet.IsLucky) _balances[bet.Place] += (long)bet.Bet;
                bet.Status = PPilotBetStatus.Cancel;
            }
            else if (request.Take != null) {
                bet = Find(request.Take.Place, request.Take.Id);
                if (bet == null || bet.Status != PPilotBetStatus.Accept || bet.Win > 0) return Refuse(PPilotStatus.BetNotFound);
                bet.Win = (ulong)(bet.Bet * Rate);
                _balances[bet.Place] += (long)bet.Win;
            }
            else {
                return Refuse(PPilotStatus.BetRequireFieldEmpty);
            }

            _model.Set("PilotPlayerBets", _bets.Select(b => b.Clone()).ToList());
            _model.Set("AllServerBalancesRaw", Balances(_balances.Length));
            _model.EventManager.Invoke("OnPlayerBetRefresh");
            var response = new PClientResponse { Pilot = new PPilotGameResponse { Bet = bet.Clone() } };
            response.Balances.Add(Balances((int)balances.PlayersCount.PlayerCount));
            return Observable.Return(response);
        }

        /// <summary>Pushes a game event; a balance event (negative: cash-out) changes the place's balance.</summary>
        public void GameEvent(PGameEvent ev) {
            if (ev.Balance != null) {
                _balances[ev.Balance.Place] += ev.Balance.Amount;
                _model.EventManager.Invoke("OnUpdateBalance", Balances(_balances.Length));
            }

            _model.EventManager.Invoke("OnGameEvent", ev);
        }

        public void SetBetDefault(int bet) {
            _model.Set("BetDefault", bet);
            _model.EventManager.Invoke("OnBetDefaultChanged");
        }

        private PPilotBet Find(uint place, ulong id) => _bets.FirstOrDefault(b => b.Place == place && b.Id == id);

        private RepeatedField<PBalance> Balances(int count) {
            var balances = new RepeatedField<PBalance>();
            for (var place = 0; place < count; place++) balances.Add(new PBalance { Place = (uint)place, Value = (ulong)_balances[place] });
            return balances;
        }

        private static IObservable<PClientResponse> Refuse(PPilotStatus status) => Observable.Throw<PClientResponse>(new GameTcpException<PPilotStatus>(status));
    }
}
