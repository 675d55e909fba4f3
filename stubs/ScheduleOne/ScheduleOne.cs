// Stand-in for the game Schedule I (its IL2CPP assemblies, Il2CppScheduleOne.*): the few classes the mod reads and
// calls, as plain managed objects with the game's behaviour the mod relies on and nothing else.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected internal override void Awake() => Instance = (T)this;
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }

        protected internal override void Awake() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; private set; }

        protected internal override void Awake() => Local = this;
    }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public record Notification(string Title, string Subtitle, Sprite Icon);

        public List<Notification> Sent { get; } = new List<Notification>();

        /// <summary>
        /// This stub ignores duration and playSound and only records the notification and prints it
        /// to the console, whereas the game shows it on screen.
        /// </summary>
        public void SendNotification(string title, string subtitle, Sprite icon, float duration, bool playSound)
        {
            Sent.Add(new Notification(title, subtitle, icon));
            Console.WriteLine($"[Notification] {title}: {subtitle}");
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public class MessagesApp : PlayerSingleton<MessagesApp>
    {
        private const float EntryHeight = 100f;

        public GameObject homePage;
        public Il2CppSystem.Collections.Generic.List<MSGConversation> unreadConversations = new Il2CppSystem.Collections.Generic.List<MSGConversation>();
        public List<MSGConversation> Conversations = new List<MSGConversation>();

        public void SetOpen(bool open) => gameObject.SetActive(open);

        // Lays the visible entries out one under another.
        public void RepositionEntries()
        {
            var visible = Conversations.Where(conversation => conversation.EntryVisible).ToList();
            for (int i = 0; i < visible.Count; i++) visible[i].entry.anchoredPosition = new Vector2(0f, -i * EntryHeight);
        }
    }
}

namespace Il2CppScheduleOne.Messaging
{
    public class Response
    {
    }

    public class MSGConversation
    {
        public string contactName;
        public RectTransform entry;

        public bool EntryVisible { get; private set; } = true;
        public bool AreResponsesActive { get; set; }

        public void SetEntryVisibility(bool visible)
        {
            EntryVisible = visible;
            entry.gameObject.SetActive(visible);
        }

        public void SetRead(bool read)
        {
            var unread = PlayerSingleton<MessagesApp>.Instance.unreadConversations;
            unread.Remove(this);
            if (!read) unread.Add(this);
        }

        // The player answered: the open responses close.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResponseChosen(Response r, bool network) => AreResponsesActive = false;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC
    {
        public MSGConversation MSGConversation;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class ContractInfo
    {
    }

    public class Contract
    {
        private readonly Economy.Customer _customer;

        public Contract(Economy.Customer customer) => _customer = customer;

        // The deal is done: it is no longer its customer's current contract.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Complete()
        {
            if (_customer.CurrentContract == this) _customer.CurrentContract = null;
        }
    }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer
    {
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers { get; } = new Il2CppSystem.Collections.Generic.List<Customer>();

        public NPC NPC;
        public Contract CurrentContract;
        public ContractInfo OfferedContractInfo;
    }
}
