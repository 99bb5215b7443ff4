/*
 * Registered as a singleton IPartTypeProvider, it exposes one descriptor that maps the part type
 * "VacChamber" to the Chamber class.
 */
using SDM.Equipment.Parts;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Process.VacPlasma.Equipment;

/// <summary>部件类型提供者：声明本插件的 VacChamber（聚合型设备）。</summary>
[Singleton<IPartTypeProvider>]
public sealed class ChamberPartTypeProvider : IPartTypeProvider
{
    /// <summary>
    /// The array is static, shared by every instance, and returned directly as the read-only list.
    /// </summary>
    private static readonly PartTypeDescriptor[] Types =
    {
        new("VacChamber", typeof(Chamber), "真空腔体（聚合：嵌套泵/阀/真空计/MFC/电源）"),
    };

    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
}
