/*
 * Supplies the editor for the VacuumPlasma recipe profile by delegating to the injected shell
 * factory, and returns null because it offers no vision configuration view.
 */
using System.Windows;
using SDM.UI.Foundation.Abstractions;

namespace Plugin.Process.VacPlasma.Recipe;

/// <summary>参数项编辑器。</summary>
public sealed class RecipeEditorProvider : IRecipeEditorViewProvider
{
    private readonly IRecipeEditorShellFactory _editorShell;

    public RecipeEditorProvider(IRecipeEditorShellFactory editorShell)
    {
        _editorShell = editorShell;
    }

    public string ProfileId => "VacuumPlasma";

    public FrameworkElement CreateEditor() => _editorShell.CreateEditor();

    public FrameworkElement? CreateVisionCfgView() => null;
}
