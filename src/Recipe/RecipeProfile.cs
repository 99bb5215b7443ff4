/*
 * Exposes the vacuum/plasma recipe profile to the plugin host. Its field keys, definitions, group
 * map and groups are built together on first access from the IVacChamber resolved through the
 * service provider. They are then cached for the life of the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Capabilities;
using SDM.Plugin.SDK.Recipe;
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Recipe;

/// <summary>
/// Vacuum/plasma recipe profile.
/// </summary>
public sealed class RecipeProfile(IServiceProvider services) : IRecipeProfileDef
{
    /// <summary>
    /// Placed first in FieldKeys, ahead of every generated key; ProcessFields defines none of them.
    /// </summary>
    private static readonly RecipeFieldKey[] CommonKeys =
    [
        VacPlasmaRecipeFieldKeys.Step,
        VacPlasmaRecipeFieldKeys.Name,
        VacPlasmaRecipeFieldKeys.Enabled,
        VacPlasmaRecipeFieldKeys.Remarks
    ];

    private IReadOnlyCollection<RecipeFieldKey>? _fieldKeys;
    private IReadOnlyDictionary<RecipeFieldKey, RspCfgDef>? _fieldDefinitions;
    private IReadOnlyDictionary<RecipeFieldKey, string>? _fieldGroupMap;
    private IReadOnlyList<GroupDef>? _fieldGroups;
    private readonly object _buildGate = new();
    /// <summary>
    /// Both override maps are empty and nothing here adds to them, so callers see no path
    /// overrides.
    /// </summary>
    public IReadOnlyDictionary<RecipeFieldKey, string> DefaultSetpointVariablePathOverrides { get; } =
        new Dictionary<RecipeFieldKey, string>();
    public IReadOnlyDictionary<RecipeFieldKey, string> DefaultProcessValueVariablePathOverrides { get; } =
        new Dictionary<RecipeFieldKey, string>();

    public string ProfileId => "VacuumPlasma";
    public string ProfileVersion => "3.0.0";
    public string PluginId => "Plugin.Process.VacPlasma";
    public string DisplayName => "真空等离子配方";
    /// <summary>
    /// Each of these four views goes through EnsureBuilt, so whichever is read first triggers the
    /// one build.
    /// </summary>
    public IReadOnlyCollection<RecipeFieldKey> FieldKeys => EnsureBuilt()._fieldKeys!;
    public IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> FieldDefinitions => EnsureBuilt()._fieldDefinitions!;
    public IReadOnlyList<GroupDef> FieldGroups => EnsureBuilt()._fieldGroups!;
    public IReadOnlyDictionary<RecipeFieldKey, string> FieldGroupMap => EnsureBuilt()._fieldGroupMap!;
    public RecipeProfileCapabilities Capabilities => RecipeProfileCapabilities.AuthoringTemplate;

    /// <summary>
    /// Builds all cached views once, on first access, using double-checked locking. _fieldKeys is
    /// the completion flag, so it is set last and checked both outside and inside the lock.
    /// </summary>
    private RecipeProfile EnsureBuilt()
    {
        if (_fieldKeys is not null) return this;
        lock (_buildGate)
        {
            if (_fieldKeys is not null) return this;
            // If no IVacChamber is registered this throws and _fieldKeys stays null, so the next
            // access tries the build again.
            var chamber = services.GetRequiredService<IVacChamber>();
            var fields = RecipeFields.Create(chamber);
            // ToDictionary throws when two fields share a key, for example two gas lines with the
            // same key, and that also aborts the build.
            _fieldDefinitions = fields.ToDictionary(field => field.Definition.Key, field => field.Definition);
            _fieldGroupMap = fields.ToDictionary(field => field.Definition.Key, field => field.GroupId);
            // The map values repeat a group id once per field; CreateGroups collapses them into
            // one group per used id.
            _fieldGroups = RecipeFields.CreateGroups(_fieldGroupMap.Values).ToArray();
            _fieldKeys = CommonKeys.Concat(fields.Select(field => field.Definition.Key)).ToArray();
            return this;
        }
    }
}
