/*
 * Round-trips per-connection settings through the shared config service and its settings file
 * under the application's Settings folder. The test makes three saves for two addresses, one
 * in-memory edit, a save and a reload, then reloads a corrupt file. The file is deleted afterwards
 * so that other tests start without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalviNor.RtScope.Models;
using JalviNor.RtScope.Services;
using JalviNor.RtScope.ViewModels;
using Xunit;

namespace JalviNor.Tests.RtScope
{
    /// <summary>A sequence run saves the last database path to the same file, so these share the record DB tests' collection.</summary>
    [Collection("RecordDb")]
    public class RtScopeConfigServiceTests
    {
        [Fact]
        public void SavedConnectionSettings_AreReloaded_MostRecentLast()
        {
            var service = RtScopeConfigService.Instance;
            string file = Path.Combine(AppContext.BaseDirectory, "Settings", "AppSettings_RtScope.xml");
            try
            {
                var signals = new List<RtScopeSignalConfig> { new RtScopeSignalConfig { ChartIndex = 1, VariableName = "FPOS(0)", ColorHex = "#FF0000", IsActive = true, LineWidth = 3, YAxis = "Y-Right" } };
                // The first address is saved twice; its later save sets port 703 and layout 3,
                // which the reload shows.
                service.SaveSettings("10.9.9.1", 701, signals, new List<ChartSettings> { new ChartSettings { ChartIndex = 1, Title = "Pos" } }, 2);
                service.SaveSettings("10.9.9.2", 702, new List<RtScopeSignalConfig>(), new List<ChartSettings>(), 1);
                // Saving an address again moves it to the end of the history rather than adding a
                // second entry.
                service.SaveSettings("10.9.9.1", 703, signals, new List<ChartSettings>(), 3);
                // Edits the stored entry in memory; Save then writes it out with the rest.
                service.GetOrCreateSettings("10.9.9.1", 0).RtTrigger.Level = 1.5;
                service.Save();

                service.Load();
                Assert.Equal(new[] { "10.9.9.2", "10.9.9.1" }, service.Config.ConnectionHistory.Select(c => c.IpAddress));
                var back = service.GetSettings("10.9.9.1");
                Assert.Equal((703, 3, 1.5), (back.Port, back.RtGeneral.Layout, back.RtTrigger.Level));
                // ToSignal turns the stored chart index 1 into 2.
                var signal = Assert.Single(back.RtSignals).ToSignal();
                Assert.Equal(("FPOS(0)", "#FF0000", 3, "Y-Right", 2), (signal.VariableName, signal.ColorHex, signal.LineWidth, signal.YAxis, signal.ChartIndex));

                // A file that no longer parses leaves the defaults.
                File.WriteAllText(file, "<broken");
                // Load does not throw on the parse error and leaves the defaults.
                service.Load();
                Assert.Empty(service.Config.ConnectionHistory);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
