// Stand-in for the update server: the PatchService SOAP web service and the patch files, served from a folder.
// dotnet run --project stubs/UpdateServer -- --site "$PWD/stubs/site" --urls http://127.0.0.1:5080
using System.Xml.Linq;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.Create(args);
var patches = Path.Combine(Path.GetFullPath(app.Configuration["site"] ?? "."), "tmpatches");
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", tempuri = "http://tempuri.org/";

// PatchDelta(clientVersion): the numbered patch folders from clientVersion on, newest first.
app.MapPost("/webservice/PatchService.asmx", async (HttpRequest request) =>
{
    var envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, CancellationToken.None);
    var clientVersion = (int)envelope.Descendants(tempuri + "clientVersion").Single();
    var list = Directory.GetDirectories(patches)
        .Select(folder => (Name: Path.GetFileName(folder), Id: int.TryParse(Path.GetFileName(folder), out var id) ? id : -1))
        .Where(patch => patch.Id >= 0 && patch.Id >= clientVersion)
        .OrderByDescending(patch => patch.Id)
        .Select(patch => new XElement(tempuri + "Patch",
            new XElement(tempuri + "PatchId", patch.Id), new XElement(tempuri + "PatchUrl", patch.Name)));
    var reply = new XElement(soap + "Envelope", new XElement(soap + "Body",
        new XElement(tempuri + "PatchDeltaResponse", new XElement(tempuri + "PatchDeltaResult", list))));
    return Results.Text(reply.ToString(), "text/xml; charset=utf-8");
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(patches), RequestPath = "/tmpatches", ServeUnknownFileTypes = true
});
app.Run();
