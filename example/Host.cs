/*
 * Drives a number of seats from text commands against a PilotServer. The constructor puts a new
 * shared DynamicModel into Settings before anything reads it and fixes the frame time. It then
 * creates the server on that model and, for each seat, sets private fields of its view and script
 * by reflection and starts it. Run turns one command into a server round or event, a button
 * release on a seat's device, a model event or a Wait, then reports each seat from model values
 * under keys built by Field. Wait advances time in frames.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using org.ElvoMex.Core;
using org.ElvoMex.Core.Model;
using RocketGame.FsmPlayer;
using RocketGame.UI.Players;
using SolreTec.Common.Device;
using SolreTec.Common.Internal.Client;
using SolreTec.Common.SingleGames;
using UniRx;
using UnityEngine;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.Example {
    /// <summary>
    /// Does the hosts' part for the seats: Unity's (creating the scripts, setting their serialized fields,
    /// Start and the frames), the game server's and the devices'.
    /// </summary>
    public class Host {
        public const string Usage = "usage: round bet|play|win | release I | wait S | cashin I AMOUNT | jackpot|bonus|global I AMOUNT"
            + " | rate X | lucky | default BET | luckyend I | disconnect | connect | stats I";
        public readonly PilotServer Server;
        public readonly RocketPlayerMain[] Seats;
        /// <summary>Each seat view's left and right border.</summary>
        public readonly GameObject[][] Borders;
        public DynamicModel Model => Settings.Model;

        public Host(int count) {
            // This must come first: the server, PlayerDevice.Press and each seat's Start all reach
            // the model through Settings.Model, so they need this one instance.
            Settings.Model = new DynamicModel();
            // Wait divides seconds by this value, so "wait 1" runs 10 frames.
            Time.deltaTime = 0.1f;
            // There are four bet amounts, with 20 as the default; the constructor writes them to
            // the model as BetArray and BetDefault, gives GameClient a token and marks it
            // connected.
            Server = new PilotServer(Model, count, new[] { 10, 20, 50, 100 }, 20);
            Seats = new RocketPlayerMain[count];
            Borders = new GameObject[count][];
            for (var i = 0; i < count; i++) {
                Borders[i] = new[] { new GameObject(), new GameObject() };
                var view = new RocketPlayer();
                // The view's borders and the seat's view are private serialized fields, so they
                // are filled by reflection before Start.
                SetField(view, "_borderLeft", Borders[i][0]);
                SetField(view, "_borderRight", Borders[i][1]);
                Seats[i] = new RocketPlayerMain { Index = i };
                SetField(Seats[i], "_rocketPlayer", view);
                // Start is called by hand, after the fields are set.
                Seats[i].Start();
                Seats[i].SetBorderSettings(count, i);
            }
        }

        private static void SetField(object target, string name, object value) {
            // This looks only at instance fields of target's runtime type; a renamed field makes
            // GetField return null, and SetValue then throws.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        /// <summary>
        /// For example, Field(1, "Balance") gives "Balance_1".
        /// </summary>
        public string Field(int seat, string key) => AStatePlayerBase.Key(seat, key);

        /// <summary>Runs one command line and returns what it prints: a line a seat after it.</summary>
        public string Run(string line) {
            // Repeated spaces give no empty arguments; an empty line has no first word and falls
            // to the default case.
            var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var printed = "";
            try {
                switch (args.FirstOrDefault()) {
                    // The phase name is matched ignoring case; a name that does not parse falls to
                    // the default case, and a missing one throws IndexOutOfRangeException.
                    case "round" when Enum.TryParse<PEventGameState>(args[1], true, out var phase): Server.Round(phase); break;
                    case "release":
                        // A press followed by a release raises OnDeviceEvent twice for this seat;
                        // only the release (false) moves Ready or Play on.
                        var device = Model.Get<PlayerDevice>(Field(SeatOf(args), "PlayerDevice"));
                        device.Press(ECustomInputCode.FirstButton, true);
                        device.Press(ECustomInputCode.FirstButton, false);
                        break;
                    // The invariant culture reads "0.5" the same way under any locale.
                    case "wait": Wait(double.Parse(args[1], CultureInfo.InvariantCulture)); break;
                    // For example, "cashin 1 500" adds 500 to place 1's server balance and raises
                    // OnUpdateBalance.
                    case "cashin": Server.GameEvent(new PGameEvent { Balance = Amount(args) }); break;
                    case "jackpot": Server.GameEvent(new PGameEvent { Jackpot = Amount(args) }); break;
                    case "bonus": Server.GameEvent(new PGameEvent { FinalBonus = Amount(args) }); break;
                    case "global": Server.GameEvent(new PGameEvent { GlobalJackpot = Amount(args) }); break;
                    case "rate": Server.Rate = double.Parse(args[1], CultureInfo.InvariantCulture); break;
                    case "lucky": Server.Lucky = true; break;
                    case "default": Server.SetBetDefault(int.Parse(args[1])); break;
                    case "luckyend": Model.EventManager.Invoke("OnLuckyBetEnd", int.Parse(args[1])); break;
                    case "disconnect":
                        // The flag is cleared before the event, so OnDisconnect handlers already
                        // see no connection.
                        GameClient.Connected = false;
                        Model.EventManager.Invoke("OnDisconnect");
                        break;
                    // This only sets the flag; no event is raised.
                    case "connect": GameClient.Connected = true; break;
                    case "stats":
                        // This is null until the seat has recorded a stat; the ?? then prints no
                        // counters.
                        var stats = Model.Get<SolreTec.GameStats.GameStats>(Field(SeatOf(args), "GameStats"));
                        printed = $"stats {args[1]}: " + string.Join(" ", stats?.Select(s => $"{s.Key}={s.Value}") ?? new string[0]) + "\n";
                        break;
                    default: return Usage;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) {
                // Other failures, such as an OverflowException from a too-large number, are not
                // caught here.
                return Usage;
            }

            // The stats text ends in "\n", so it comes before the seat lines; there is no trailing
            // newline.
            return printed + string.Join("\n", Seats.Select(seat => SeatLine(seat.Index)));
        }

        /// <summary>Lets seconds pass in frames of 0.1 s: the main-thread queue, then every seat.</summary>
        public void Wait(double seconds) {
            // The bound is recomputed each pass; for example, "wait 0.04" gives Math.Round(0.4) =
            // 0 frames.
            for (var frame = 0; frame < Math.Round(seconds / Time.deltaTime); frame++) {
                // Queued main-thread work, such as replies observed with ObserveOnMainThread, runs
                // before the seats update in the same frame.
                MainThreadDispatcher.Update();
                foreach (var seat in Seats) seat.Update();
            }
        }

        /// <summary>The seat a command names in its first argument.</summary>
        private int SeatOf(string[] args) => Seats[int.Parse(args[1])].Index;

        private PEventAmount Amount(string[] args) {
            // Place is the seat index and Amount is the third word, with the client's current
            // token.
            return new PEventAmount { Place = (uint)SeatOf(args), Amount = long.Parse(args[2]), Token = GameClient.GetToken() };
        }

        public string SeatLine(int seat) {
            // If a seat has no BetIndex yet, GetInt yields 0, so bets[0] (10) is shown.
            var bets = Model.Get<int[]>("BetArray");
            return $"seat {seat}: {Seats[seat].Fsm.CurrentStateName} status={Model.Get<EPilotPlayerStateType>(Field(seat, "Status"))}"
                + $" bet={bets[Model.GetInt(Field(seat, "BetIndex"))]} playBet={Model.GetLong(Field(seat, "PlayBet"))}"
                + $" balance={Model.GetLong(Field(seat, "Balance"))} offset={Model.GetLong(Field(seat, "BalanceOffset"))}"
                + $" error={Model.Get<string>(Field(seat, "Error"))}";
        }
    }
}
