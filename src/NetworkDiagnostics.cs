/*
 * Reduces HTTP status codes and network exceptions to short category strings such as
 * network_timeout, network_dns, network_tls, network_local and the server codes. Classify unwraps
 * aggregate and inner exceptions recursively and uses HttpStatus for protocol errors that carry a
 * response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;

internal static class NetworkDiagnostics
{
	/// <summary>
	/// 500–599 gives server_unavailable, 400–499 server_rejected, and anything else, including 2xx
	/// and 3xx, server_invalid.
	/// </summary>
	public static string HttpStatus(int status)
	{
		if (status >= 500 && status <= 599)
		{
			return "server_unavailable";
		}
		if (status >= 400 && status <= 499)
		{
			return "server_rejected";
		}
		return "server_invalid";
	}

	public static string Classify(Exception error, string fallback)
	{
		if (error == null)
		{
			return fallback;
		}
		AggregateException aggregate = error as AggregateException;
		// Only the first inner exception is classified; the others are ignored.
		if (aggregate != null && aggregate.InnerExceptions.Count > 0)
		{
			return Classify(aggregate.InnerExceptions[0], fallback);
		}
		if (error is TimeoutException || error is TaskCanceledException)
		{
			return "network_timeout";
		}
		if (error is AuthenticationException)
		{
			return "network_tls";
		}
		WebException web = error as WebException;
		if (web != null)
		{
			if (web.Status == WebExceptionStatus.ProtocolError)
			{
				HttpWebResponse response = web.Response as HttpWebResponse;
				if (response != null)
				{
					return HttpStatus((int)response.StatusCode);
				}
				// A protocol error without an HttpWebResponse is treated as rejected.
				return "server_rejected";
			}
			// Statuses not listed leave the switch and end at the fallback, since a WebException
			// matches none of the later checks.
			switch (web.Status)
			{
				case WebExceptionStatus.Timeout:
					return "network_timeout";
				case WebExceptionStatus.NameResolutionFailure:
				case WebExceptionStatus.ProxyNameResolutionFailure:
					return "network_dns";
				case WebExceptionStatus.TrustFailure:
				case WebExceptionStatus.SecureChannelFailure:
					return "network_tls";
				case WebExceptionStatus.ConnectFailure:
				case WebExceptionStatus.ReceiveFailure:
				case WebExceptionStatus.SendFailure:
				case WebExceptionStatus.PipelineFailure:
				case WebExceptionStatus.RequestCanceled:
				case WebExceptionStatus.ConnectionClosed:
				case WebExceptionStatus.KeepAliveFailure:
				case WebExceptionStatus.Pending:
				case WebExceptionStatus.UnknownError:
					return "network_local";
			}
		}
		SocketException socket = error as SocketException;
		if (socket != null)
		{
			if (socket.SocketErrorCode == SocketError.TimedOut)
			{
				return "network_timeout";
			}
			if (socket.SocketErrorCode == SocketError.HostNotFound
				|| socket.SocketErrorCode == SocketError.NoData
				|| socket.SocketErrorCode == SocketError.TryAgain)
			{
				return "network_dns";
			}
			return "network_local";
		}
		// HttpClient and stream wrappers are classified by their cause, with network_local
		// replacing the fallback; e.g. an HttpRequestException around a HostNotFound
		// SocketException yields network_dns.
		if (error.InnerException != null && (error is HttpRequestException || error is IOException))
		{
			return Classify(error.InnerException, "network_local");
		}
		return fallback;
	}
}
