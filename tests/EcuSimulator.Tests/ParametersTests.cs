/*
 * Tests that Utils.SaveParameters and Utils.LoadParameters round-trip each protocol's parameter
 * class through its own JSON file in Utils.SaveDirectory. It also checks that an older J1939 file
 * with plain boolean speed sources loads as the current type, and that nothing saved gives null.
 * SaveDirectoryFixture swaps the static save folder and restores it afterwards, so these tests
 * never touch the real save files.
 */
using System;
using System.IO;
using EcuSimulator.ProtocolParams;
using EcuSimulator.Utilities;
using Xunit;

namespace EcuSimulator.Tests
{
    /// <summary>
    /// Points Utils.SaveDirectory at a new temporary folder for each test.
    /// </summary>
    public class SaveDirectoryFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this keeps the earlier folder
        /// before it is replaced.
        /// </summary>
        private readonly string previous = Utils.SaveDirectory;
        /// <summary>
        /// The GUID in N format is 32 hex digits with no dashes, so each fixture gets a folder of
        /// its own. The trailing slash is needed because callers append file names to SaveDirectory
        /// by plain concatenation.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ecu_sim_" + Guid.NewGuid().ToString("N")) + "/";

        public SaveDirectoryFixture()
        {
            Utils.SaveDirectory = Folder;
        }

        public void Dispose()
        {
            Utils.SaveDirectory = previous;
            // The folder exists only if a test created it, so it is checked before the recursive
            // delete.
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }

    public class ParametersTests : IDisposable
    {
        private readonly SaveDirectoryFixture save = new SaveDirectoryFixture();

        public void Dispose()
        {
            save.Dispose();
        }

        [Fact]
        public void EachProtocolReloadsWhatWasSaved()
        {
            // The unset speed sources are default constructed. The enabled ones check that both
            // Enabled and a negative Value survive the round trip.
            Utils.SaveParameters(Protocols.J1939, new J1939Parameters
            {
                VIN = Utils.DefaultVin, Rpm = 1500, Speed = 60, EOT = 90, TotalEngineHours = 12.35, TotalVehicleDist = 4000,
                SpeedSources = new[] { new SpeedSource { Enabled = true, Value = 3 }, new SpeedSource(), new SpeedSource(), new SpeedSource { Enabled = true, Value = -2 } }
            });
            // 3000.75f and 1234.5 are exact in binary, so the equality checks on float and double
            // below are exact.
            Utils.SaveParameters(Protocols.OBDII, new OBD2Parameters { VIN = "OBD", Rpm = 3000.75f, Odometer = 1234.5, EngineOilTemp = -40 });
            // EFT is negative and IsCelcius is true, to show that sign and the flag both reload.
            Utils.SaveParameters(Protocols.J1587, new J1587Parameters { VIN = "J1587", Speed = 55, EFT = -8192, TotalPtoHours = 3.1, IsCelcius = true });

            var j1939 = Assert.IsType<J1939Parameters>(Utils.LoadParameters(Protocols.J1939));
            Assert.Equal(1500, j1939.Rpm);
            Assert.Equal(12.35, j1939.TotalEngineHours);
            Assert.Equal(4000u, j1939.TotalVehicleDist);
            Assert.Equal(-2, j1939.SpeedSources[3].Value);
            Assert.True(j1939.SpeedSources[0].Enabled);

            var obd2 = Assert.IsType<OBD2Parameters>(Utils.LoadParameters(Protocols.OBDII));
            Assert.Equal(3000.75f, obd2.Rpm);
            Assert.Equal(1234.5, obd2.Odometer);
            Assert.Equal(-40, obd2.EngineOilTemp);

            var j1587 = Assert.IsType<J1587Parameters>(Utils.LoadParameters(Protocols.J1587));
            Assert.Equal("J1587", j1587.VIN);
            Assert.Equal(-8192, j1587.EFT);
            Assert.True(j1587.IsCelcius);
        }

        [Fact]
        public void OlderJ1939FileWithPlainSpeedFlagsIsConverted()
        {
            Directory.CreateDirectory(save.Folder);
            // The file name is SaveFileName plus _J1939.json, where LoadParameters looks for
            // J1939. This file stores SpeedSources as booleans and leaves out most fields.
            File.WriteAllText(save.Folder + Utils.SaveFileName + "_J1939.json",
                "{\"VIN\":\"1HGCM82633A004352\",\"Rpm\":800.0,\"Speed\":40,\"SpeedSources\":[true,false,true,false],\"ECT\":85,\"TotalIdleHours\":2.5,\"TotalEngineFuel\":77}");

            var converted = Assert.IsType<J1939Parameters>(Utils.LoadParameters(Protocols.J1939));

            Assert.Equal("1HGCM82633A004352", converted.VIN);
            Assert.Equal(40, converted.Speed);
            // Each boolean becomes the Enabled flag of a SpeedSource, and its Value stays 0.
            Assert.Equal(new[] { true, false, true, false }, Array.ConvertAll(converted.SpeedSources, s => s.Enabled));
            Assert.All(converted.SpeedSources, s => Assert.Equal(0, s.Value));
            Assert.Equal(85, converted.ECT);
            Assert.Equal(2.5, converted.TotalIdleHours);
            Assert.Equal(77u, converted.TotalEngineFuel);
        }

        [Fact]
        public void NothingSavedLoadsNull()
        {
            Assert.Null(Utils.LoadParameters(Protocols.OBDII));
            // NONE also gives null when nothing has been saved.
            Assert.Null(Utils.LoadParameters(Protocols.NONE));
        }
    }
}
