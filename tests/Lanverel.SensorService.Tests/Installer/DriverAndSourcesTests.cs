/*
 * Checks two uninstall decisions on inputs given by the test: whether the driver service and its
 * image are removed, given a registration flag, an image path and the install folder, and how
 * event-source removal goes when existence checks and deletion are delegates.
 */
using Lanverel.SensorService.Driver;
using Lanverel.SensorService.Maintenance;
using Xunit;

namespace Lanverel.SensorService.Tests.Installer;

public sealed class DriverAndSourcesTests
{
    /// <summary>msi-remove-driver removes only this product's driver service, and its image only outside the install folder.</summary>
    [Theory]
    [InlineData(false, null, false, false)]
    [InlineData(true, "/opt/other/inpoutx64.sys", false, false)]
    [InlineData(true, "/opt/Lanverel/LanverelMsr.sys", true, false)]
    [InlineData(true, "/srv/drivers/LanverelMsr.sys", true, true)]
    public void The_driver_service_is_removed_only_when_it_is_this_products(bool registered, string? image, bool service, bool catalog)
    {
        // Nothing registered or a foreign image removes nothing; this product's image inside the
        // install folder removes the service but keeps the file; outside it both go.
        var verdict = LanverelDriverInstaller.Decide(registered, image, "/opt/Lanverel/");
        Assert.Equal((service, catalog), (verdict.RemoveService, verdict.RemoveCatalog));
    }

    /// <summary>msi-remove-event-sources removes each registered source, skips absent ones and goes on after a failure.</summary>
    [Fact]
    public void Event_sources_are_removed_one_by_one()
    {
        var removed = new List<string>();
        var log = new StringWriter();
        // The exists delegate reports Lanverel.SensorService present only until something is
        // removed, and deletion throws for LanverelSensor; that failure must be logged while the
        // other source is still removed once.
        EventSourceCleanup.RemoveForUninstall(log,
            source => source != "Lanverel.SensorService" || removed.Count == 0,
            source =>
            {
                if (source == "LanverelSensor") throw new InvalidOperationException("locked");
                removed.Add(source);
            });
        Assert.Equal(new[] { "Lanverel.SensorService" }, removed);
        Assert.Contains("LanverelSensor: InvalidOperationException: locked", log.ToString());
    }
}
