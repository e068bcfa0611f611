/*
 * Wraps Windows Store calls for a packaged app: checking for updates, downloading and installing
 * them with progress, reading a customer collections ID, and turning add-on licenses into owned
 * product values. Each public method first checks package identity, then converts a WinRT async
 * operation into a Task through one of the ToTask adapters and awaits it. Failures are logged and
 * mapped to PlatformException codes or to string-coded result objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Services.Store;

internal static class MicrosoftStoreClient
{
	/// <summary>
	/// Package.Current throws when the process has no package identity, so the catch turns that
	/// into false; every public method uses this as its first gate.
	/// </summary>
	internal static bool IsPackaged()
	{
		try
		{
			return Package.Current != null && Package.Current.Id != null;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Completed yields the result, Canceled cancels the task, and any other status faults it with
	/// a generic COMException, so the operation's own error code is not carried along.
	/// </summary>
	private static Task<T> ToTask<T>(Windows.Foundation.IAsyncOperation<T> operation)
	{
		TaskCompletionSource<T> completion = new TaskCompletionSource<T>();
		operation.Completed = delegate(Windows.Foundation.IAsyncOperation<T> op, Windows.Foundation.AsyncStatus status)
		{
			if (status == Windows.Foundation.AsyncStatus.Completed)
			{
				completion.TrySetResult(op.GetResults());
			}
			else if (status == Windows.Foundation.AsyncStatus.Canceled)
			{
				completion.TrySetCanceled();
			}
			else
			{
				completion.TrySetException(new COMException("Microsoft Store asynchronous operation failed"));
			}
		};
		return completion.Task;
	}

	/// <summary>
	/// Same bridging as above, plus forwarding each progress report to the optional callback;
	/// GetResults is wrapped so a throw there faults the task instead of escaping the handler.
	/// </summary>
	private static Task<T> ToTask<T, TProgress>(Windows.Foundation.IAsyncOperationWithProgress<T, TProgress> operation, Action<TProgress> progress)
	{
		TaskCompletionSource<T> completion = new TaskCompletionSource<T>();
		operation.Progress = delegate(Windows.Foundation.IAsyncOperationWithProgress<T, TProgress> op, TProgress value)
		{
			if (progress != null)
			{
				progress(value);
			}
		};
		operation.Completed = delegate(Windows.Foundation.IAsyncOperationWithProgress<T, TProgress> op, Windows.Foundation.AsyncStatus status)
		{
			if (status == Windows.Foundation.AsyncStatus.Completed)
			{
				try
				{
					completion.TrySetResult(op.GetResults());
				}
				catch (Exception exception)
				{
					completion.TrySetException(exception);
				}
			}
			else if (status == Windows.Foundation.AsyncStatus.Canceled)
			{
				completion.TrySetCanceled();
			}
			else
			{
				completion.TrySetException(new COMException("Microsoft Store asynchronous operation failed"));
			}
		};
		return completion.Task;
	}

	/// <summary>
	/// Returns null when the Store reports no pending packages, otherwise the first update's
	/// version formatted with the invariant culture as Major.Minor.Build.Revision, e.g. 1.2.30.0.
	/// </summary>
	public static async Task<StoreUpdateInfo> CheckForUpdates()
	{
		if (!IsPackaged())
		{
			throw new PlatformException("microsoft_package_required");
		}
		try
		{
			StoreContext context = StoreContext.GetDefault();
			IReadOnlyList<StorePackageUpdate> updates = await ToTask(context.GetAppAndOptionalStorePackageUpdatesAsync());
			if (updates == null || updates.Count == 0)
			{
				return null;
			}
			// Only the first entry is read, so further updates in the list do not change the
			// reported version.
			PackageVersion version = updates[0].Package.Id.Version;
			return new StoreUpdateInfo(string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision));
		}
		catch (PlatformException)
		{
			throw;
		}
		catch (Exception error)
		{
			// Only the exception type and its HRESULT as eight hex digits are logged, e.g.
			// -2147024891 appears as 80070005.
			Log.Write("检查微软商店更新失败：" + error.GetType().Name + " " + error.HResult.ToString("X8"));
			throw new PlatformException("microsoft_update_unavailable");
		}
	}

	/// <summary>
	/// Unlike CheckForUpdates, failures after the package check come back as a result state string
	/// rather than an exception.
	/// </summary>
	public static async Task<StoreUpdateResult> DownloadAndInstallUpdates(Action<string, double> progress)
	{
		if (!IsPackaged())
		{
			throw new PlatformException("microsoft_package_required");
		}
		try
		{
			StoreContext context = StoreContext.GetDefault();
			IReadOnlyList<StorePackageUpdate> updates = await ToTask(context.GetAppAndOptionalStorePackageUpdatesAsync());
			if (updates == null || updates.Count == 0)
			{
				return new StoreUpdateResult("none");
			}
			Windows.Foundation.IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> operation = context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
			Action<StorePackageUpdateStatus> operationProgress = delegate(StorePackageUpdateStatus status)
			{
				if (progress == null)
				{
					return;
				}
				// Every state other than Deploying is reported as downloading.
				string phase = status.PackageUpdateState == StorePackageUpdateState.Deploying ? "installing" : "downloading";
				// Clamps to 0..1, so 1.2 becomes 1 and -0.1 becomes 0; the value is
				// TotalDownloadProgress even while installing.
				double value = Math.Max(0, Math.Min(1, status.TotalDownloadProgress));
				progress(phase, value);
			};
			StorePackageUpdateResult result = await ToTask(operation, operationProgress);
			if (result == null)
			{
				return new StoreUpdateResult("error");
			}
			switch (result.OverallState)
			{
				case StorePackageUpdateState.Completed:
					return new StoreUpdateResult("completed");
				case StorePackageUpdateState.Canceled:
					return new StoreUpdateResult("canceled");
				case StorePackageUpdateState.ErrorLowBattery:
					return new StoreUpdateResult("error_low_battery");
				case StorePackageUpdateState.ErrorWiFiRecommended:
					return new StoreUpdateResult("error_wifi_recommended");
				case StorePackageUpdateState.ErrorWiFiRequired:
					return new StoreUpdateResult("error_wifi_required");
				// Any state not listed above is logged and reported as a plain error.
				default:
					Log.Write("微软商店更新未完成：" + result.OverallState);
					return new StoreUpdateResult("error");
			}
		}
		catch (PlatformException)
		{
			throw;
		}
		catch (TaskCanceledException)
		{
			// A Canceled status from ToTask surfaces here when awaited and becomes the canceled
			// result.
			return new StoreUpdateResult("canceled");
		}
		catch (Exception error)
		{
			Log.Write("下载安装微软商店更新失败：" + error.GetType().Name + " " + error.HResult.ToString("X8"));
			return new StoreUpdateResult("error");
		}
	}

	/// <summary>
	/// An empty or whitespace collections ID counts as unavailable.
	/// </summary>
	public static async Task<string> GetCollectionsId(string serviceTicket, string accountId)
	{
		if (!IsPackaged())
		{
			throw new PlatformException("microsoft_package_required");
		}
		try
		{
			StoreContext context = StoreContext.GetDefault();
			string collectionsId = await ToTask(context.GetCustomerCollectionsIdAsync(serviceTicket, accountId));
			if (string.IsNullOrWhiteSpace(collectionsId))
			{
				throw new PlatformException("microsoft_store_unavailable");
			}
			return collectionsId;
		}
		catch (PlatformException)
		{
			throw;
		}
		catch (COMException error)
		{
			// This also catches the generic COMException that ToTask raises on a failed operation.
			Log.Write("读取微软商店购买凭证失败：" + error.HResult.ToString("X8"));
			throw new PlatformException("microsoft_store_unavailable");
		}
		catch (UnauthorizedAccessException)
		{
			// Only these three exception types are translated; any other exception reaches the
			// caller unchanged.
			throw new PlatformException("microsoft_store_unavailable");
		}
		catch (InvalidOperationException)
		{
			throw new PlatformException("microsoft_store_unavailable");
		}
	}

	/// <summary>
	/// Returns (false, empty) without calling the Store when no Microsoft products are configured
	/// or the app is unpackaged; otherwise (true, values) for configured keys matched by an active,
	/// unexpired add-on license.
	/// </summary>
	public static async Task<LocalPlatformResult> GetLocalEntitlements()
	{
		Dictionary<string, string> platformProducts = PlatformProducts.Microsoft();
		if (platformProducts.Count == 0 || !IsPackaged())
		{
			return new LocalPlatformResult(false, new string[0]);
		}
		try
		{
			StoreContext context = StoreContext.GetDefault();
			StoreAppLicense license = await ToTask(context.GetAppLicenseAsync());
			if (license == null || license.AddOnLicenses == null)
			{
				throw new PlatformException("microsoft_store_unavailable");
			}
			List<string> owned = new List<string>();
			foreach (KeyValuePair<string, string> product in platformProducts)
			{
				foreach (KeyValuePair<string, StoreLicense> item in license.AddOnLicenses)
				{
					StoreLicense existing = item.Value;
					if (existing == null || !existing.IsActive)
					{
						continue;
					}
					// An expiration of DateTimeOffset.MinValue is treated as no expiry; any later
					// date at or before now skips the license.
					if (existing.ExpirationDate > DateTimeOffset.MinValue && existing.ExpirationDate <= DateTimeOffset.UtcNow)
					{
						continue;
					}
					// A configured key matches by the license's dictionary key, offer token or SKU
					// Store ID, ignoring case.
					bool matches = string.Equals(item.Key, product.Key, StringComparison.OrdinalIgnoreCase)
						|| string.Equals(existing.InAppOfferToken, product.Key, StringComparison.OrdinalIgnoreCase)
						|| string.Equals(existing.SkuStoreId, product.Key, StringComparison.OrdinalIgnoreCase);
					// Several keys may map to one value; e.g. two matched keys sharing a value
					// yield one entry.
					if (matches && !owned.Contains(product.Value))
					{
						owned.Add(product.Value);
					}
				}
			}
			return new LocalPlatformResult(true, owned.ToArray());
		}
		catch (PlatformException)
		{
			throw;
		}
		catch (Exception error)
		{
			Log.Write("读取微软商店本地许可证失败：" + error.GetType().Name);
			throw new PlatformException("microsoft_store_unavailable");
		}
	}
}
