// Does the host's part: loads the plug-in, builds the machine from a definition file, freezes a process
// start, runs a recipe file through RunProcessNode, then StatusNode, and prints what came out.
// Usage: dotnet run --project example -- [machine.json] [recipe.json]
using System.Text.Json;
using Plugin.Process.VacPlasma;
using Plugin.Process.VacPlasma.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Host;
using SDM.Process.Abstractions;
using SDM.Process.Models;

var definitionPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "machine.json");
var recipePath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "recipe.json");
var definition = MachineDefinition.Load(definitionPath);
var host = HostLoader.Load(new Module(), definition);

var versions = host.Resolve<IProcessVersionProvider>();
var version = versions.GetVersions().Single();
var target = versions.ResolveExecutionTarget(version.ProcessVersionId, definition.EquipmentId);
var start = new ProcessStart(version.ProcessVersionId, new ProcessBinding(definition.EquipmentId, target.DriverName, target.ChamberKey),
    LoadRecipe(recipePath), ProcessRunOrigin.Production);
var context = new FlowContext { Production = new ProductionContext(start) };

var run = await host.Resolve<RunProcessNode>().ExecuteAsync(context);
var statusNode = host.Resolve<StatusNode>();
statusNode.StatusVariable = new ResourceValue("ProcessStatus");
await statusNode.ExecuteAsync(context);

Console.WriteLine($"Run: {(run.Success ? "success" : "failed")}, port {run.NextPortName}, reason {run.ReasonCode ?? "-"}, {run.ErrorMessage}");
Console.WriteLine("Variables:");
foreach (var (name, value) in context.Variables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
    Console.WriteLine($"  {name} = {value}");
Console.WriteLine("Log:");
foreach (var entry in host.Log.Entries) Console.WriteLine($"  {entry.Level,-5} {entry.Message}");
return run.Success ? 0 : 1;

// A recipe file: name, version and steps, each step a map of field key to value.
static ProcessRecipe LoadRecipe(string path)
{
    using var document = JsonDocument.Parse(File.ReadAllText(path));
    var root = document.RootElement;
    var steps = root.GetProperty("Steps").EnumerateArray().Select(step => new RecipeStep(step.EnumerateObject().ToDictionary(
        field => new RecipeFieldKey(field.Name),
        field => new StepParam(field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString()! : field.Value.GetRawText())))).ToArray();
    return new ProcessRecipe(root.GetProperty("Name").GetString()!, root.GetProperty("VersionNo").GetInt32(), steps);
}
