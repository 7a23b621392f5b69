// Stand-in for the host SDK of the video-management client (namespace VideoOS.Platform): the
// items that the host configures and its message bus, with only the members that the plug-in and
// the host example call.
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    /// <summary>The identity of a configured item: its kind and its id.</summary>
    public class FQID
    {
        public Guid Kind { get; set; }
        public Guid ObjectId { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as FQID;
            return other != null && other.Kind == Kind && other.ObjectId == ObjectId;
        }

        public override int GetHashCode()
        {
            return Kind.GetHashCode() ^ ObjectId.GetHashCode();
        }
    }

    public static class Kind
    {
        public static readonly Guid Camera = new Guid("6a3a4a2e-1f0b-4c55-9a57-2d1c8e6f0a11");
        public static readonly Guid Metadata = new Guid("0d6b8f3c-7e2a-4b8e-8c41-5f9a3b2e7c22");
    }

    public enum ItemHierarchy { SystemDefined }

    public class Item
    {
        public string Name { get; set; }
        public FQID FQID { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        /// <summary>The devices that the host relates to this item, such as a camera's metadata device.</summary>
        public List<Item> Related { get; } = new List<Item>();

        public List<Item> GetRelated()
        {
            return Related;
        }
    }

    /// <summary>The items that the host has configured.</summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();
        public List<Item> Items { get; } = new List<Item>();

        public List<Item> GetItems(ItemHierarchy hierarchy)
        {
            return Items.ToList();
        }

        public Item GetItem(FQID fqid)
        {
            return Items.FirstOrDefault(item => item.FQID.Equals(fqid));
        }
    }

    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    /// <summary>The host's message bus: a message goes, at once, to every receiver registered for its id.</summary>
    public class EnvironmentManager
    {
        private class Registration
        {
            public MessageReceiver Receiver;
            public string MessageId;
        }

        private readonly List<Registration> _registrations = new List<Registration>();

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public object RegisterReceiver(MessageReceiver receiver, MessageIdFilter filter)
        {
            var registration = new Registration { Receiver = receiver, MessageId = filter.MessageId };
            lock (_registrations)
            {
                _registrations.Add(registration);
            }
            return registration;
        }

        public void UnRegisterReceiver(object registration)
        {
            lock (_registrations)
            {
                _registrations.Remove(registration as Registration);
            }
        }

        public void SendMessage(Message message)
        {
            SendMessage(message, null);
        }

        public void SendMessage(Message message, FQID destination)
        {
            Registration[] registrations;
            lock (_registrations)
            {
                registrations = _registrations.Where(r => r.MessageId == message.MessageId).ToArray();
            }
            foreach (var registration in registrations)
            {
                registration.Receiver(message, destination, null);
            }
        }
    }
}
