using org.ElvoMex.Core.Model;
using SolreTec.Common.Device;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    /// <summary>
    /// No bet is held for the round; releasing the first button places the bet.
    /// </summary>
    public class SPReady : AStatePlayerBaseRocket {
        public override string StateName => "Ready";

        public SPReady(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            Bind<ECustomInputCode, bool>("OnDeviceEvent", OnDeviceEvent);
        }

        public void Enter() {
            Status = EPilotPlayerStateType.Ready;
            PilotBet = null;
            Model.Set(Field("PlayBet"), 0L);
            CheckBetDegradation();

            // A key released in Error is passed on here and handled as a release in this state.
            var key = Model.Get(Field("TransparentKey"), ECustomInputCode.None);
            if (key == ECustomInputCode.None) return;

            Model.Set(Field("TransparentKey"), ECustomInputCode.None);
            OnDeviceEvent(key, false);
        }

        public void OnDeviceEvent(ECustomInputCode key, bool value) {
            if (!value && key == ECustomInputCode.FirstButton) {
                PlayerDevice?.HardSetBtnValue(ECustomInputCode.FirstButton, false);
                Model.EventManager.Invoke("OnSoundManagerPlay", "btn_any");
                Parent.Change("BetWait", false);
            }
        }

        protected override void SetPlayState() {
            Parent.Change("Wait", false);
        }
    }
}
