// Stands in for the Azure SDK 1.x namespace Microsoft.WindowsAzure.StorageClient, which no
// registry serves: the one member the worker role calls.
using System;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudStorageAccount
    {
        /// <summary>
        /// The publisher that reads a named setting for the storage client.
        /// </summary>
        public static Action<string, Func<string, bool>> ConfigurationSettingPublisher { get; private set; }

        public static void SetConfigurationSettingPublisher(Action<string, Func<string, bool>> configurationSettingPublisher)
        {
            ConfigurationSettingPublisher = configurationSettingPublisher;
        }
    }
}
