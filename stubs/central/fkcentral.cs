// Stand-in for the central policy server: the FKCentral.asmx SOAP web service that EvviRix.FKCentral.FKCentral
// calls (a Windows server product with its own SQL database, not part of this repository). It answers the eight
// calls of the proxy on http://localhost:<port>/, SOAP 1.1 or 1.2, from what it is given in its folder:
//   policies.xml   the <policies> document GetPolicies serves; its <configuration> element answers the health and
//                  status reports, LastPolicyChangeUtc and the agent version of RequestAgentUpdate
//   agent.xml      (optional) the <agent> element RequestAgentUpdate serves instead
//   received/      each health and status report it is sent, one file each
// Copy tokens: at most -tokens N holders at once (default 1), each for -seconds S (default 600), and only inside
// -window HHMM-HHMM when given. Licence activation always refuses.
//   mono fkcentral.exe <port> <folder> [-tokens N] [-seconds S] [-window HHMM-HHMM]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

class FKCentralServer
{
  const string NAMESPACE = "http://schemas.vault-agent.example/fkcentral";
  const string SOAP12 = "http://www.w3.org/2003/05/soap-envelope";

  static string gsDir;
  static int giTokens = 1, giSeconds = 600, giWindowFrom = -1, giWindowTo = -1, giReceived;
  static Dictionary<string, DateTime> gaHolders = new Dictionary<string, DateTime>();

  static int Main(string[] asArgs)
  {
    if (asArgs.Length < 2)
    {
      Console.Error.WriteLine("usage: fkcentral.exe <port> <folder> [-tokens N] [-seconds S] [-window HHMM-HHMM]");
      return 2;
    }
    gsDir = asArgs[1];
    for (int i = 2; i + 1 < asArgs.Length; i += 2)
    {
      if (asArgs[i] == "-tokens") giTokens = int.Parse(asArgs[i + 1]);
      else if (asArgs[i] == "-seconds") giSeconds = int.Parse(asArgs[i + 1]);
      else if (asArgs[i] == "-window")
      {
        giWindowFrom = int.Parse(asArgs[i + 1].Substring(0, 4));
        giWindowTo = int.Parse(asArgs[i + 1].Substring(5, 4));
      }
    }
    HttpListener xListener = new HttpListener();
    xListener.Prefixes.Add("http://localhost:" + asArgs[0] + "/");
    xListener.Start();
    Console.WriteLine("fkcentral listening on port " + asArgs[0]);
    while (true)
    {
      HttpListenerContext xContext = xListener.GetContext();
      try
      {
        Answer(xContext);
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine(ex.ToString());
      }
      xContext.Response.Close();
    }
  }

