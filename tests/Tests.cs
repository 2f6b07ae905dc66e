/*
 * Drives a two-seat Host through text commands and checks each seat's state machine, model fields
 * and stats after each step. xUnit creates a new Tests instance for each test, so every test
 * starts from a fresh Host. Run feeds semicolon-separated commands one at a time and fails on any
 * command the host answers with its usage text. Get and Set go through Host.Field to reach one
 * seat's copy of a model key, while keys such as BetArray, State and RocketGameClient are read or
 * set directly on the shared model. Refuser takes the game client's place in the model so that
 * later requests fail with a chosen exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Google.Protobuf.Collections;
using org.ElvoMex.Core.Interface;
using RocketGame.Example;
using SolreTec.Common.Device;
using SolreTec.Common.GameComponents.Stats;
using SolreTec.Common.Internal.Client;
using SolreTec.GameStats;
using Xunit;
using ZalmeNo.Internal.Proto.Stellar;

/// <summary>The seats as the start joins them; one class, so the tests run one at a time.</summary>
public class Tests {
    /// <summary>
    /// Two seats, so the tests can check that one seat's events and settings leave the other seat
    /// alone.
    /// </summary>
    private readonly Host _host = new Host(2);

    /// <summary>
    /// Commands are split on ';' only, so spaces around each command reach Host.Run unchanged.
    /// </summary>
    private void Run(string commands) {
        foreach (var line in commands.Split(';')) Assert.NotEqual(Host.Usage, _host.Run(line));
    }

    /// <summary>
    /// Seat 0 is the default for every helper, so a call with no seat argument checks the first
    /// seat.
    /// </summary>
    private string State(int seat = 0) => _host.Seats[seat].Fsm.CurrentStateName;
    /// <summary>
    /// Host.Field turns a seat number and a key into the model key for that seat's copy of the
    /// value.
    /// </summary>
    private T Get<T>(string key, int seat = 0) => _host.Model.Get<T>(_host.Field(seat, key));
    private void Set(string key, object value, int seat = 0) => _host.Model.Set(_host.Field(seat, key), value);
    /// <summary>
    /// A stat that was never recorded reads as the default value, so tests can assert 0 for events
    /// that did not happen.
    /// </summary>
    private long Stat(string name, int seat = 0) => Get<GameStats>("GameStats", seat).GetValueOrDefault(name);
    /// <summary>
    /// The bet value is the shared BetArray entry at the seat's BetIndex. From the tests, index 0
    /// gives 10, the default gives 20 and index 3 gives 100.
    /// </summary>
    private int Bet(int seat = 0) => _host.Model.Get<int[]>("BetArray")[Get<int>("BetIndex", seat)];
    /// <summary>
    /// Every request made after this call fails, until a test puts another client back under
    /// RocketGameClient.
    /// </summary>
    private void Refuse(Exception error) => _host.Model.Set("RocketGameClient", new Refuser(error));
    private static GameTcpException<PPilotStatus> Refusal(PPilotStatus status) => new GameTcpException<PPilotStatus>(status);

    /// <summary>
    /// Returns the list it stored, and later tests add bets to that list before the next refresh or
    /// round.
    /// </summary>
    private List<PPilotBet> ListBets(params PPilotBet[] bets) {
        var list = bets.ToList();
        _host.Model.Set("PilotPlayerBets", list);
        return list;
    }

    private class Refuser : IGameClientRequester<PPilotGameRequest> {
        private readonly Exception _error;
        public Refuser(Exception error) { _error = error; }
        /// <summary>
        /// Ignores the request and balances, and returns an observable that fails with the stored
        /// exception as soon as it is subscribed.
        /// </summary>
        public IObservable<PClientResponse> Request(PPilotGameRequest request, PClientRequest balances) => Observable.Throw<PClientResponse>(_error);
    }

    [Fact]
    public void SeatStart() {
        // With InfoApplied false, neither seat leaves Init, even after a bet round and a second of
        // waiting.
        _host.Model.Set("InfoApplied", false);
        Run("cashin 0 100; round bet; wait 1");
        Assert.Equal("Init", State());
        _host.Model.Set("InfoApplied", true);
        Run("wait 1");
        Assert.Equal(new[] { "Ready", "Ready" }, new[] { State(0), State(1) });
        Assert.Equal(10, Bet(0)); // active: the last bet index stays
        Assert.Equal(20, Bet(1)); // idle since the start: the default bet
    }

    [Fact]
    public void PlaceABet() {
        // The reply to a placed bet arrives only after a wait, so the seat stays in BetWait until
        // wait 0.1 has run.
        Run("round bet; cashin 0 500; release 0");
        Assert.Equal("BetWait", State());
        Run("wait 0.1");
        Assert.Equal("Bet", State());
        // Worked numbers: a cash-in of 500 minus the default bet of 20 gives 480.
        Assert.Equal(480L, Get<long>("Balance"));
        Assert.Equal(20L, Get<long>("PlayBet"));
    }

    [Fact]
    public void RefusedBet() {
        Run("round bet; release 0; wait 0.1");
        Assert.Equal("Error", State());
        Assert.Equal("Not enough balance for this bet", Get<string>("Error"));
        Run("wait 2");
        Assert.Equal("Ready", State());
    }

    [Fact]
    public void LostReply() {
        // The connection drops right after the release. The seat is still in BetWait 0.3 s later
        // and reaches Bet by 0.6 s.
        Run("round bet; cashin 0 100; release 0; disconnect; connect; wait 0.3");
        Assert.Equal("BetWait", State());
        Run("wait 0.3");
        Assert.Equal("Bet", State());
        // A second drop during a later bet still lets the seat follow the round into Play.
        Run("round play; round win; round bet; release 0; disconnect; connect; round play");
        Assert.Equal("Play", State());
    }

    [Fact]
    public void LuckyBet() {
        // The lucky bet leaves Balance at 100 and puts the 20 into BalanceOffset. The second
        // release finds the seat still in Bet, so it does not cancel.
        Run("round bet; cashin 0 100; lucky; release 0; wait 0.1; release 0");
        Assert.Equal("Bet", State()); // cancel blocked
        Assert.Equal(100L, Get<long>("Balance"));
        Assert.Equal(-20L, Get<long>("BalanceOffset"));
        Run("luckyend 0");
        Assert.Equal(0L, Get<long>("BalanceOffset"));
        Run("release 0; wait 0.1");
        Assert.Equal("Ready", State());
        Assert.Equal(100L, Get<long>("Balance"));
    }

    [Fact]
    public void OnLuckyBetEnd_OnlyItsSeat() {
        // A lucky-bet end for seat 1 leaves seat 0's offset of -20 in place.
        Run("round bet; cashin 0 100; lucky; release 0; wait 0.1; luckyend 1");
        Assert.Equal(-20L, Get<long>("BalanceOffset"));
    }

    [Fact]
    public void CancelABet() {
        // A cancel sent while disconnected only counts a stat and keeps the bet. After
        // reconnecting, the cancel refunds the 20.
        Run("round bet; cashin 0 100; release 0; wait 0.1; disconnect; release 0");
        Assert.Equal("Bet", State());
        Assert.Equal(1, Stat("CancelBetGameClientNotConnected"));
        Run("connect; release 0; wait 0.1");
        Assert.Equal("Ready", State());
        Assert.Equal(100L, Get<long>("Balance"));
    }

    [Fact]
    public void RoundAndLoss() {
        var logged = new List<BetStatus>();
        // The handler's signature must match the event's arguments: seat, status, id, bet and
        // delay. It records only the status.
        _host.Model.EventManager.Bind("OnLogAction", new Action<int, BetStatus, ulong, PPilotBet, float>((seat, status, id, bet, delay) => logged.Add(status)));
        Run("round bet; cashin 0 100; release 0; wait 0.1; round play");
        Assert.Equal("Play", State());
        Run("round win");
        Assert.Equal("Lose", State());
        Assert.Equal(BetStatus.Lose, logged[0]);
        Run("round bet");
        Assert.Equal("Ready", State());
    }

    [Fact]
    public void TakeTheWin() {
        // Taking at rate 2.5 on a bet of 20 pays 50, so the balance goes from 80 to 130.
        Run("round bet; cashin 0 100; release 0; wait 0.1; round play; rate 2.5; release 0");
        Assert.Equal("TakeWait", State());
        Run("wait 0.1");
        Assert.Equal("TakeWin", State());
        Assert.Equal(130L, Get<long>("Balance"));
        Run("round win; round bet");
        Assert.Equal("Ready", State());
    }

    [Fact]
    public void BetDegradation() {
        // A balance of 35 cannot cover the bet at index 3 (100). At the next bet round the seat
        // falls back to 20, which fits.
        Run("cashin 0 35; round bet");
        Set("BetIndex", 3);
        Run("round play; round win; round bet");
        Assert.Equal(20, Bet());
    }

    [Fact]
    public void GameEvents() {
        // A negative cash-in counts as a cash-out with a positive sum: -20 adds 1 to
        // GameEventCashOut and 20 to its sum. The jackpot for seat 1 is kept out of seat 0's
        // stats.
        Run("cashin 0 50; cashin 0 -20; jackpot 0 7; bonus 0 8; global 0 9; jackpot 1 3");
        var expected = new Dictionary<string, long> {
            ["GameEventCashIn"] = 1, ["GameEventCashInSum"] = 50, ["GameEventCashOut"] = 1, ["GameEventCashOutSum"] = 20,
            ["GameEventJackpot"] = 1, ["GameEventJackpotSum"] = 7, ["GameEventFinalBonus"] = 1, ["GameEventFinalBonusSum"] = 8,
            ["GameEventJackpotGlobal"] = 1, ["GameEventJackpotGlobalSum"] = 9
        };
        Assert.All(expected, stat => Assert.Equal(stat.Value, Stat(stat.Key)));
        Assert.True(DateTime.Now - Get<DateTime>("LastInputTime") < TimeSpan.FromMinutes(1));
        // Seat 1 had only a jackpot event, which leaves its LastInputTime at the default value.
        Assert.Equal(default, Get<DateTime>("LastInputTime", 1));
    }

    [Fact]
    public void DefaultBetChange() {
        // The first default-bet change and a zero default do not clear the flag. The later change
        // to 50 clears it.
        Run("round bet; default 0; default 50");
        Assert.False(Get<bool>("SetDefaultBet"));
        Set("SetDefaultBet", true);
        Run("default 100");
        Assert.False(Get<bool>("SetDefaultBet"));
    }

    [Fact]
    public void BorderSettings() {
        // Borders from both seats are flattened seat by seat, so the first two values belong to
        // seat 0 and the last two to seat 1.
        Assert.Equal(new[] { false, true, true, false }, _host.Borders.SelectMany(b => b.Select(border => border.activeSelf)));
    }

    [Fact]
    public void CheckBetDegradation_IdleDemoAndNothingFits() {
        Run("cashin 0 5; cashin 1 1000; round bet");
        Assert.Equal(10, Bet(0));
        Set("BetIndex", 3, 0);
        Set("BetIndex", 3, 1);
        Set("SetDefaultBet", false, 1);
        // 301 seconds with no input makes seat 1 count as idle.
        Set("LastInputTime", DateTime.Now.AddSeconds(-301), 1);
        Run("round play; round win; round bet");
        Assert.Equal(10, Bet(0)); // nothing fits: the smallest bet
        Assert.Equal(20, Bet(1)); // idle: the default bet, though 100 fits
        Set("BetIndex", 3, 0);
        // Cashing out the remaining 5 leaves seat 0 with an empty balance, which the test calls
        // demo.
        Run("cashin 0 -5; round play; round win; round bet");
        Assert.Equal(20, Bet(0)); // demo: back to the default
    }

    [Fact]
    public void StatsCheckBalance_GoalsAndMissingBalance() {
        Run("round bet; cashin 0 100; cashin 1 100; release 0; wait 0.1");
        Assert.Equal(0, Stat("PlaceBetErrorBalanceDelta"));
        Run("release 0");
        // BetIndex changes between the request and the reply, so the balance check expects the new
        // bet's amount instead of the 20 actually moved.
        Set("BetIndex", 3);
        Run("wait 0.1");
        Assert.Equal(1, Stat("CancelBetErrorBalanceDelta")); // 20 back, 100 expected
        Set("BetIndex", 0);
        Run("release 0");
        Set("BetIndex", 3);
        Run("wait 0.1");
        Assert.Equal(1, Stat("PlaceBetErrorBalanceDelta")); // 10 taken, 100 expected
        // Only one player counted, so the balance lookup for seat 1 finds nothing and counts a
        // response-not-found stat.
        _host.Model.Set("PlayersCount", 1);
        Run("release 1; wait 0.1");
        Assert.Equal(1, Stat("PlaceBetErrorBalanceResponseNotFound", 1));
    }

    [Fact]
    public void TryFindPlayerBet_OnlyThisSeatsLiveBetOfThisRound() {
        // Seat 0 has no balance, so this release ends in Error and the seat never holds an
        // accepted bet.
        Run("round bet; release 0; wait 0.1; round play");
        var round = _host.Model.Get<PPilotState>("State").UniqueId;
        var bets = ListBets(
            new PPilotBet { Place = 2, StateId = round },
            new PPilotBet { Place = 0, StateId = round + 1 },
            new PPilotBet { Place = 0, StateId = round, Status = PPilotBetStatus.Cancel });
        _host.Model.EventManager.Invoke("OnPlayerBetRefresh");
        // None of the three listed bets matches seat 0, because they have the wrong place, the
        // wrong round or a cancelled status. Seat 1 finds no bet either and waits.
        Assert.Equal(new[] { "Error", "Wait" }, new[] { State(0), State(1) });
        bets.Add(new PPilotBet { Place = 0, StateId = round, Bet = 20 });
        bets.Add(new PPilotBet { Place = 1, StateId = round });
        _host.Model.EventManager.Invoke("OnPlayerBetRefresh");
        Assert.Equal(new[] { "Play", "Play" }, new[] { State(0), State(1) });
        Assert.Equal(20UL, Get<PPilotBet>("PilotBet").Bet);
    }

    [Fact]
    public void BetWait_Refusals() {
        Run("round bet; disconnect; release 0");
        Assert.Equal("Ready", State());
        Assert.Equal(1, Stat("PlaceBetGameClientNotConnected"));
        Run("connect");
        Refuse(new InvalidOperationException("down"));
        Run("release 0; wait 0.1");
        Assert.Equal("Ready", State());
        // The stat name for an unknown error is the prefix followed by the exception message, here
        // "down".
        Assert.Equal(1, Stat("PlaceBetErrorUnknowndown"));
        Refuse(Refusal(PPilotStatus.BetNotFound));
        Run("release 0; wait 0.1");
        Assert.Equal("Wait", State());
        var round = _host.Model.Get<PPilotState>("State").UniqueId;
        var bets = ListBets(new PPilotBet { Place = 1, StateId = round });
        // An empty balance list still lets a bet that the server lists for this round take seat 1
        // into Bet.
        _host.Model.Set("AllServerBalancesRaw", new RepeatedField<PBalance>());
        Run("release 1; wait 0.1");
        Assert.Equal("Bet", State(1));
        bets.Add(new PPilotBet { Place = 0, StateId = round });
        Run("round play");
        Assert.Equal("Play", State(0));
    }

    [Fact]
    public void CancelBet_Refusals() {
        Run("round bet; cashin 0 100; release 0; wait 0.1");
        Refuse(Refusal(PPilotStatus.BetNotFound));
        Run("release 0; wait 0.1");
        // A BetNotFound refusal keeps the bet while the server list still holds it. Once the list
        // is empty, the same refusal ends the bet.
        Assert.Equal("Bet", State()); // the server still lists the accepted bet
        ListBets();
        Run("release 0; wait 0.1");
        Assert.Equal("Ready", State());
        Assert.Equal(2, Stat("CancelBetErrorBetNotFound"));
    }

    [Fact]
    public void TakeWait_NotConnectedRefusedAndDropped() {
        Run("round bet; cashin 0 100; release 0; wait 0.1; round play; disconnect; release 0");
        Assert.Equal("Play", State());
        Assert.Equal(1, Stat("TakeWinGameClientNotConnected"));
        Run("connect");
        Refuse(Refusal(PPilotStatus.BetNotFound));
        Run("release 0; wait 0.1");
        Assert.Equal("Play", State());
        Assert.Equal(1, Stat("TakeWinErrorBetNotFound"));
        // Puts the host's real server back as the client, undoing the earlier Refuse call.
        _host.Model.Set("RocketGameClient", _host.Server);
        Run("release 0; disconnect; connect; wait 0.1");
        Assert.Equal("TakeWait", State());
        Run("round win");
        Assert.Equal("Lose", State());
        // After the take request, the round ends in Lose and no win is paid, so the balance stays
        // at 100 minus the bet of 20.
        Assert.Equal(80L, Get<long>("Balance"));
    }

    [Fact]
    public void Error_ReleaseInBetAndPlayPhases() {
        // The first releases fail with no balance and leave both seats in Error. After the
        // cash-in, seat 0's release goes on to Ready and places the bet.
        Run("round bet; release 0; release 1; wait 0.1; cashin 0 100; release 0");
        Assert.Equal("BetWait", State(0)); // the release is passed on to Ready, which places the bet
        Run("round play; release 1");
        Assert.Equal("Wait", State(1));
    }

    [Fact]
    public void OnBetDefaultChanged_TheFirstValueAndAZeroDefaultDoNotReachTheStates() {
        // Here 50 is the first value, so it is dropped along with both zeros, and the flag set
        // earlier stays true until 100 arrives.
        Run("round bet; default 50; default 0; default 0");
        Assert.True(Get<bool>("SetDefaultBet"));
        Run("default 100");
        Assert.False(Get<bool>("SetDefaultBet"));
    }
}
