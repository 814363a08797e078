using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace EvviRix.FKCentral
{
  /// <summary>
  /// SOAP client proxy of the central policy server (FKCentral.asmx). Callers set Url; a new proxy
  /// starts at Branding.WebServiceURL, which the registry Parameters can override.
  /// </summary>
  [WebServiceBinding(Name = "FKCentralSoap", Namespace = FKCentral.NAMESPACE)]
  public class FKCentral : SoapHttpClientProtocol
  {
    public const string NAMESPACE = "http://schemas.vault-agent.example/fkcentral";

    public FKCentral()
    {
      // Mono refuses an empty Url, which a build without the setting has.
      string sUrl = Branding.WebServiceURL;
      if (sUrl.Length > 0)
        this.Url = sUrl;
    }

    /// <summary>
    /// Returns the activation key for the machine key; the server may rewrite the licence key and
    /// the policy server key.
    /// </summary>
    [SoapDocumentMethod(NAMESPACE + "/ActivateLicense", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE,
      Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public string ActivateLicense(string sMacKey, ref string sLicKey, ref string sFKEAKey, string sUserName,
      string sMachine, string sClientVersion)
    {
      object[] aoResults = this.Invoke("ActivateLicense",
        new object[] { sMacKey, sLicKey, sFKEAKey, sUserName, sMachine, sClientVersion });
      sLicKey = (string)aoResults[1];
      sFKEAKey = (string)aoResults[2];
      return (string)aoResults[0];
    }

    /// <summary>The &lt;policies&gt; element for this machine.</summary>
    [SoapDocumentMethod(NAMESPACE + "/GetPolicies", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE,
      Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public XmlNode GetPolicies(string sMachine, string sClientVersion)
    {
      return (XmlNode)this.Invoke("GetPolicies", new object[] { sMachine, sClientVersion })[0];
    }

    /// <summary>When the server's policies last changed (UTC).</summary>
    public DateTime LastPolicyChangeUtc
    {
      get { return GetLastPolicyChangeUtc(); }
    }

    [SoapDocumentMethod(NAMESPACE + "/GetLastPolicyChangeUtc", RequestNamespace = NAMESPACE,
      ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public DateTime GetLastPolicyChangeUtc()
    {
      return ((DateTime)this.Invoke("GetLastPolicyChangeUtc", new object[0])[0]).ToUniversalTime();
    }

    /// <summary>
    /// Returns the seconds to wait before asking again (0: xAgent holds the &lt;agent&gt; element).
    /// </summary>
    [SoapDocumentMethod(NAMESPACE + "/RequestAgentUpdate", RequestNamespace = NAMESPACE,
      ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public int RequestAgentUpdate(string sMachine, string sVersionAndBrand, ref XmlNode xAgent)
    {
      object[] aoResults = this.Invoke("RequestAgentUpdate", new object[] { sMachine, sVersionAndBrand, xAgent });
      xAgent = (XmlNode)aoResults[1];
      return (int)aoResults[0];
    }

    /// <summary>Sends a &lt;clienthealth&gt; report; returns the server's &lt;configuration&gt;.</summary>
    [SoapDocumentMethod(NAMESPACE + "/LogClientHealth", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE,
      Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public XmlNode LogClientHealth(XmlNode xHealth)
    {
      return (XmlNode)this.Invoke("LogClientHealth", new object[] { xHealth })[0];
    }

    /// <summary>Sends a &lt;backuplocationstatus&gt; report; returns the server's &lt;configuration&gt;.</summary>
    [SoapDocumentMethod(NAMESPACE + "/LogBackupLocationStatus", RequestNamespace = NAMESPACE,
      ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public XmlNode LogBackupLocationStatus(XmlNode xStatus)
    {
      return (XmlNode)this.Invoke("LogBackupLocationStatus", new object[] { xStatus })[0];
    }

    /// <summary>
    /// Asks for a copy token: below 0 outside the copy window, above 0 the seconds to wait, 0 granted
    /// for iSecsValid seconds.
    /// </summary>
    [SoapDocumentMethod(NAMESPACE + "/RequestCopy", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE,
      Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public int RequestCopy(string sMachine, string sClientVersion, string sName, string sProcess, ref int iSecsValid)
    {
      object[] aoResults = this.Invoke("RequestCopy",
        new object[] { sMachine, sClientVersion, sName, sProcess, iSecsValid });
      iSecsValid = (int)aoResults[1];
      return (int)aoResults[0];
    }

    /// <summary>Gives back the copy token held for sName and sProcess.</summary>
    [SoapDocumentMethod(NAMESPACE + "/FinishedCopy", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE,
      Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public void FinishedCopy(string sMachine, string sClientVersion, string sName, string sProcess)
    {
      this.Invoke("FinishedCopy", new object[] { sMachine, sClientVersion, sName, sProcess });
    }
  }
}
