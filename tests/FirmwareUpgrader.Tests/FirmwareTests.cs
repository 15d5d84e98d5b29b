using GCHawkFirmwareUpgrader.Models;
using GCHawkFirmwareUpgrader.ViewModels;
using System;
using System.IO;
using Xunit;

namespace FirmwareUpgrader.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void FirmwareConstantsLoadTheEmbeddedPackage()
        {
            Assert.Equal("1.2.0.5", FirmwareConstants.FWVersion);
            // fw.bin in the output directory must match the embedded bytes exactly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fw.bin")), FirmwareConstants.FWData);
            Assert.Null(FirmwareConstants.DevFWData);
        }

        [Fact]
        public void ShortAndNonNumericVersionFieldsParseAsZero()
        {
            // Missing trailing fields become 0, and so does a non-numeric field such as "x".
            Assert.Equal("2.1.0.0", new TivaVersion("2.1").ToString());
            Assert.Equal("1.0.3.0", new TivaVersion("1.x.3").ToString());
        }

        [Fact]
        public void VersionsCompareFieldByField()
        {
            // The first field that differs decides the result, so 1.2 beats 1.1.9.99. Compare
            // returns only 1, -1 or 0.
            Assert.Equal(1, new TivaVersion("1.2.0.5").Compare(new TivaVersion("1.1.9.99")));
            Assert.Equal(-1, new TivaVersion("1.2.0.4").Compare(new TivaVersion("1.2.0.5")));
            Assert.Equal(0, new TivaVersion("1.2.0.5").Compare(new TivaVersion("1.2.0.5")));
        }
    }
}