  static void Answer(HttpListenerContext xContext)
  {
    XmlDocument xRequest = new XmlDocument();
    xRequest.Load(xContext.Request.InputStream);
    string sEnvelope = xRequest.DocumentElement.NamespaceURI;
    XmlElement xCall = null;
    foreach (XmlNode xNode in xRequest.DocumentElement.ChildNodes)
      if (xNode.LocalName == "Body")
        xCall = FirstElement(xNode);
    Console.WriteLine("call " + xCall.LocalName);

    StringBuilder sbResult = new StringBuilder();
    string sFault = null;
    try
    {
      switch (xCall.LocalName)
      {
        case "ActivateLicense":
          sFault = "Licence activation refused: this stand-in policy server activates no licence.";
          break;
        case "GetPolicies":
          sbResult.Append("<GetPoliciesResult>").Append(Plain(Policies())).Append("</GetPoliciesResult>");
          break;
        case "GetLastPolicyChangeUtc":
          sbResult.Append("<GetLastPolicyChangeUtcResult>")
            .Append(XmlConvert.ToString(LastPolicyChangeUtc(), XmlDateTimeSerializationMode.Utc))
            .Append("</GetLastPolicyChangeUtcResult>");
          break;
        case "RequestAgentUpdate":
          sbResult.Append("<RequestAgentUpdateResult>0</RequestAgentUpdateResult><xAgent>").Append(Agent())
            .Append("</xAgent>");
          break;
        case "LogClientHealth":
        case "LogBackupLocationStatus":
          Receive(FirstElement(FirstElement(xCall)));
          sbResult.Append("<" + xCall.LocalName + "Result>").Append(Plain(Configuration()))
            .Append("</" + xCall.LocalName + "Result>");
          break;
        case "RequestCopy":
          int iSecsValid;
          int iRetry = RequestCopy(Holder(xCall), out iSecsValid);
          sbResult.Append("<RequestCopyResult>" + iRetry + "</RequestCopyResult><iSecsValid>" + iSecsValid
            + "</iSecsValid>");
          break;
        case "FinishedCopy":
          lock (gaHolders)
            gaHolders.Remove(Holder(xCall));
          break;
        default:
          sFault = "Unknown call " + xCall.LocalName;
          break;
      }
    }
    catch (Exception ex)
    {
      sFault = ex.Message;
    }

    string sBody;
    if (sFault != null)
    {
      xContext.Response.StatusCode = 500;
      sFault = System.Security.SecurityElement.Escape(sFault);
      sBody = sEnvelope == SOAP12
        ? "<soap:Fault><soap:Code><soap:Value>soap:Receiver</soap:Value></soap:Code><soap:Reason>"
          + "<soap:Text xml:lang=\"en\">" + sFault + "</soap:Text></soap:Reason></soap:Fault>"
        : "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + sFault + "</faultstring><detail /></soap:Fault>";
    }
    else
    {
      sBody = "<" + xCall.LocalName + "Response xmlns=\"" + NAMESPACE + "\">" + sbResult + "</" + xCall.LocalName
        + "Response>";
    }
    byte[] abReply = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\""
      + sEnvelope + "\"><soap:Body>" + sBody + "</soap:Body></soap:Envelope>");
    xContext.Response.ContentType = (sEnvelope == SOAP12 ? "application/soap+xml" : "text/xml") + "; charset=utf-8";
    xContext.Response.OutputStream.Write(abReply, 0, abReply.Length);
  }

  static XmlElement FirstElement(XmlNode xParent)
  {
    foreach (XmlNode xNode in xParent.ChildNodes)
      if (xNode is XmlElement)
        return (XmlElement)xNode;
    return null;
  }

  // An element of no namespace, written inside the reply's own namespace.
  static string Plain(XmlElement xElement)
  {
    xElement.SetAttribute("xmlns", "");
    return xElement.OuterXml;
  }

  static XmlElement Policies()
  {
    XmlDocument xPolicies = new XmlDocument();
    xPolicies.Load(Path.Combine(gsDir, "policies.xml"));
    return xPolicies.DocumentElement;
  }

  static XmlElement Configuration()
  {
    return (XmlElement)Policies().SelectSingleNode("configuration");
  }

  static DateTime LastPolicyChangeUtc()
  {
    XmlElement xConfiguration = Configuration();
    if (xConfiguration.HasAttribute("lastpolicychangeutc"))
      return XmlConvert.ToDateTime(xConfiguration.GetAttribute("lastpolicychangeutc"),
        XmlDateTimeSerializationMode.Utc);
    return XmlConvert.ToDateTime(xConfiguration.GetAttribute("lastpolicychange"), XmlDateTimeSerializationMode.Utc);
  }

  static string Agent()
  {
    string sAgentFile = Path.Combine(gsDir, "agent.xml");
    if (File.Exists(sAgentFile))
    {
      XmlDocument xAgent = new XmlDocument();
      xAgent.Load(sAgentFile);
      return Plain(xAgent.DocumentElement);
    }
    return "<agent xmlns=\"\" version=\"" + Configuration().GetAttribute("agentversion") + "\" url=\"\" />";
  }

  static void Receive(XmlElement xReport)
  {
    string sReceived = Path.Combine(gsDir, "received");
    Directory.CreateDirectory(sReceived);
    lock (gaHolders)
      giReceived++;
    File.WriteAllText(Path.Combine(sReceived, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + giReceived + "-"
      + xReport.LocalName + ".xml"), xReport.OuterXml);
  }

  static string Holder(XmlElement xCall)
  {
    string sHolder = "";
    foreach (XmlNode xNode in xCall.ChildNodes)
      if (xNode.LocalName == "sMachine" || xNode.LocalName == "sName" || xNode.LocalName == "sProcess")
        sHolder += xNode.InnerText + "|";
    return sHolder;
  }

  // 0 and the seconds the token holds; else the seconds until a token frees, or -1 outside the copy window.
  static int RequestCopy(string sHolder, out int iSecsValid)
  {
    iSecsValid = 0;
    DateTime dNow = DateTime.Now;
    int iNow = dNow.Hour * 100 + dNow.Minute;
    if (giWindowFrom >= 0 && (giWindowFrom <= giWindowTo
        ? iNow < giWindowFrom || iNow >= giWindowTo : iNow < giWindowFrom && iNow >= giWindowTo))
      return -1;
    lock (gaHolders)
    {
      DateTime dFirstFree = DateTime.MaxValue;
      foreach (string sKey in new List<string>(gaHolders.Keys))
      {
        if (gaHolders[sKey] <= dNow)
          gaHolders.Remove(sKey);
        else if (gaHolders[sKey] < dFirstFree)
          dFirstFree = gaHolders[sKey];
      }
      if (!gaHolders.ContainsKey(sHolder) && gaHolders.Count >= giTokens)
        return Math.Max(1, (int)Math.Ceiling((dFirstFree - dNow).TotalSeconds));
      gaHolders[sHolder] = dNow.AddSeconds(giSeconds);
      iSecsValid = giSeconds;
      return 0;
    }
  }
}
