// Stand-in for the Sentry Unity SDK (Sentry.Unity): SentryUnity.Init hands the options on to the real
// Sentry .NET SDK (NuGet package Sentry) through SentrySdk.Init.
using System;

namespace Sentry.Unity
{
    public class SentryUnityOptions : SentryOptions
    {
    }

    public static class SentryUnity
    {
        public static void Init(Action<SentryUnityOptions> unityOptionsConfiguration)
        {
            SentryUnityOptions options = new SentryUnityOptions();
            unityOptionsConfiguration(options);
            SentrySdk.Init(options);
        }
    }
}
