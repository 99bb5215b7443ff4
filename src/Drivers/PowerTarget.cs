using SDM.Equipment.Capabilities;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>
/// 一路目标功率设定: 哪个电源电极能力 (<c>IPlasmaPowerSupply</c>) + 目
/// 标功率 (带单位 <see cref="Power"/>)。纯数据, 无行为。
/// </summary>
internal sealed record PowerTarget(IPlasmaPowerSupply Device, Power Power);
