// Client for the update server's PatchService ASMX web service (SOAP 1.1), as a service reference would generate it,
// holding only what MainWindowViewModel calls.
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace TM_Updater.PatchService;

/// <summary>
/// One entry of the PatchDelta reply: XmlSerializer fills the patch number and PatchUrl, as the
/// server sends it, from elements in the tempuri.org namespace.
/// </summary>
[XmlType(Namespace = "http://tempuri.org/")]
public class Patch
{
    public int PatchId { get; set; }
    public string? PatchUrl { get; set; }
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public interface PatchServiceSoap
{
    /// <summary>
    /// Action must match the SOAPAction header that the ASMX service routes on; ReplyAction "*"
    /// accepts a reply with any action.
    /// </summary>
    [OperationContract(Action = "http://tempuri.org/PatchDelta", ReplyAction = "*")]
    [XmlSerializerFormat]
    Task<PatchDeltaResponse> PatchDeltaAsync(PatchDeltaRequest request);
}

/// <summary>
/// Unwrapped, so the body member itself is the SOAP body element, named PatchDelta in tempuri.org
/// as document/literal ASMX expects.
/// </summary>
[MessageContract(IsWrapped = false)]
public class PatchDeltaRequest
{
    [MessageBodyMember(Name = "PatchDelta", Namespace = "http://tempuri.org/")]
    public PatchDeltaRequestBody Body = new();
}

[XmlType(Namespace = "http://tempuri.org/")]
public class PatchDeltaRequestBody
{
    /// <summary>
    /// A public field that XmlSerializer writes as a clientVersion element; the element name is
    /// matched with case on the wire.
    /// </summary>
    public int clientVersion;
}

[MessageContract(IsWrapped = false)]
public class PatchDeltaResponse
{
    [MessageBodyMember(Name = "PatchDeltaResponse", Namespace = "http://tempuri.org/")]
    public PatchDeltaResponseBody Body = new();
}

[XmlType(Namespace = "http://tempuri.org/")]
public class PatchDeltaResponseBody
{
    /// <summary>
    /// Set to empty at construction, so a reply that never sets this field leaves an empty array,
    /// not null.
    /// </summary>
    public Patch[] PatchDeltaResult = Array.Empty<Patch>();
}

public class PatchServiceSoapClient : ClientBase<PatchServiceSoap>
{
    public enum EndpointConfiguration
    {
        PatchServiceSoap
    }

    public PatchServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
        : base(new BasicHttpBinding(remoteAddress.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                ? BasicHttpSecurityMode.Transport
                : BasicHttpSecurityMode.None),
            new EndpointAddress(remoteAddress))
    {
    }

    /// <summary>
    /// The nested initializer sets clientVersion on the Body that PatchDeltaRequest already
    /// created.
    /// </summary>
    public Task<PatchDeltaResponse> PatchDeltaAsync(int clientVersion) =>
        Channel.PatchDeltaAsync(new PatchDeltaRequest { Body = { clientVersion = clientVersion } });
}
