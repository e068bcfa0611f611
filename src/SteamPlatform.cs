/*
 * Obtains Steam auth tickets through SteamClient and wraps their release in single-use guards.
 */
using System;
using System.Threading.Tasks;
using Steamworks;

internal sealed class DefaultSteamPlatform : ISteamPlatform
{
	public Task<SteamAuthTicket> GetAuthTicket()
	{
		return SteamClient.GetAuthTicket();
	}
}

internal sealed class SteamAuthTicket : IDisposable
{
	public readonly string Hex;
	private Action release;

	internal SteamAuthTicket(string hex, Action releaseAction)
	{
		Hex = hex;
		release = releaseAction;
	}

	public void Dispose()
	{
		// Clearing the delegate before invoking it makes later Dispose calls do nothing.
		Action action = release;
		release = null;
		if (action != null)
		{
			action();
		}
	}
}

internal sealed class SteamTicketResources
{
	private readonly HAuthTicket handle;
	private bool released;

	public SteamTicketResources(HAuthTicket ticketHandle)
	{
		handle = ticketHandle;
	}

	public void Release()
	{
		if (released)
		{
			return;
		}
		// Set before the call, so a repeat returns early even if Release threw.
		released = true;
		SteamClient.Release(handle, true);
	}
}
