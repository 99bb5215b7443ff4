/*
 * Drives the run, pause, abort and status flow nodes against a loaded host, with data passed
 * through FlowContext. The production start travels in Production, and results come back as
 * context variables, port names and reason codes. RunProcessNode needs a frozen start bound to
 * this driver. The pause and abort nodes act on the run that RunProcessNode began for the same
 * chamber, so they must come after it.
 */
using Plugin.Process.VacPlasma.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Host;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using Xunit;
using K = Plugin.Process.VacPlasma.Recipe.VacPlasmaRecipeFieldKeys;

namespace Plugin.Process.VacPlasma.Tests;

public class FlowNodeTests
{
    [Fact]
    public async Task RunProcessNode_runs_the_start_and_writes_its_result_and_StatusNode_writes_the_status()
    {
        var host = TestHost.Load();
        // Two steps, a pump down to 10 Pa and then a vent at 500. The run succeeds and leaves
        // ProcessResult_Success plus a double ProcessResult_Duration in the variables.
        var context = new FlowContext { Production = new ProductionContext(TestHost.Start(
            TestHost.Step((K.TargetPressure, 10)), TestHost.Step((K.VentFlow, 500)))) };
        var run = await host.Resolve<RunProcessNode>().ExecuteAsync(context);
        Assert.True(run.Success, run.ErrorMessage);
        Assert.Equal("Out", run.NextPortName);
        Assert.Equal(true, context.Variables["ProcessResult_Success"]);
        Assert.IsType<double>(context.Variables["ProcessResult_Duration"]);

        var status = host.Resolve<StatusNode>();
        // StatusVariable sets the variable names: the status goes to S and the details to
        // S_RecipeName, S_StepIndex and S_CycleCount.
        status.StatusVariable = new ResourceValue("S");
        // After the finished run the status reads Idle, with recipe test, step index 1 and cycle
        // count 1.
        Assert.True((await status.ExecuteAsync(context)).Success);
        Assert.Equal(("Idle", "test", 1, 1), (context.Variables["S"], context.Variables["S_RecipeName"], context.Variables["S_StepIndex"], context.Variables["S_CycleCount"]));
        var byVariable = new FlowContext();
        // With no Production, the node takes the chamber from the ChamberKey variable after
        // trimming it, so " PC1 " still finds PC1.
        byVariable.SetVariable("ChamberKey", " PC1 ");
        Assert.True((await status.ExecuteAsync(byVariable)).Success);
        Assert.Equal("test", byVariable.Variables["S_RecipeName"]);

        // The chamber has no N2 line, so the N2 setpoint fails the step. The run leaves by the
        // Fail port with ProcessStepException and records the error text.
        context = new FlowContext { Production = new ProductionContext(TestHost.Start(
            TestHost.Step((K.GasFlow("Ar"), 100), (K.GasFlow("N2"), 50)))) };
        var failed = await host.Resolve<RunProcessNode>().ExecuteAsync(context);
        Assert.Equal(("Fail", "ProcessStepException"), (failed.NextPortName, failed.ReasonCode));
        Assert.Equal(false, context.Variables["ProcessResult_Success"]);
        Assert.Contains("没有对应实际设备的气路设定", (string)context.Variables["ProcessResult_Error"]!);
    }

    [Fact]
    public async Task Pause_holds_a_running_process_before_its_next_step_and_abort_ends_it()
    {
        var host = TestHost.Load();
        var process = host.Resolve<IProcessSystem>();
        var context = new FlowContext { Production = new ProductionContext(TestHost.Start(
            TestHost.Step((K.StepDurationSeconds, 0.5)), TestHost.Step((K.Name, "second"), (K.StepDurationSeconds, 0.5)))) };
        // Started without awaiting so the pause can land while the first 0.5 s step is still
        // running. The log line for the Hold sequence shows that step has begun.
        var running = host.Resolve<RunProcessNode>().ExecuteAsync(context);
        TestHost.WaitFor(() => host.Log.Entries.Any(entry => entry.Message.Contains("动作序列: Hold")));

        Assert.True((await host.Resolve<PauseNode>().ExecuteAsync(context)).Success);
        // The pause takes effect before the next step, so the status turns Paused with
        // CurrentStepIndex 1 and the second step not yet run.
        TestHost.WaitFor(() => process.GetStatus("PC1") == ProcessStatus.Paused);
        Assert.Equal(1, process.GetExecution("PC1")!.CurrentStepIndex);
        // Aborting the paused run ends it by the Fail port, and the log records reason=Aborted.
        // The step named second never appears in the log.
        Assert.True((await host.Resolve<AbortNode>().ExecuteAsync(context)).Success);

        var run = await running;
        Assert.Equal("Fail", run.NextPortName);
        Assert.Contains("中止", (string)context.Variables["ProcessResult_Error"]!);
        Assert.Contains(host.Log.Entries, entry => entry.Message.Contains("reason=Aborted"));
        Assert.DoesNotContain(host.Log.Entries, entry => entry.Message.Contains("步骤 second"));
        // A second abort, with no run left for the chamber, returns the abort-failed message.
        Assert.Equal("中止失败", (await host.Resolve<AbortNode>().ExecuteAsync(context)).ErrorMessage);
    }

    [Fact]
    public async Task Nodes_need_a_chamber_key_and_a_frozen_start_of_this_driver()
    {
        var host = TestHost.Load();
        var empty = new FlowContext();
        // An empty context has neither a ChamberKey nor a Production, so each node fails with its
        // own message.
        Assert.Contains("未指定腔体", (await host.Resolve<StatusNode>().ExecuteAsync(empty)).ErrorMessage);
        Assert.Contains("没有本次生产的冻结启动信息", (await host.Resolve<RunProcessNode>().ExecuteAsync(empty)).ErrorMessage);

        var start = TestHost.Start(TestHost.Step((K.StepDurationSeconds, 1)));
        // The same start with only the binding's DriverName swapped by a with expression. The run
        // node refuses it, and the chamber stays Idle, which shows nothing was started.
        var other = new FlowContext { Production = new ProductionContext(start with { Binding = start.Binding with { DriverName = "Other" } }) };
        Assert.Contains("不是真空等离子工艺", (await host.Resolve<RunProcessNode>().ExecuteAsync(other)).ErrorMessage);
        Assert.Equal(ProcessStatus.Idle, host.Resolve<IProcessSystem>().GetStatus("PC1"));
    }
}
