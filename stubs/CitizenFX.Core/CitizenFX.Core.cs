// A plain stand-in for FXServer's CitizenFX.Core API, which can't run here and no registry serves.
// It holds only the members that src/ calls, plus the host's side (Host) that the example and the
// tests use: players, ACE grants, raising events on the scripts and handing on what they send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CitizenFX.Core
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute { }

    public class Player
    {
        public Player(string handle, string name, params string[] identifiers)
        {
            Handle = handle;
            Name = name;
            Identifiers = identifiers;
        }

        public string Handle { get; }
        public string Name { get; }
        public string[] Identifiers { get; }
    }

    public static class Debug
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public class EventHandlerEntry : List<Delegate>
    {
        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler)
        {
            entry.Add(handler);
            return entry;
        }
    }

    public class EventHandlerDictionary : Dictionary<string, EventHandlerEntry>
    {
        public new EventHandlerEntry this[string eventName]
        {
            get
            {
                if (!TryGetValue(eventName, out EventHandlerEntry entry)) Add(eventName, entry = new EventHandlerEntry());
                return entry;
            }
            set => base[eventName] = value;
        }

        public void Add(string eventName, Delegate handler) => this[eventName].Add(handler);
    }

    public abstract class BaseScript
    {
        public EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();

        protected void TriggerEvent(string eventName, params object[] args)
        {
            Host.Sent?.Invoke(null, eventName, args);
            Host.Raise(null, eventName, args);
        }

        protected void TriggerClientEvent(Player player, string eventName, params object[] args) => Host.Sent?.Invoke(player.Handle, eventName, args);

        protected void TriggerClientEvent(string eventName, params object[] args) => Host.Sent?.Invoke("-1", eventName, args);
    }

    namespace Native
    {
        public static class API
        {
            public static string GetCurrentResourceName() => Host.ResourceName;

            public static string GetPlayerIdentifierByType(string player, string identifierType) =>
                Host.Players.TryGetValue(player, out Player found) ? found.Identifiers.FirstOrDefault(id => id.StartsWith(identifierType)) : null;

            public static bool IsPlayerAceAllowed(string player, string ace) => Host.Aces.Contains((player, ace));

            public static string LoadResourceFile(string resourceName, string fileName)
            {
                string path = Path.Combine(Host.ResourcePath, fileName);
                return resourceName == Host.ResourceName && File.Exists(path) ? File.ReadAllText(path) : null;
            }
        }
    }

    /// <summary>
    /// The host's side of the stand-in, in FXServer's place: the resource, its scripts, the
    /// connected players by handle, ACE grants, and the hook that gets what the scripts send
    /// (target is a player's handle, "-1" for all clients, or null for a server event).
    /// </summary>
    public static class Host
    {
        public static string ResourceName;
        public static string ResourcePath;
        public static readonly List<BaseScript> Scripts = new List<BaseScript>();
        public static readonly Dictionary<string, Player> Players = new Dictionary<string, Player>();
        public static readonly HashSet<(string player, string ace)> Aces = new HashSet<(string player, string ace)>();
        public static Action<string, string, object[]> Sent;

        /// <summary>
        /// Raises an event on every script's handlers: each argument is converted to the
        /// handler's parameter type, and a [FromSource] parameter gets the source player (or
        /// its handle for a string parameter). A handler's error is printed, as FXServer logs it.
        /// </summary>
        public static void Raise(Player source, string eventName, params object[] args)
        {
            foreach (BaseScript script in Scripts.ToList())
            {
                if (!script.EventHandlers.TryGetValue(eventName, out EventHandlerEntry entry)) continue;
                foreach (Delegate handler in entry.ToList())
                {
                    Queue<object> given = new Queue<object>(args);
                    object[] values = handler.Method.GetParameters().Select(p =>
                        p.IsDefined(typeof(FromSourceAttribute)) ? (p.ParameterType == typeof(string) ? source?.Handle : source)
                        : given.Count > 0 ? Convert.ChangeType(given.Dequeue(), p.ParameterType)
                        : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                    try { handler.DynamicInvoke(values); }
                    catch (TargetInvocationException e) { Console.WriteLine($"Error in {eventName}: {e.InnerException.Message}"); }
                }
            }
        }
    }
}
