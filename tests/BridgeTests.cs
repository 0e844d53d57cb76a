using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// Each test starts the built bridge under mono, as the README starts it, writes its request lines,
// closes standard input, and reads every answer line.
public class BridgeTests
{
    static readonly string Exe = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "out", "QbBridge.exe"));

    static List<JsonElement> Run(out string log, params string[] lines)
    {
        var start = new ProcessStartInfo("mono", Exe)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var bridge = Process.Start(start))
        {
            foreach (var line in lines) bridge.StandardInput.WriteLine(line);
            bridge.StandardInput.Close();
            var errors = bridge.StandardError.ReadToEndAsync();
            var answers = bridge.StandardOutput.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => JsonDocument.Parse(a).RootElement).ToList();
            bridge.WaitForExit();
            log = errors.Result;
            Assert.Equal(0, bridge.ExitCode);
            return answers;
        }
    }

    static void AssertRefused(JsonElement answer, string message)
    {
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.True(answer.GetProperty("notSent").GetBoolean());
        Assert.Equal(message, answer.GetProperty("message").GetString());
    }

    [Fact]
    public void LineProtocolAnswersEachObjectWithItsIdAndRefusesUnknownOps()
    {
        string log;
        var answers = Run(out log,
            "{\"id\":1,\"op\":\"nope\"}", "", "   ", "not json", "{\"op\":\"x\"}", "{\"id\":\"a\"}");

        Assert.Equal(3, answers.Count);
        AssertRefused(answers[0], "No such request: nope");
        Assert.Equal(1, answers[0].GetProperty("id").GetInt32());
        AssertRefused(answers[1], "No such request: x");
        Assert.Equal(JsonValueKind.Null, answers[1].GetProperty("id").ValueKind);
        AssertRefused(answers[2], "No such request: (none)");
        Assert.Equal("a", answers[2].GetProperty("id").GetString());
        Assert.Contains("could not read a request", log);
    }
}
