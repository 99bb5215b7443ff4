/*
 * Publishes the one process version this plugin supports and maps execution requests for it onto
 * the plugin's vacuum chamber. GetVersions always returns the same static description, whose
 * stages and content hash are fixed when the type is initialized. ResolveExecutionTarget accepts
 * only that version's id, together with a non-blank equipment id, before resolving the chamber
 * from the service provider.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.Equipment.Capabilities;

namespace Plugin.Process.VacPlasma;

public sealed class ProcessVersionProvider : IProcessVersionProvider
{
    public static readonly Guid ProcessId = Guid.Parse("7f2ef73f-49de-4d9f-90ef-9f7e3f0b1001");
    public static readonly Guid ProcessVersionId = Guid.Parse("7f2ef73f-49de-4d9f-90ef-9f7e3f0b1003");

    /// <summary>
    /// ContentHash is a SHA-256 of a fixed canonical string, so it changes only when that string is
    /// edited, not when other fields here change.
    /// </summary>
    private static readonly ProcessVersion PublishedVersion = new()
    {
        ProcessId = ProcessId,
        ProcessVersionId = ProcessVersionId,
        Version = "2.0.0",
        AllowedRecipeProfileRefs = new[] { new RecipeProfileCompatibility("VacuumPlasma", "3.0.0", "3.0.0") },
        RequiredCapabilities = new[] { "IVacChamber" },
        ResourceRequirements = Array.Empty<string>(),
        PointRequirements = Array.Empty<SDM.Motion.Models.PointRef>(),
        StageDefinitions = new[]
        {
            new ProcessStageDef("Prepare", "腔体准备", "EquipmentReady", "ChamberReady", TimeSpan.FromMinutes(10), "Abort"),
            new ProcessStageDef("Process", "真空等离子工艺", "ChamberReady", "RecipeComplete", TimeSpan.FromHours(8), "SafeShutdown"),
            new ProcessStageDef("End", "安全结束", "ProcessFinished", "ChamberSafe", TimeSpan.FromMinutes(10), "RecoveryRequired")
        },
        PublishedBy = "Plugin.Process.VacPlasma",
        PublishedAt = new DateTimeOffset(2026, 8, 10, 0, 0, 0, TimeSpan.Zero),
        ContentHash = ComputeHash(
            "VacPlasma|2.0.0|VacuumPlasma@3.0.0|IVacChamber|IFlowSystem|" +
            "Actions|Close,Pump,Gas,Power,Monitor,Retry,Shutdown,Vent,Open"),
        Status = ProcessVersionStatus.Published
    };

    private readonly IServiceProvider _services;

    public ProcessVersionProvider(IServiceProvider services) => _services = services;
    public IReadOnlyCollection<ProcessVersion> GetVersions()
        => [PublishedVersion];

    public ProcessExecutionTarget ResolveExecutionTarget(Guid processVersionId, string equipmentId)
    {
        // Ids that belong to other providers are rejected with an exception rather than a null
        // target.
        if (processVersionId != ProcessVersionId)
        {
            throw new InvalidOperationException(
                $"VacPlasma 不拥有 ProcessVersion {processVersionId:D}");
        }
        if (string.IsNullOrWhiteSpace(equipmentId))
        {
            throw new InvalidOperationException("VacPlasma 执行目标缺少 EquipmentId");
        }
        // The equipment id is checked only for presence. The target is always the chamber
        // registered as IVacChamber, and GetRequiredService throws if none is registered.
        return new ProcessExecutionTarget(
            "VacPlasma",
            _services.GetRequiredService<IVacChamber>().Key);
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase hex, 64 characters for a SHA-256 digest.
    /// </summary>
    private static string ComputeHash(string canonical)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
}
