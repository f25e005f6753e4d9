/*
 * Popup whose yes button calls TrueExitGame on the ShopChargeManager singleton and whose no button
 * only hides it.
 */
using UnityEngine;

using ALRENIXStd;

namespace IapExtension {
public class ExitPopup : PopupBase {
	
	public UIButton yesButton;
	public UIButton noButton;
	

	public void OnYesButtonClick () {
        Singleton<ShopChargeManager>.singleton.TrueExitGame();
    }
	

	public void OnNoButtonClick () {
        this.Hide();
    }
    
}

}
