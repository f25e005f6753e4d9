/*
 * Showing a popup means activating its object; OnEnable then calls the showing hook. Hide
 * deactivates the object and then calls the hiding hook at once.
 */
using UnityEngine;

namespace ALRENIXStd
{
    public class PopupBase : MonoBehaviour
    {
        public void Hide()
        {
            NGUITools.SetActive(gameObject, false);

            OnPopupFinishedHiding();
        }

        private void OnEnable()
        {
            OnPopupFinishedShowing();
        }

        protected virtual void OnPopupFinishedShowing()
        {
        }

        protected virtual void OnPopupFinishedHiding()
        {
        }
    }
}
