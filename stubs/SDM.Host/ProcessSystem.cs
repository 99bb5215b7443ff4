// Stand-in for the host's process engine: runs a frozen start through the driver its binding names
// (Prepare, each enabled step, End with the reason) and reports status, execution, pause and abort.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using SDM.Process.Abstractions;
using SDM.Process.Models;

namespace SDM.Host;

public sealed class ProcessSystem(IServiceProvider services, SafeShutdownCfg safeShutdown) : IProcessSystem
{
    private sealed class ActiveRun(CancellationTokenSource cts, ProcessExecution execution)
    {
        public CancellationTokenSource Cts => cts;
        public ProcessExecution Execution => execution;
        public volatile bool PauseRequested;
        public ProcessStatus Status = ProcessStatus.Run;
        public ProcessEndReason AbortReason = ProcessEndReason.Aborted;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, ActiveRun> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ProcessExecution> _last = new(StringComparer.OrdinalIgnoreCase);

    public async Task<ProcessRunResult> StartAsync(ProcessStart start, CancellationToken ct = default)
    {
        var chamberKey = start.Binding.ChamberKey;
        var driver = services.GetServices<IProcessDriver>()
            .FirstOrDefault(candidate => string.Equals(candidate.DriverName, start.Binding.DriverName, StringComparison.OrdinalIgnoreCase));
        if (driver is null) return new() { ErrorMessage = $"没有名为 {start.Binding.DriverName} 的工艺驱动。" };
        ActiveRun run;
        lock (_gate)
        {
            if (_active.ContainsKey(chamberKey)) return new() { ErrorMessage = $"腔体 {chamberKey} 已有制程在运行。" };
            var cycle = (_last.TryGetValue(chamberKey, out var last) ? last.CycleCount : 0) + 1;
            run = new ActiveRun(CancellationTokenSource.CreateLinkedTokenSource(ct),
                new ProcessExecution { RecipeName = start.Recipe.Name, CycleCount = cycle });
            _active[chamberKey] = run;
            _last[chamberKey] = run.Execution;
        }
        var context = new ProcessExecutionContext
        {
            RecipeName = start.Recipe.Name,
            ChamberKey = chamberKey,
            Steps = start.Recipe.Steps.Select((step, index) => new ProcessExecutionStep(index, step)).ToArray(),
            Run = new ProcessRunInfo(start.RunOrigin),
            SafeShutdownCfg = safeShutdown,
        };
        try
        {
            return await Task.Run(() => Execute(driver, context, run), CancellationToken.None);
        }
        finally
        {
            lock (_gate) _active.Remove(chamberKey);
            run.Cts.Dispose();
        }
    }

    private static ProcessRunResult Execute(IProcessDriver driver, ProcessExecutionContext context, ActiveRun run)
    {
        var watch = Stopwatch.StartNew();
        var token = run.Cts.Token;
        var reason = ProcessEndReason.Success;
        ProcessStepResult? failed = null;
        try
        {
            // A refused Prepare has moved nothing, so the run ends there without End.
            var prepare = driver.Prepare(context, token);
            if (!prepare.Success)
                return new() { ErrorMessage = prepare.ErrorMessage, Failure = prepare.Command, TotalDuration = watch.Elapsed };
            foreach (var step in context.Steps)
            {
                if (step.RecipeStep is not { } recipeStep || !recipeStep.GetBool(RecipeFieldKeys.Enabled, true)) continue;
                run.Execution.CurrentStepIndex = step.Index;
                while (run.PauseRequested)
                {
                    run.Status = ProcessStatus.Paused;
                    token.WaitHandle.WaitOne(50);
                    token.ThrowIfCancellationRequested();
                }
                var result = driver.ExecuteStep(recipeStep, context, token);
                if (!result.Success)
                {
                    (failed, reason) = (result, ProcessEndReason.Error);
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            reason = run.AbortReason;
        }
        run.Status = ProcessStatus.RunEnd;
        var end = driver.End(context, reason, CancellationToken.None);
        return new()
        {
            Success = reason == ProcessEndReason.Success && end.Success,
            TotalDuration = watch.Elapsed,
            ErrorMessage = failed?.ErrorMessage ?? (reason == ProcessEndReason.Success ? end.ErrorMessage : $"制程已中止（{reason}）。"),
            EndResult = end,
            Failure = failed?.Command,
        };
    }

    public ProcessStatus GetStatus(string chamberKey)
    {
        lock (_gate) return _active.TryGetValue(chamberKey, out var run) ? run.Status : ProcessStatus.Idle;
    }

    public ProcessExecution? GetExecution(string chamberKey)
    {
        lock (_gate) return _last.GetValueOrDefault(chamberKey);
    }

    /// <summary>The run holds before its next step until it is aborted.</summary>
    public Task<bool> PauseAsync(string chamberKey, CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (!_active.TryGetValue(chamberKey, out var run)) return Task.FromResult(false);
            run.PauseRequested = true;
            return Task.FromResult(true);
        }
    }

    public Task<bool> AbortAsync(string chamberKey, ProcessEndReason reason, CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (!_active.TryGetValue(chamberKey, out var run)) return Task.FromResult(false);
            (run.AbortReason, run.Status) = (reason, ProcessStatus.Aborting);
            run.Cts.Cancel();
            return Task.FromResult(true);
        }
    }
}
