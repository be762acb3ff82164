/*
 * Round-trips ErrorMapConfigService through its config file. A node of each kind and one global
 * setting are saved, then come back as new objects with the same values after Reload. A file that
 * no longer parses falls back to the defaults. The service is a shared instance, so the finally
 * block deletes the file and reloads, leaving defaults for other tests.
 */
using System.IO;
using JalviNor.ErrorMap.Services;
using Xunit;

namespace JalviNor.Tests.ErrorMap
{
    public class ErrorMapConfigServiceTests
    {
        [Fact]
        public void SavedNodeSettings_AreReloadedFromTheFile()
        {
            var service = ErrorMapConfigService.Instance;
            try
            {
                var connection = service.GetOrCreate("10.0.0.9", 702);
                // The same address and port return the same object until a reload.
                Assert.Same(connection, service.GetOrCreate("10.0.0.9", 702));
                connection.Nodes1D.Add(new ErrorMap1DNodeConfig { DisplayName = "X", Axis = 3, Zone = 1, Step = 2.5, CorrVarName = "C3", PosVarName = "P3" });
                connection.Nodes2D.Add(new ErrorMap2DNodeConfig { XAxis = 4, YAxis = 5, Ref0Axis = 6, Ref1Axis = 7, UseASwitch = true });
                connection.Nodes25D.Add(new ErrorMap25DNodeConfig { ZAxis = 8, CorrVarNameZ = "ZC" });
                service.GetGlobalSettings().GridDecimalPlaces = 6;
                service.Save();

                service.Reload();
                var back = service.GetOrCreate("10.0.0.9", 702);
                // Reload builds new objects, so equal values here prove they came from the file.
                Assert.NotSame(connection, back);
                Assert.Equal(6, service.GetGlobalSettings().GridDecimalPlaces);
                var node1 = Assert.Single(back.Nodes1D);
                Assert.Equal(("X", 3, 1, 2.5, "C3", "P3"), (node1.DisplayName, node1.Axis, node1.Zone, node1.Step, node1.CorrVarName, node1.PosVarName));
                var node2 = Assert.Single(back.Nodes2D);
                Assert.Equal((4, 5, 6, 7, true), (node2.XAxis, node2.YAxis, node2.Ref0Axis, node2.Ref1Axis, node2.UseASwitch));
                Assert.Equal("ZC", Assert.Single(back.Nodes25D).CorrVarNameZ);

                // A file that no longer parses leaves the defaults.
                File.WriteAllText(service.ConfigFilePath, "<broken");
                service.Reload();
                Assert.Empty(service.Config.ConnectionHistory);
                // GridDecimalPlaces returns to 4, the default, replacing the 6 saved above.
                Assert.Equal(4, service.GetGlobalSettings().GridDecimalPlaces);
            }
            finally
            {
                File.Delete(service.ConfigFilePath);
                service.Reload();
            }
        }
    }
}
