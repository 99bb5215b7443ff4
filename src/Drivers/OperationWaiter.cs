/*
 * Blocks the caller until a device command finishes and returns its result, rethrowing failures
 * unwrapped through GetAwaiter().GetResult().
 */
using SDM.Equipment.Capabilities;

namespace Plugin.Process.VacPlasma.Drivers;

/// <summary>驱动层同步等待命令返回的极薄封装。</summary>
internal static class OperationWaiter
{
    public static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

    /// <summary>
    /// The ValueTask is converted with AsTask before blocking, so it is consumed exactly once.
    /// </summary>
    public static EqpCommandResult Wait(ValueTask<EqpCommandResult> command) =>
        command.AsTask().GetAwaiter().GetResult();
}
