using SDM.Equipment.Capabilities;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>
/// 一条目标气体设定: 哪个 MFC (<c>IMassFlowCtrl</c> 能力) + 目标流量
/// (带单位 <see cref="FlowRate"/>)。纯数据, 无行为。
/// </summary>
internal sealed record GasTarget(IMassFlowCtrl Device, FlowRate Flow);
