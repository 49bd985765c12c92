// Stand-in for a Xamarin.Forms platform (the renderer a platform head brings): the platform
// services the shared pages use while they are built, and the system resources. StartTimer keeps
// its callbacks for the host to fire; every other member throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace XamarinForms.StandIn
{
    public class PlatformServices : IPlatformServices
    {
        private readonly List<(TimeSpan Interval, Func<bool> Callback)> timers = new List<(TimeSpan, Func<bool>)>();

        /// <summary>
        /// Installs this platform; to be called before any page is built.
        /// </summary>
        public static PlatformServices Install()
        {
            var services = new PlatformServices();
            Device.PlatformServices = services;
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            return services;
        }

        /// <summary>
        /// Fires every kept timer once; a callback that answers false is dropped.
        /// </summary>
        public void FireTimers()
        {
            foreach (var timer in timers.ToArray())
            {
                if (!timer.Callback())
                {
                    timers.Remove(timer);
                }
            }
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback) => timers.Add((interval, callback));

        public Assembly[] GetAssemblies() => Array.Empty<Assembly>();

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 14,
            NamedSize.Large => 18,
            _ => 14
        };

        public bool IsInvokeRequired => false;
        public string RuntimePlatform => "StandIn";
        public void BeginInvokeOnMainThread(Action action) => throw new NotSupportedException();
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }

    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
