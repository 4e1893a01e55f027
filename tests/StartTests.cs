using System;
using GrassValley.Mseries.TransferQueue;
using Microsoft.Win32;
using Xunit;
using HotBin = MovieHotBin.MovieHotBin;

namespace MovieHotBin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWithTheExampleSettingsEndsAtTheLicenceCheck()
        {
            Exception notLicensed = Assert.Throws<Exception>(() => new HotBin(TestBin.AppServer, new LocalXfrQueue()));
            Assert.Equal("GrassValley XML Movie Import is not licensed", notLicensed.Message);

            const string RegKeyXmlImport = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\XmlImport";
            Registry.SetValue(RegKeyXmlImport, "Enable", 0);
            try
            {
                Exception notEnabled = Assert.Throws<Exception>(() => new HotBin(TestBin.AppServer, new LocalXfrQueue()));
                Assert.Equal("XmlImport is not enabled", notEnabled.Message);
            }
            finally
            {
                // Enable is restored so that later constructions in the same run see the example
                // settings again.
                Registry.SetValue(RegKeyXmlImport, "Enable", 1);
            }
        }
    }
}
