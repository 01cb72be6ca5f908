// Client of the MainServices.asmx web service (SOAP 1.1), written in the form of a generated web reference,
// with the method that PulseConsole calls.
namespace PulseConsole.MainPulseWebservices
{
    [global::System.Web.Services.WebServiceBindingAttribute(Name = "MainServicesSoap", Namespace = "http://tempuri.org/")]
    public partial class MainServices : global::System.Web.Services.Protocols.SoapHttpClientProtocol
    {
        /// <summary>
        /// The call posts to this proxy's Url property, which this class never sets, so the caller
        /// must set it first. Wrapped puts the five arguments inside one AcceptPulse element.
        /// </summary>
        [global::System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/AcceptPulse", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = global::System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = global::System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void AcceptPulse(int PulseServerID, string Username, int ClientMachineID, global::System.DateTime PulseTime, string TimeZone, out int commandsPending, out string sSuccess)
        {
            object[] results = this.Invoke("AcceptPulse", new object[] { PulseServerID, Username, ClientMachineID, PulseTime, TimeZone });
            // Invoke returns the response's out values in declaration order, so results[0] is
            // commandsPending and results[1] is sSuccess. A SOAP fault throws instead.
            commandsPending = ((int)(results[0]));
            sSuccess = ((string)(results[1]));
        }
    }
}
