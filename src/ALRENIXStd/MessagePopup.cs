/*
 * A popup whose label shows the text that Configure sets.
 */
namespace ALRENIXStd
{
    public class MessagePopup : PopupBase
    {
        public UILabel messageLabel;

        public void Configure(string message)
        {
            messageLabel.text = message;
        }
    }
}
