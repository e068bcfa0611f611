// Stand-in for the Steam client (Steamworks.NET), which NuGet does not serve here.
// Only what SteamClient calls: Init succeeds, a web-API auth ticket arrives through the
// callback on RunCallbacks, and no app is owned unless a test's own call adds it to
// SteamApps.Subscribed.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public bool Equals(HAuthTicket other) { return m_HAuthTicket == other.m_HAuthTicket; }
        public override bool Equals(object other) { return other is HAuthTicket && Equals((HAuthTicket)other); }
        public override int GetHashCode() { return (int)m_HAuthTicket; }
        public static bool operator ==(HAuthTicket a, HAuthTicket b) { return a.Equals(b); }
        public static bool operator !=(HAuthTicket a, HAuthTicket b) { return !a.Equals(b); }
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();
        private readonly DispatchDelegate dispatch;

        private Callback(DispatchDelegate dispatch) { this.dispatch = dispatch; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            Callback<T> callback = new Callback<T>(func);
            lock (Registered) Registered.Add(callback);
            return callback;
        }

        internal static void Dispatch(T value)
        {
            Callback<T>[] targets;
            lock (Registered) targets = Registered.ToArray();
            foreach (Callback<T> target in targets) target.dispatch(value);
        }

        public void Dispose() { lock (Registered) Registered.Remove(this); }
    }

    public static class SteamAPI
    {
        internal static readonly Queue<Action> Pending = new Queue<Action>();
        internal static int InitCount;

        /// <summary>
        /// Always succeeds; the real SteamAPI.Init returns false when the Steam client is not
        /// running.
        /// </summary>
        public static bool Init() { lock (Pending) InitCount++; return true; }

        public static void RunCallbacks()
        {
            while (true)
            {
                Action next;
                lock (Pending)
                {
                    if (Pending.Count == 0) return;
                    next = Pending.Dequeue();
                }
                next();
            }
        }

        public static void Shutdown() { lock (Pending) if (InitCount > 0) InitCount--; }
    }

    public static class SteamUser
    {
        private static uint lastHandle;

        public static HAuthTicket GetAuthTicketForWebApi(string identity)
        {
            lock (SteamAPI.Pending)
            {
                if (SteamAPI.InitCount == 0 || string.IsNullOrEmpty(identity)) return HAuthTicket.Invalid;
                HAuthTicket handle = new HAuthTicket(++lastHandle);
                // The ticket is 240 random bytes rather than one issued by Steam.
                byte[] ticket = new byte[240];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(ticket);
                GetTicketForWebApiResponse_t response = new GetTicketForWebApiResponse_t
                {
                    m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK, m_cubTicket = ticket.Length, m_rgubTicket = ticket
                };
                SteamAPI.Pending.Enqueue(delegate { Callback<GetTicketForWebApiResponse_t>.Dispatch(response); });
                return handle;
            }
        }

        /// <summary>
        /// Does nothing here; the real call invalidates the ticket.
        /// </summary>
        public static void CancelAuthTicket(HAuthTicket handle) { }
    }

    public static class SteamApps
    {
        internal static readonly HashSet<uint> Subscribed = new HashSet<uint>();

        public static bool BIsSubscribedApp(AppId_t appId) { lock (Subscribed) return Subscribed.Contains(appId.m_AppId); }
    }
}
