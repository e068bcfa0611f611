// Stand-in for the Microsoft Store (Windows.Services.Store, Windows.ApplicationModel,
// Windows.Foundation), which exists only on Windows. Only what MicrosoftStoreClient calls.
// Not packaged, owns nothing and has no updates, unless a test's own call sets
// Package.Installed, StoreContext.PendingUpdates or StoreContext.Licenses.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncOperationProgressHandler<T, P>(IAsyncOperationWithProgress<T, P> asyncInfo, P progressInfo);
    public delegate void AsyncOperationWithProgressCompletedHandler<T, P>(IAsyncOperationWithProgress<T, P> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
    }

    public interface IAsyncOperationWithProgress<T, P>
    {
        AsyncOperationProgressHandler<T, P> Progress { get; set; }
        AsyncOperationWithProgressCompletedHandler<T, P> Completed { get; set; }
        T GetResults();
    }

    // Runs its work on the thread pool once a completion handler is attached.
    internal sealed class StoreOperation<T, P> : IAsyncOperation<T>, IAsyncOperationWithProgress<T, P>
    {
        private readonly Func<Action<P>, T> work;
        private T result;
        private AsyncOperationCompletedHandler<T> completed;
        private AsyncOperationWithProgressCompletedHandler<T, P> completedWithProgress;

        public StoreOperation(Func<Action<P>, T> work) { this.work = work; }

        public AsyncOperationProgressHandler<T, P> Progress { get; set; }

        AsyncOperationCompletedHandler<T> IAsyncOperation<T>.Completed
        {
            get { return completed; }
            // Work starts only when Completed is set, and again on every set; a real WinRT
            // operation starts when the method is called and throws if Completed is assigned a
            // second time.
            set { completed = value; Run(); }
        }

        AsyncOperationWithProgressCompletedHandler<T, P> IAsyncOperationWithProgress<T, P>.Completed
        {
            get { return completedWithProgress; }
            set { completedWithProgress = value; Run(); }
        }

        private void Run()
        {
            Task.Run(delegate
            {
                AsyncStatus status = AsyncStatus.Completed;
                try { result = work(delegate(P value) { if (Progress != null) Progress(this, value); }); }
                catch { status = AsyncStatus.Error; }
                if (completed != null) completed(this, status);
                if (completedWithProgress != null) completedWithProgress(this, status);
            });
        }

        /// <summary>
        /// After an error this gives default(T); the real GetResults throws the operation's error
        /// instead.
        /// </summary>
        public T GetResults() { return result; }
    }
}

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        internal static Package Installed;

        public static Package Current
        {
            get
            {
                if (Installed == null) throw new InvalidOperationException("The process has no package identity.");
                return Installed;
            }
        }

        public PackageId Id { get; private set; }

        internal Package(ushort major, ushort minor, ushort build)
        {
            Id = new PackageId { Version = new PackageVersion { Major = major, Minor = minor, Build = build } };
        }
    }
}

namespace Windows.Services.Store
{
    using Windows.Foundation;

    public enum StorePackageUpdateState
    {
        Pending, Downloading, Deploying, Completed, Canceled, OtherError, ErrorLowBattery, ErrorWiFiRecommended, ErrorWiFiRequired
    }

    public struct StorePackageUpdateStatus
    {
        public double TotalDownloadProgress;
        public StorePackageUpdateState PackageUpdateState;
    }

    public sealed class StorePackageUpdate
    {
        public Package Package { get; internal set; }
    }

    public sealed class StorePackageUpdateResult
    {
        public StorePackageUpdateState OverallState { get; internal set; }
    }

    public sealed class StoreLicense
    {
        public bool IsActive { get; internal set; }
        public DateTimeOffset ExpirationDate { get; internal set; }
        public string InAppOfferToken { get; internal set; }
        public string SkuStoreId { get; internal set; }
    }

    public sealed class StoreAppLicense
    {
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; internal set; }
    }

    public sealed class StoreContext
    {
        internal static readonly List<StorePackageUpdate> PendingUpdates = new List<StorePackageUpdate>();
        internal static readonly Dictionary<string, StoreLicense> Licenses = new Dictionary<string, StoreLicense>();

        public static StoreContext GetDefault() { return new StoreContext(); }

        private static StoreOperation<T, int> Operation<T>(Func<T> work)
        {
            return new StoreOperation<T, int>(delegate { return work(); });
        }

        public IAsyncOperation<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync()
        {
            return Operation<IReadOnlyList<StorePackageUpdate>>(delegate
            {
                lock (PendingUpdates) return PendingUpdates.ToArray();
            });
        }

        public IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> RequestDownloadAndInstallStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> updates)
        {
            return new StoreOperation<StorePackageUpdateResult, StorePackageUpdateStatus>(delegate(Action<StorePackageUpdateStatus> progress)
            {
                // Always completes without a Store dialog, reporting progress 0.25, 0.5, 0.75 and
                // 1, then deploying; the real call asks the user and can end canceled or failed.
                for (int step = 1; step <= 4; step++)
                    progress(new StorePackageUpdateStatus { PackageUpdateState = StorePackageUpdateState.Downloading, TotalDownloadProgress = step / 4.0 });
                progress(new StorePackageUpdateStatus { PackageUpdateState = StorePackageUpdateState.Deploying, TotalDownloadProgress = 1 });
                lock (PendingUpdates) foreach (StorePackageUpdate update in updates) PendingUpdates.Remove(update);
                return new StorePackageUpdateResult { OverallState = StorePackageUpdateState.Completed };
            });
        }

        public IAsyncOperation<string> GetCustomerCollectionsIdAsync(string serviceTicket, string publisherUserId)
        {
            return Operation(delegate
            {
                // The id is a local SHA-256 of the two arguments; the real call asks the Store
                // service for it.
                using (SHA256 sha = SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(serviceTicket + "\n" + publisherUserId)));
            });
        }

        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync()
        {
            return Operation(delegate
            {
                lock (Licenses) return new StoreAppLicense { AddOnLicenses = new Dictionary<string, StoreLicense>(Licenses) };
            });
        }
    }
}
