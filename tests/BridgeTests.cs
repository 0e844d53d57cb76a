using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

// Each test starts the built bridge under mono, as the README starts it, with the stand-in for
// QuickBooks beside it, writes its request lines, closes standard input, and reads every answer.
public class BridgeTests
{
    /// <summary>
    /// Climbs four folders from the test output folder to reach out/QbBridge.exe, so the bridge
    /// must already be built there.
    /// </summary>
    static readonly string Exe = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "out", "QbBridge.exe"));
    // A company file that exists, for the stand-in to open.
    static readonly string Books = CompanyFile();

    string log;                              // what the bridge wrote to standard error

    static string CompanyFile()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Books.qbw");
        File.WriteAllText(path, "");
        return path;
    }

    List<JsonElement> Run(params string[] lines)
    {
        var start = new ProcessStartInfo("mono", Exe)
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var bridge = Process.Start(start))
        {
            foreach (var line in lines) bridge.StandardInput.WriteLine(line);
            bridge.StandardInput.Close();
            // Standard error is read in the background while standard output is read to its end,
            // so neither pipe can fill and block the bridge.
            var errors = bridge.StandardError.ReadToEndAsync();
            // A line of output that is not JSON throws here and fails the test.
            var answers = bridge.StandardOutput.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => JsonDocument.Parse(a).RootElement).ToList();
            bridge.WaitForExit();
            log = errors.Result;
            Assert.Equal(0, bridge.ExitCode);
            return answers;
        }
    }

    static string Open(string companyFile)
    {
        // Serializing the path quotes it and escapes any backslashes or quotes it contains.
        return "{\"id\":1,\"op\":\"open\",\"companyFile\":" + JsonSerializer.Serialize(companyFile) + "}";
    }

    static void AssertRefused(JsonElement answer, string message)
    {
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.True(answer.GetProperty("notSent").GetBoolean());
        Assert.Equal(message, answer.GetProperty("message").GetString());
    }

    // A failure inside QuickBooks carries its code, and was not refused here.
    static void AssertFailed(JsonElement answer)
    {
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Number, answer.GetProperty("code").ValueKind);
        Assert.False(answer.TryGetProperty("notSent", out _));
    }

    [Fact]
    public void LineProtocolAnswersEachObjectWithItsIdAndRefusesUnknownOps()
    {
        // Six lines give three answers: empty, blank and unparsable lines get none, and the
        // unparsable one is only logged. A missing id comes back as null, and a missing op is
        // named (none).
        var answers = Run("{\"id\":1,\"op\":\"nope\"}", "", "   ", "not json", "{\"op\":\"x\"}", "{\"id\":\"a\"}");

        Assert.Equal(3, answers.Count);
        AssertRefused(answers[0], "No such request: nope");
        Assert.Equal(1, answers[0].GetProperty("id").GetInt32());
        AssertRefused(answers[1], "No such request: x");
        Assert.Equal(JsonValueKind.Null, answers[1].GetProperty("id").ValueKind);
        AssertRefused(answers[2], "No such request: (none)");
        Assert.Equal("a", answers[2].GetProperty("id").GetString());
        Assert.Contains("could not read a request", log);
    }

    [Fact]
    public void OpenAnswersTheCompanyFileAndLeavesNothingOpenWhenItFails()
    {
        // After the failed open the request is refused, which shows the failure left no session;
        // the second successful open is refused because one is already open.
        var answers = Run(Open(Books + ".missing"), "{\"id\":2,\"op\":\"request\",\"qbxml\":\"<QBXML/>\"}",
            Open(Books), Open(Books));

        AssertFailed(answers[0]);
        AssertRefused(answers[1], "No session is open.");
        Assert.True(answers[2].GetProperty("ok").GetBoolean());
        Assert.Equal(Books, answers[2].GetProperty("companyFile").GetString());
        AssertRefused(answers[3], "A session is already open.");
    }

    [Fact]
    public void RequestAnswersWhatQuickBooksSaidAndRefusesOneWithoutQbxml()
    {
        string qbxml = "<?xml version=\"1.0\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\">"
            + "<CustomerQueryRq requestID=\"7\"/><ItemQueryRq requestID=\"8\"/></QBXMLMsgsRq></QBXML>";
        var answers = Run(Open(Books), "{\"id\":2,\"op\":\"request\",\"qbxml\":" + JsonSerializer.Serialize(qbxml) + "}",
            "{\"id\":3,\"op\":\"request\"}", "{\"id\":4,\"op\":\"request\",\"qbxml\":\"not xml\"}");

        Assert.True(answers[1].GetProperty("ok").GetBoolean());
        string reply = answers[1].GetProperty("qbxml").GetString();
        Assert.Contains("<CustomerQueryRs requestID=\"7\" statusCode=\"0\"", reply);
        Assert.Contains("<ItemQueryRs requestID=\"8\" statusCode=\"0\"", reply);
        AssertRefused(answers[2], "The request has no qbxml.");
        AssertFailed(answers[3]);
    }

    [Fact]
    public void CloseEndsTheSession()
    {
        var answers = Run(Open(Books), "{\"id\":2,\"op\":\"close\"}",
            "{\"id\":3,\"op\":\"request\",\"qbxml\":\"<QBXML/>\"}", "{\"id\":4,\"op\":\"close\"}");

        Assert.True(answers[1].GetProperty("ok").GetBoolean());
        Assert.Equal(2, answers[1].GetProperty("id").GetInt32());
        AssertRefused(answers[2], "No session is open.");
        // Once the session has ended, a second close is refused like any other request.
        AssertRefused(answers[3], "No session is open.");
    }
}
