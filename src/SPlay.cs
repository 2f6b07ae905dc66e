/*
 * On entry the seat's status becomes Play. Releasing the first button clears it without an event,
 * plays the button sound and moves to TakeWait to ask for the win. When the base calls
 * SetLoseState, the seat goes to Lose.
 */
using org.ElvoMex.Core.Model;
using SolreTec.Common.Device;
using ZalmeNo.Internal.Proto.Stellar;

namespace RocketGame.FsmPlayer {
    /// <summary>
    /// The rocket flies with the seat's bet; releasing the first button takes the win.
    /// </summary>
    public class SPlay : AStatePlayerBaseRocket {
        public override string StateName => "Play";

        public SPlay(int playerIndex, DynamicModel model) : base(playerIndex, model) {
            AddEnter(Enter);
            Bind<ECustomInputCode, bool>("OnDeviceEvent", OnDeviceEvent);
        }

        public void Enter() {
            Status = EPilotPlayerStateType.Play;
        }

        public void OnDeviceEvent(ECustomInputCode key, bool value) {
            // A press alone (true) does nothing; only the release counts.
            if (!value && key == ECustomInputCode.FirstButton) {
                PlayerDevice?.HardSetBtnValue(ECustomInputCode.FirstButton, false);
                Model.EventManager.Invoke("OnSoundManagerPlay", "btn_any");
                Parent.Change("TakeWait", false);
            }
        }

        protected override void SetLoseState() {
            Parent.Change("Lose", false);
        }
    }
}
