/*
 * Gets a Steam Web API auth ticket and checks local Steam ownership of configured products, each
 * blocking call running on a thread-pool task. Both paths apply an optional app id override from
 * the environment before calling SteamAPI.Init and report failures as PlatformException codes. The
 * ticket path keeps Steam initialised and the ticket open after success, handing their release to
 * the returned ticket object. The entitlement path shuts Steam down before returning.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Steamworks;

internal static class SteamClient {
    const string TicketIdentity = "deskland";

    /// <summary>
    /// Runs the blocking core on the thread pool so the caller can await it.
    /// </summary>
    public static Task<SteamAuthTicket> GetAuthTicket() {
        return Task.Run(delegate() { return GetAuthTicketCore(); });
    }

    static SteamAuthTicket GetAuthTicketCore() {
        bool initialized = false;
        HAuthTicket handle = HAuthTicket.Invalid;
        Callback<GetTicketForWebApiResponse_t> callback = null;
        try {
            // A set override must parse, after trimming, to a non-zero uint: " 480 " becomes
            // SteamAppId "480", while "abc" or "0" fails before Init is tried.
            string configuredAppId = Environment.GetEnvironmentVariable("DESKLAND_STEAM_APP_ID");
            if (!String.IsNullOrWhiteSpace(configuredAppId)) {
                uint parsed;
                if (!UInt32.TryParse(configuredAppId.Trim(), out parsed) || parsed == 0) {
                    throw new PlatformException("steam_app_not_configured");
                }
                Environment.SetEnvironmentVariable("SteamAppId", parsed.ToString());
            }
            if (!SteamAPI.Init()) {
                throw new PlatformException("steam_client_unavailable");
            }
            initialized = true;
            bool completed = false;
            string ticket = null;
            string failure = null;
            // The callback is registered before the ticket is requested so the response cannot be
            // missed. It compares against the captured handle variable, which holds the real
            // handle once it is assigned below.
            callback = Callback<GetTicketForWebApiResponse_t>.Create(delegate(GetTicketForWebApiResponse_t result) {
                if (result.m_hAuthTicket != handle) return;
                if (result.m_eResult != EResult.k_EResultOK) {
                    failure = "steam_ticket_failed";
                } else if (result.m_cubTicket <= 0 || result.m_cubTicket > result.m_rgubTicket.Length) {
                    failure = "steam_ticket_failed";
                } else {
                    ticket = ToHex(result.m_rgubTicket, result.m_cubTicket);
                }
                completed = true;
            });
            handle = SteamUser.GetAuthTicketForWebApi(TicketIdentity);
            if (handle == HAuthTicket.Invalid) {
                throw new PlatformException("steam_ticket_failed");
            }
            // Callbacks are pumped manually up to 600 times with 25 ms sleeps, giving a wait of at
            // least about 15 seconds.
            for (int attempt = 0; attempt < 600 && !completed; attempt++) {
                SteamAPI.RunCallbacks();
                if (!completed) Thread.Sleep(25);
            }
            if (!completed) throw new PlatformException("steam_ticket_timeout");
            if (failure != null) throw new PlatformException(failure);
            // On success the callback is no longer needed, but the ticket handle and Steam session
            // stay open. Their cleanup becomes the ticket's release action.
            callback.Dispose();
            callback = null;
            SteamTicketResources owner = new SteamTicketResources(handle);
            return new SteamAuthTicket(ticket, owner.Release);
        } catch (PlatformException) {
            Release(handle, initialized);
            if (callback != null) callback.Dispose();
            throw;
        } catch (Exception exception) {
            Release(handle, initialized);
            if (callback != null) callback.Dispose();
            Log.Write("Steam 客户端不可用：" + exception.GetType().Name);
            throw new PlatformException("steam_client_unavailable");
        }
    }

    public static Task<LocalPlatformResult> GetLocalEntitlements() {
        return Task.Run(delegate() { return GetLocalEntitlementsCore(); });
    }

    static LocalPlatformResult GetLocalEntitlementsCore() {
        Dictionary<uint, string> products = PlatformProducts.Steam();
        // With no configured products, it reports no result and returns without touching Steam.
        if (products.Count == 0) return new LocalPlatformResult(false, new string[0]);
        bool initialized = false;
        try {
            string configuredAppId = Environment.GetEnvironmentVariable("DESKLAND_STEAM_APP_ID");
            if (!String.IsNullOrWhiteSpace(configuredAppId)) {
                uint parsed;
                if (!UInt32.TryParse(configuredAppId.Trim(), out parsed) || parsed == 0) {
                    throw new PlatformException("steam_app_not_configured");
                }
                Environment.SetEnvironmentVariable("SteamAppId", parsed.ToString());
            }
            if (!SteamAPI.Init()) throw new PlatformException("steam_client_unavailable");
            initialized = true;
            List<string> purchased = new List<string>();
            // Maps each subscribed app id to its configured product value.
            foreach (KeyValuePair<uint, string> item in products) {
                if (SteamApps.BIsSubscribedApp(new AppId_t(item.Key))) purchased.Add(item.Value);
            }
            return new LocalPlatformResult(true, purchased.ToArray());
        } catch (PlatformException) {
            throw;
        } catch (Exception exception) {
            Log.Write("读取 Steam 本地购买失败：" + exception.GetType().Name);
            throw new PlatformException("steam_client_unavailable");
        } finally {
            // The session is always closed here, and errors during shutdown are ignored.
            try { if (initialized) SteamAPI.Shutdown(); } catch { }
        }
    }

    /// <summary>
    /// Each step has its own try, so a failed cancel still lets shutdown run.
    /// </summary>
    internal static void Release(HAuthTicket handle, bool initialized) {
        try {
            if (initialized && handle != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(handle);
        } catch { }
        try { if (initialized) SteamAPI.Shutdown(); } catch { }
    }

    /// <summary>
    /// Writes two lowercase hex digits per byte for the first count bytes, so {0x0A, 0xFF} with
    /// count 2 gives "0aff".
    /// </summary>
    static string ToHex(byte[] bytes, int count) {
        StringBuilder builder = new StringBuilder(count * 2);
        for (int index = 0; index < count; index++) builder.Append(bytes[index].ToString("x2"));
        return builder.ToString();
    }
}
