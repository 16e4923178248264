// Stand-in for the game's menus: pause screen, game-over report panel and the chat box.
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2.UI
{
    public class PauseScreenController : MonoBehaviour
    {
        public GameObject exitGameButton;
        void Start() => global::On.RoR2.UI.PauseScreenController.StartChain(self => self.StartPlain())(this);
        // Nothing native happens at start that the plug-in builds on; the hook marks when the menu opens.
        void StartPlain() { }
    }

    public class GameEndReportPanelController : MonoBehaviour
    {
        public MPButton continueButton;
        public void SetContinueButtonAction(UnityAction action) => global::On.RoR2.UI.GameEndReportPanelController.SetContinueButtonActionChain((self, a) => self.SetContinueButtonActionPlain(a))(this, action);
        void SetContinueButtonActionPlain(UnityAction action)
        {
            if (!continueButton) return;
            continueButton.onClick.RemoveAllListeners();
            if (action != null) continueButton.onClick.AddListener(action);
        }
    }

    // Submitting the input (its submit event, or SubmitChat) sends the text as the local player's chat message.
    public class ChatBox : MonoBehaviour
    {
        public TMP_InputField inputField;
        void Start() { if (inputField) inputField.onSubmit.AddListener(_ => SubmitChat()); }
        public void SetShowInput(bool value) { if (inputField) inputField.gameObject.SetActive(value); }
        public void SubmitChat() => global::On.RoR2.UI.ChatBox.SubmitChatChain(self => self.SubmitChatPlain())(this);
        void SubmitChatPlain()
        {
            string text = inputField ? inputField.text : "";
            if (!string.IsNullOrWhiteSpace(text))
            {
                MPEventSystemLocator locator = GetComponentInParent<MPEventSystemLocator>();
                LocalUser user = (locator ? locator.eventSystem?.localUser : null) ?? LocalUserManager.GetFirstLocalUser();
                NetworkUser sender = user?.currentNetworkUser;
                Chat.SendBroadcastChat(new Chat.UserChatMessage { sender = sender ? sender.gameObject : null, text = text });
            }
            if (inputField) inputField.text = "";
            SetShowInput(false);
        }
    }
}
