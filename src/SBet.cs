/*
 * Holds the player while an accepted bet waits for the round to start. On entry it marks the
 * status WaitPlay and copies the placed amount into PlayBet. Releasing the first button goes to
 * BetCancel, unless a lucky bet is pending. A Play phase moves to Play and a Win phase to Lose.
 */
using Google.Protobuf;
using org.ElvoMex.Core.FiniteStateMachine;
using SolreTec.Common.Device;
using SolreTec.Common.GameComponents.Stats;
using SolreTec.Common.Internal.Client;
using ZalmeNo.Internal.Proto.Stellar;
using SolreTec.Common.SingleGames;
using UniRx;
using UnityEngine;
using org.ElvoMex.Core;
using org.ElvoMex.Core.Interface;
using org.ElvoMex.Core.Model;
using org.ElvoMex.Core.Utils;
using org.ElvoMex.Tools.Internal;

namespace RocketGame.FsmPlayer {
    public class SBet : AStatePlayerBaseRocket {
        public override string StateName => "Bet";

        public SBet(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            Bind<ECustomInputCode, bool>("OnDeviceEvent", OnDeviceEvent);
        }

        public void Enter() {
            Status = EPilotPlayerStateType.WaitPlay;
            // Uses 0 when no PilotBet is stored.
            Model.Set(Field("PlayBet"), (long)(PilotBet?.Bet ?? 0));
        }

        public void OnDeviceEvent(ECustomInputCode key, bool value) {
            // Acts on button release (value false), not press.
            if (!value && key == ECustomInputCode.FirstButton) {
                // A lucky bet is pending until OnLuckyBetEnd clears this offset, and until then
                // the bet cannot be cancelled.
                if (BalanceLuckyOffset != 0) return;

                // Forces the button state back to released before the state change.
                PlayerDevice?.HardSetBtnValue(ECustomInputCode.FirstButton, false);
                Model.EventManager.Invoke("OnSoundManagerPlay", "btn_any");
                Parent.Change("BetCancel", false);
            }
        }

        protected override void SetLoseState() {
            Parent.Change("Lose", false);
        }

        protected override void SetPlayState() {
            Parent.Change("Play", false);
        }
    }
}
