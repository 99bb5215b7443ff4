namespace Plugin.Process.VacPlasma.ViewModels;

/// <summary>真空等离子工艺步的可选参数种类。</summary>
internal enum ParameterKind
{
    /// <summary>反应腔压力。</summary>
    ChamberPressure,

    /// <summary>TV 阀位置。</summary>
    TvPosition,

    /// <summary>TV 阀压力。</summary>
    TvPressure,

    /// <summary>气体流量。</summary>
    GasFlow,

    /// <summary>电源功率。</summary>
    PowerSupply,
}
