using System.Reflection;
using System.Runtime.Serialization;
using CalvoMex.DRM;
using PellaRen.Common.Models;
using Xunit;

// The program keeps its data in static state (App, AppManager.Current, MainViewModel.Current), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PellaRen.Tests
{
    // The licence stand-in refuses, so AppManager's constructor never completes: tests begin behind
    // its check with the state the program has once the check has run.
    internal static class BehindTheLicence
    {
        // An AppManager whose licence still allows no feature, as AppManager.Current.
        internal static AppManager Start()
        {
            var appManager = (AppManager)FormatterServices.GetUninitializedObject(typeof(AppManager));
            appManager.FileManager = new Common.Managers.FileManager();
            typeof(AppManager).GetProperty(nameof(AppManager.ProductChecker)).SetValue(appManager, new ProductChecker(Product.PellaRen, 0));
            typeof(AppManager).GetProperty(nameof(AppManager.Current)).SetValue(null, appManager);
            return appManager;
        }

        internal static void Leave() => typeof(AppManager).GetProperty(nameof(AppManager.Current)).SetValue(null, null);

        // The active session with its locations, as a licence that allows them leaves it.
        internal static Session Activate(Session session)
        {
            typeof(App).GetField("_activeSession", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, session);
            return session;
        }
    }
}
