/*
 * Checks that the plugin publishes exactly one process version and resolves it to the VacPlasma
 * driver on chamber PC1. An unknown version id and a blank equipment name are both refused with
 * InvalidOperationException.
 */
using Plugin.Process.VacPlasma;
using SDM.Process.Abstractions;
using Xunit;

namespace Plugin.Process.VacPlasma.Tests;

public class ProcessVersionTests
{
    [Fact]
    public void Resolves_the_published_version_to_the_single_chamber_and_refuses_foreign_ids_and_blank_equipment()
    {
        var provider = TestHost.Load().Resolve<IProcessVersionProvider>();
        var version = Assert.Single(provider.GetVersions());
        Assert.Equal(ProcessVersionProvider.ProcessVersionId, version.ProcessVersionId);
        Assert.Equal(64, version.ContentHash.Length);

        // The equipment name PLASMA-01 resolves to the single chamber PC1.
        var target = provider.ResolveExecutionTarget(version.ProcessVersionId, "PLASMA-01");
        Assert.Equal(("VacPlasma", "PC1"), (target.DriverName, target.ChamberKey));
        Assert.Throws<InvalidOperationException>(() => provider.ResolveExecutionTarget(Guid.NewGuid(), "PLASMA-01"));
        Assert.Throws<InvalidOperationException>(() => provider.ResolveExecutionTarget(version.ProcessVersionId, " "));
    }
}
