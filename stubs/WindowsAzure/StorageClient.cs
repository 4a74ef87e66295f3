// Stands in for the Azure SDK 1.x namespace Microsoft.WindowsAzure.StorageClient, which no
// registry serves: the one member the worker role calls.
using System;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudStorageAccount
    {
        private static Action<string, Func<string, bool>> configurationSettingPublisher;

        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> publisher) => configurationSettingPublisher = publisher;
    }
}
