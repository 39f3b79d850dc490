// A stand-in of the chart-signals API for trying and testing SolvoVex.Bridge: it stores what it is sent
// and decides nothing. Only the three routes the library calls are here.
using System.Collections.Concurrent;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

ConcurrentQueue<string> patterns = new ConcurrentQueue<string>();
ConcurrentQueue<string> trades = new ConcurrentQueue<string>();
JsonSerializerOptions options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

WebApplication app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/data/pattern/learn", async (HttpRequest request) =>
{
    patterns.Enqueue(await ReadBody(request));
    return Results.Ok();
});

app.MapPost("/api/trade/log", async (HttpRequest request) =>
{
    trades.Enqueue(await ReadBody(request));
    return Results.Ok();
});

app.MapPost("/api/trade/decision", async (HttpRequest request) =>
{
    string body = await ReadBody(request);
    return Results.Json(new { Success = true, Patterns = patterns.Count, Trades = trades.Count, Request = body }, options);
});

app.Run();

static async Task<string> ReadBody(HttpRequest request)
{
    using (StreamReader reader = new StreamReader(request.Body))
    {
        return await reader.ReadToEndAsync();
    }
}
