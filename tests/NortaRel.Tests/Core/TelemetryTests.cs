using NortaRel.Core;

namespace NortaRel.Tests.Core;

/// <summary>The detailed-telemetry switch is process-wide, so these run apart from the parallel tests.</summary>
[Collection(ProcessWideState.Name)]
public class TelemetryTests
{
    [Fact]
    public void QualityTelemetryWritesOneTokenisedLineOnlyWhenEnabled()
    {
        // A fresh session id lets the test pick its own line out of a shared log file.
        var session = Guid.NewGuid().ToString("N");
        var telemetry = new SessionQualityTelemetry("viewer side", session);
        // This runs while detailed telemetry is off, so it must leave no line.
        telemetry.Event("ignored");
        using (RuntimeDiagnostics.PushDetailedTelemetryForTests(true))
            telemetry.Event("frame drop", " bytes=12 ");
        Assert.True(LogHelper.Flush());
        var lines = File.ReadAllLines(LogHelper.GetPath("session-quality.log")).Where(l => l.Contains(session)).ToArray();
        var line = Assert.Single(lines);
        Assert.Contains($"role=viewer_side session={session} elapsed_ms=", line);
        Assert.EndsWith("event=frame_drop bytes=12", line);
    }

    [Fact]
    public void AnomalyTriggerIsHeldOffPerSessionDuringTheCooldown()
    {
        var session = Guid.NewGuid().ToString("N");
        // The first trigger returns a 12-character id. A repeat for the same session within the
        // cooldown returns "", while another session is not held off.
        Assert.Equal(12, AnomalyTelemetryRecorder.Trigger("video stall", "x", session).Length);
        Assert.Equal("", AnomalyTelemetryRecorder.Trigger("video stall", "y", session));
        Assert.NotEqual("", AnomalyTelemetryRecorder.Trigger("video stall", "z", session + "2"));
    }
}
