// A stand-in for QuickBooks' request processor, for machines that have no QuickBooks and no COM.
// It is not QuickBooks: it keeps no company data. It opens sessions on company files that exist and
// answers each message of a qbXML request with a status of OK, so the bridge can be run and tested.
// Built beside QbBridge.exe, it is what CreateObject makes there under Mono.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace QBXMLRP2
{
    [ProgId("QBXMLRP2.RequestProcessor")]
    public class RequestProcessor
    {
        // The stand-in's own error codes, one for each kind of failure it reports.
        const int NotConnected = unchecked((int)0x80040001);
        const int NoSuchFile = unchecked((int)0x80040002);
        const int NoSuchTicket = unchecked((int)0x80040003);
        const int NotXml = unchecked((int)0x80040004);

        bool connected;
        // The company file of each open session, by its ticket.
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        public void OpenConnection2(string appID, string appName, int connType) { connected = true; }

        public void CloseConnection() { connected = false; }

        public string BeginSession(string companyFile, int fileMode)
        {
            if (!connected) throw new COMException("No connection is open.", NotConnected);
            // An empty name asks for the company file already open in QuickBooks, and here there
            // is none.
            if (companyFile == "")
                throw new COMException("No company file is open in QuickBooks.", NoSuchFile);
            if (!File.Exists(companyFile))
                throw new COMException("The company file does not exist: " + companyFile, NoSuchFile);
            string ticket = Guid.NewGuid().ToString();
            sessions[ticket] = companyFile;
            return ticket;
        }

        public string GetCurrentCompanyFileName(string ticket) { return FileOf(ticket); }

        // Answers each message of the request whose name ends in Rq with the message of the same
        // name ending in Rs, carrying its requestID and a status of OK.
        public string ProcessRequest(string ticket, string qbxml)
        {
            FileOf(ticket);
            var request = new XmlDocument();
            try { request.LoadXml(qbxml); }
            catch (XmlException e) { throw new COMException("The request is not XML: " + e.Message, NotXml); }

            var reply = new XmlDocument();
            reply.AppendChild(reply.CreateXmlDeclaration("1.0", null, null));
            var messages = reply.AppendChild(reply.CreateElement("QBXML"))
                                .AppendChild(reply.CreateElement("QBXMLMsgsRs"));
            foreach (XmlElement message in request.SelectNodes("/QBXML/QBXMLMsgsRq/*"))
            {
                if (!message.Name.EndsWith("Rq")) continue;
                var answer = reply.CreateElement(message.Name.Substring(0, message.Name.Length - 2) + "Rs");
                if (message.HasAttribute("requestID"))
                    answer.SetAttribute("requestID", message.GetAttribute("requestID"));
                answer.SetAttribute("statusCode", "0");
                answer.SetAttribute("statusSeverity", "Info");
                answer.SetAttribute("statusMessage", "Status OK");
                messages.AppendChild(answer);
            }
            return reply.OuterXml;
        }

        public void EndSession(string ticket)
        {
            FileOf(ticket);
            sessions.Remove(ticket);
        }

        string FileOf(string ticket)
        {
            string companyFile;
            if (ticket == null || !sessions.TryGetValue(ticket, out companyFile))
                throw new COMException("No session has this ticket.", NoSuchTicket);
            return companyFile;
        }
    }
}
