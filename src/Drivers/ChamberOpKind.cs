namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>腔室气路算子种类。</summary>
internal enum ChamberOpKind
{
    /// <summary>抽空。</summary>
    PumpDown,

    /// <summary>放气 / 破空。</summary>
    Vent,

    /// <summary>周期抽空-冲洗 (循环冲洗)。</summary>
    CyclePurge,

    /// <summary>工艺: 气体 + 功率到位。</summary>
    Process,

    /// <summary>保持。</summary>
    Hold,

    /// <summary>冷却等待。</summary>
    CoolDown,
}
