// Stand-in for the SolreTec game framework (outside code): the seat state base, the seat script, the
// device (a plain stand-in), the client's connection, the game stats; only the members the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.Collections;
using org.ElvoMex.Core;
using org.ElvoMex.Core.FiniteStateMachine;
using org.ElvoMex.Core.Model;
using SolreTec.Common.Device;
using UnityEngine;
using ZalmeNo.Internal.Proto.Stellar;

namespace SolreTec.GameStats {
    /// <summary>Counters of one seat, by name.</summary>
    public class GameStats : Dictionary<string, long> {
        public readonly Dictionary<string, (object Value, DateTime Time)> TimedActions = new Dictionary<string, (object, DateTime)>();

        public void AddStat(string name, long value) {
            this[name] = this.GetValueOrDefault(name) + value;
        }

        /// <summary>Records value as the current action of name, with the time.</summary>
        public void AddTimedAction(string name, object value, int count, bool keepForMaxMinutes) {
            TimedActions[name] = (value, DateTime.Now);
        }
    }
}

namespace SolreTec.Common.GameComponents.Stats {
    public enum BetStatus { Lose, Win }
}

namespace SolreTec.Common.Internal.Client {
    /// <summary>The connection to the game server, as the client reports it.</summary>
    public static class GameClient {
        public static bool Connected { get; set; }
        public static string Token { get; set; }

        public static string GetToken() => Token;
    }

    public class GameTcpException<T> : Exception {
        public T Status { get; }

        public GameTcpException(T status) : base(status.ToString()) {
            Status = status;
        }
    }
}

namespace SolreTec.Common.Device {
    public enum ECustomInputCode { None, FirstButton }

    /// <summary>A seat's buttons (a plain stand-in for the device).</summary>
    public class PlayerDevice {
        private readonly int _place;
        private readonly Dictionary<ECustomInputCode, bool> _buttons = new Dictionary<ECustomInputCode, bool>();

        public PlayerDevice(int place) {
            _place = place;
        }

        /// <summary>Sets the button's state without an event.</summary>
        public void HardSetBtnValue(ECustomInputCode code, bool value) {
            _buttons[code] = value;
        }

        public void Press(ECustomInputCode code, bool value) {
            _buttons[code] = value;
            Settings.Model.EventManager.Invoke("OnDeviceEvent", _place, code, value);
        }
    }
}

namespace SolreTec.Common.SingleGames {
    /// <summary>A state of one seat's FSM, with the seat's values in the shared model.</summary>
    public abstract class AStatePlayerBase : AState {
        public int PlayerIndex { get; }
        public DynamicModel Model { get; }

        protected AStatePlayerBase(int playerIndex, DynamicModel model) {
            PlayerIndex = playerIndex;
            Model = model;
        }

        /// <summary>The model key of a seat's value.</summary>
        public static string Key(int playerIndex, string key) => $"{key}_{playerIndex}";
        public string Field(string key) => Key(PlayerIndex, key);
        public string Event(string name) => Key(PlayerIndex, name);

        public GameStats.GameStats Stats {
            get {
                var stats = Model.Get<GameStats.GameStats>(Field("GameStats"));
                if (stats == null) Stats = stats = new GameStats.GameStats();
                return stats;
            }
            set { Model.Set(Field("GameStats"), value); }
        }

        public int[] BetArray => Model.Get<int[]>("BetArray");
        public int BetIndex {
            get { return Model.GetInt(Field("BetIndex")); }
            set { Model.Set(Field("BetIndex"), value); Model.Set(Field("BetIndexLast"), value); }
        }
        public int BetIndexLast => Model.GetInt(Field("BetIndexLast"));
        public int Bet => BetArray[BetIndex];
        public long BalanceReal => Model.GetLong(Field("BalanceReal"));
        public long BalanceOffset { get { return Model.GetLong(Field("BalanceOffset")); } set { Model.Set(Field("BalanceOffset"), value); } }
        public DateTime LastInputTime { get { return Model.Get<DateTime>(Field("LastInputTime")); } set { Model.Set(Field("LastInputTime"), value); } }
        public PlayerDevice PlayerDevice => Model.Get<PlayerDevice>(Field("PlayerDevice"));

        public void PlayerLogInfo(string message, string color = null) => Debug.Log(GetLogMsg(message));
        public void PlayerLogWarn(string message, string color = null) => Debug.LogWarning(GetLogMsg(message));
        public void PlayerLogError(string message, string color = null) => Debug.LogError(GetLogMsg(message));

        protected virtual string GetLogMsg(string message) => $"[Player {PlayerIndex}][{StateName}] {message}";
    }
}

namespace SolreTec.SingleGameCommon.Players {
    using SolreTec.Common.SingleGames;

    /// <summary>The script of one seat: builds its FSM on Start and runs it each frame.</summary>
    public abstract class PlayerMain : MonoBehaviour {
        public int Index;
        public FSM Fsm { get; private set; }
        public DynamicModel Model => Settings.Model;

        protected abstract FSM CreatePlayerFsm(int playerIndex);

        protected virtual void BindOnStart() {
            this.AutoBind("OnStateChanged", () => Fsm.Invoke("OnStateChanged"));
            this.AutoBind("OnDisconnect", () => Fsm.Invoke("OnDisconnect"));
            this.AutoBind("OnPlayerBetRefresh", () => Fsm.Invoke("OnPlayerBetRefresh"));
            this.AutoBind<int, ECustomInputCode, bool>("OnDeviceEvent", (place, key, value) => {
                if (place == Index) Fsm.Invoke("OnDeviceEvent", key, value);
            });
            this.AutoBind<RepeatedField<PBalance>>("OnUpdateBalance", balances => {
                var balance = balances.FirstOrDefault(b => b.Place == Index);
                if (balance == null) return;
                Model.Set(AStatePlayerBase.Key(Index, "Balance"), (long)balance.Value);
                Model.Set(AStatePlayerBase.Key(Index, "BalanceReal"), (long)balance.Value);
            });
        }

        public virtual void SetBorderSettings(int all, int current) { }

        public void Start() {
            Model.Set(AStatePlayerBase.Key(Index, "PlayerDevice"), new PlayerDevice(Index));
            Fsm = CreatePlayerFsm(Index);
            BindOnStart();
            Fsm.Change("Init", false);
        }

        public void Update() {
            Fsm.Update(Time.deltaTime);
        }
    }
}
