// Stand-in for the seller's licence server, for runs on this machine only. It listens on
// 127.0.0.1 and answers every verify call the way the real server answers a key it doesn't
// know, so it never accepts a key. Start: dotnet run stubs/LicenseServer.cs [port]
using System.Net;
using System.Text;

var prefix = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "8765")}/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Licence server stand-in on {prefix}; set PHOTOCONVERTER_VERIFY_URL={prefix}v2/licenses/verify");
while (true)
{
    var context = listener.GetContext();
    var body = Encoding.UTF8.GetBytes("{\"success\":false,\"message\":\"That license does not exist for the provided product.\"}");
    context.Response.StatusCode = 404;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
