/*
 * Pairs one recipe field definition with the id of its group.
 */
using SDM.Process.Models;

namespace Plugin.Process.VacPlasma.Recipe;

internal sealed record RecipeField(string GroupId, RspCfgDef Definition);
