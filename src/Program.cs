using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;

// The QuickBooks bridge. A small program that opens a connection to
// QuickBooks on this computer, passes on the requests it is sent, and
// reports back what QuickBooks said.
//
// It talks over its own standard input and output. Each request is one
// line holding one JSON object, and each answer is one line in return,
// carrying the request's identifier, so a program that forgets to wait
// still cannot be answered by the wrong one.
//
//   { "id": ..., "op": "open",    "companyFile": "C:\\...\\Books.qbw" }
//   { "id": ..., "op": "request", "qbxml": "<?xml ..." }
//   { "id": ..., "op": "close" }
//
// Opening puts a QuickBooks window on screen and asks QuickBooks
// whether this program may use the company file, which is for a person
// to answer.
//
// QuickBooks must be installed on this computer.
static class Program
{
    const string AppName = "Zensalio";
    const int LocalQbd = 1;                  // localQBD
    const int FileModeDoNotCare = 2;         // the supplied file is used, and may be opened
    /// <summary>
    /// Lifts the serializer's length limit so large qbxml requests and replies are not rejected.
    /// </summary>
    static readonly JavaScriptSerializer Json =
        new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static dynamic processor;                // the request processor
    static string ticket;                    // the session ticket, open while non-null

    /// <summary>
    /// The request processor is a COM object created and used only on this thread, which is marked
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main()
    {
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // No byte order mark is written, so the first answer line parses as plain JSON. AutoFlush
        // sends each answer as soon as it is written, so a caller waiting on a line is not left
        // blocked by buffering.
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
                         { AutoFlush = true, NewLine = "\n" };
        var log = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false))
                      { AutoFlush = true };
        // Log writes through this writer, so log lines go to standard error and never mix with
        // answers on standard output.
        Console.SetError(log);

        try
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Blank lines are skipped and get no answer.
                if (line.Trim().Length == 0) continue;

                Dictionary<string, object> request = null;
                try { request = Json.Deserialize<Dictionary<string, object>>(line); }
                catch (Exception e) { Log("could not read a request: " + e.Message); }
                // A line that is not JSON, or is JSON null, gets no answer at all, because there
                // is no id to answer it with.
                if (request == null) continue;

                object id;
                request.TryGetValue("id", out id);

                Dictionary<string, object> answer;
                try
                {
                    answer = Handle(request);
                }
                catch (Exception e)
                {
                    answer = FailedWith(e);
                }

                // The id is added after handling, so failures and refusals carry it too; a request
                // without an id is answered with a null id.
                answer["id"] = id;
                try { output.WriteLine(Json.Serialize(answer)); }
                catch (Exception e) { Log("could not answer: " + e.Message); break; }
            }
        }
        finally { EndSession(); }
        return 0;
    }

    // The library reports trouble as a COMException. A failure that
    // reaches us wrapped inside a TargetInvocationException is unwrapped
    // so the message still says what went wrong.
    static Dictionary<string, object> FailedWith(Exception error)
    {
        Exception found = error is TargetInvocationException && error.InnerException != null
            ? error.InnerException : error;
        var com = found as COMException;
        return com != null
            ? Failed(com.ErrorCode, com.Message)
            : Failed(null, found.Message);
    }

    static Dictionary<string, object> Handle(Dictionary<string, object> request)
    {
        string op = Text(request, "op");

        if (op == "open")
        {
            // Only one session at a time; a second open is refused without touching QuickBooks.
            if (ticket != null) return Refused("A session is already open.");
            // A missing company file is passed as an empty string.
            Open(Text(request, "companyFile") ?? "");
            try
            {
                var reply = Ok();
                reply["companyFile"] = (string)processor.GetCurrentCompanyFileName(ticket);
                return reply;
            }
            catch { EndSession(); throw; }
        }

        if (op == "request")
        {
            if (ticket == null) return Refused("No session is open.");
            string qbxml = Text(request, "qbxml");
            if (qbxml == null) return Refused("The request has no qbxml.");

            var reply = Ok();
            reply["qbxml"] = (string)processor.ProcessRequest(ticket, qbxml);
            return reply;
        }

        if (op == "close")
        {
            if (ticket == null) return Refused("No session is open.");
            EndSession();
            return Ok();
        }

        return Refused("No such request: " + (op ?? "(none)"));
    }

    // Opens the connection, names the tool, and begins a session on the
    // company file.
    static void Open(string companyFile)
    {
        processor = Interaction.CreateObject("QBXMLRP2.RequestProcessor");
        try
        {
            processor.OpenConnection2("", AppName, LocalQbd);
            ticket = (string)processor.BeginSession(companyFile, FileModeDoNotCare);
        }
        catch { EndSession(); throw; }
    }

    // Ends the session if one is open and closes the connection.
    // Safe to call whatever state the session is in.
    static void EndSession()
    {
        if (processor == null) return;
        try
        {
            if (ticket != null)
            {
                try { processor.EndSession(ticket); }
                catch (Exception e) { Log("could not end the session: " + e.Message); }
            }
            try { processor.CloseConnection(); }
            catch (Exception e) { Log("could not close the connection: " + e.Message); }
            // Let go of the library so that the next request finds it
            // with no window of its making still in it.
            try { Marshal.FinalReleaseComObject(processor); }
            catch (Exception e) { Log("could not let go of QuickBooks: " + e.Message); }
        }
        finally { processor = null; ticket = null; }
    }

    static Dictionary<string, object> Ok()
    {
        var reply = new Dictionary<string, object>();
        reply["ok"] = true;
        return reply;
    }

    static Dictionary<string, object> Failed(int? code, string message)
    {
        var reply = new Dictionary<string, object>();
        reply["ok"] = false;
        reply["code"] = code;
        reply["message"] = message;
        return reply;
    }

    static Dictionary<string, object> Refused(string message)
    {
        var reply = Failed(null, message);
        // Marks refusals decided here, before anything was sent to QuickBooks.
        reply["notSent"] = true;
        return reply;
    }

    static string Text(Dictionary<string, object> request, string key)
    {
        object value;
        // A value that is not a string counts as missing.
        return request.TryGetValue(key, out value) ? value as string : null;
    }

    static void Log(string message) { Console.Error.WriteLine("qb-bridge: " + message); }
}
