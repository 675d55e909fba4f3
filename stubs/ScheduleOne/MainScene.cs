// Stand-in for Schedule I's Main scene, built as the mod looks for it: Player_Local with the phone's Messages app
// (closed at first) under the path the mod names, the Header on its home page, and a NotificationsManager.
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne
{
    public class MainScene
    {
        public MainScene()
        {
            Customer.UnlockedCustomers.Clear();
            var player = new GameObject("Player_Local");
            player.AddComponent<Player>();
            Transform messages = Build(player.transform, "CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone/phone/AppsCanvas/Messages");
            Messages = messages.gameObject.AddComponent<MessagesApp>();
            Messages.homePage = Build(messages, "Container/Home").gameObject;
            Header = Build(Messages.homePage.transform, "Header");
            Messages.SetOpen(false);
            Notifications = new GameObject("NotificationsManager").AddComponent<NotificationsManager>();
            Scene = new Scene("Main", 1, player, Notifications.gameObject);
        }

        public Scene Scene { get; }
        public MessagesApp Messages { get; }
        public Transform Header { get; }
        public NotificationsManager Notifications { get; }

        // An unlocked customer with its conversation's entry on the Messages home page.
        public Customer AddCustomer(string name)
        {
            var entry = new GameObject(name).AddComponent<RectTransform>();
            entry.SetParent(Messages.homePage.transform, false);
            var conversation = new MSGConversation { contactName = name, entry = entry };
            Messages.Conversations.Add(conversation);
            Messages.RepositionEntries();
            var customer = new Customer { NPC = new NPC { MSGConversation = conversation } };
            Customer.UnlockedCustomers.Add(customer);
            return customer;
        }

        private static Transform Build(Transform root, string path)
        {
            foreach (string name in path.Split('/'))
            {
                Transform child = root.Find(name);
                if (child == null)
                {
                    child = new GameObject(name).transform;
                    child.SetParent(root, false);
                }
                root = child;
            }
            return root;
        }
    }
}
