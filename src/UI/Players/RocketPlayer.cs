using UnityEngine;

namespace RocketGame.UI.Players {
    /// <summary>
    /// The view of one seat; a border is shown on each side where another seat stands.
    /// </summary>
    public class RocketPlayer : MonoBehaviour {
        [SerializeField] private GameObject _borderLeft;
        [SerializeField] private GameObject _borderRight;

        public void SetBorderSettings(int all, int current) {
            _borderLeft.SetActive(current > 0);
            _borderRight.SetActive(current < all - 1);
        }
    }
}
