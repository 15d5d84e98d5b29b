/*
 * Loads the embedded firmware image and its configuration once, in a static constructor that runs
 * before any member is first used. The firmware version exposed here comes from the
 * configuration's MainVersion. The developer image is left null, so installs on developer boards
 * fall back to the standard image.
 */
using GCHawkFirmwareUpgrader.Models;
using GCHawkFirmwareUpgrader.Properties;
using System;
using System.IO;

namespace GCHawkFirmwareUpgrader.ViewModels
{
    public static class FirmwareConstants
    {
        public const int SupportedConfigVersion = 0;

        public static byte[] FWData { get; }
        public static byte[] DevFWData { get; }
        public static FirmwareConfig FWConfig { get; }
        public static string FWVersion { get; }

        static FirmwareConstants()
        {

            // Load the firmware update and configuration data
            //   - This data is embedded in the App as Resources
            using (MemoryStream memStream = new MemoryStream(GCHawkFirmwareUpgrader.Properties.Resources.fw))
            {
                FWData = memStream.ToArray();
            }

            // No developer firmware is embedded
            DevFWData = null;

            using (MemoryStream memStream = new MemoryStream(GCHawkFirmwareUpgrader.Properties.Resources.config))
            {
                FWConfig = FirmwareConfig.Open(memStream);
            }

            // Configurations newer than version 0 are rejected. An exception thrown from a static
            // constructor reaches callers as a TypeInitializationException on first access to the
            // class.
            if (FWConfig.Version > SupportedConfigVersion)
            {
                throw new NotSupportedException();
            }

            FWVersion = FWConfig.MainVersion;
        }
    }
}
