// Stand-in for the host's SDK (SDM.Core): log, alarms, configuration path and deadline waits.
namespace SDM.Core.Abstractions
{
    using SDM.Core.Models;

    public interface ILogService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IAlarmSystem
    {
        void Raise(AlarmRaiseRequest request);
    }
}

namespace SDM.Core.Enums
{
    public enum AlarmLevel
    {
        Info,
        Warning,
        Critical,
    }
}

namespace SDM.Core.Models
{
    using SDM.Core.Enums;

    public sealed record AlarmSource(string Module, string Area, string Item);

    public sealed record AlarmMessage(string Key, string Text, IReadOnlyDictionary<string, object>? Args);

    public sealed class AlarmRaiseRequest
    {
        public string AlarmId { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public AlarmLevel Level { get; init; }
        public AlarmSource? Source { get; init; }
        public AlarmMessage? Message { get; init; }
    }
}

namespace SDM.Core.Cfg
{
    /// <summary>The configuration path an options class is read from, e.g. "Process:VacPlasma".</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute(string path) : Attribute
    {
        public string Path => path;
    }
}

namespace SDM.Core.Timing
{
    public static class Deadline
    {
        /// <summary>
        /// Polls the predicate until it holds (true) or the timeout passes (false); a cancelled token
        /// throws OperationCanceledException.
        /// </summary>
        public static bool WaitUntil(Func<bool> predicate, TimeSpan timeout, int pollIntervalMs, CancellationToken ct)
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (predicate()) return true;
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(Math.Max(1, pollIntervalMs), left.TotalMilliseconds)));
            }
        }
    }
}
