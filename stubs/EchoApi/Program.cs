// Stand-in for the back-end HTTP JSON API that Privivan.Common calls, and nothing more: it echoes
// what it received as JSON, and /status/{code} answers with that status code.
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

EchoApp.Build(args).Run();

public static class EchoApp
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.Map("/status/{code:int}", (int code) => code == StatusCodes.Status204NoContent
            ? Results.NoContent()
            : Results.Text($"{code} {ReasonPhrases.GetReasonPhrase(code)}", statusCode: code));
        app.Map("/{**path}", Echo);
        return app;
    }

    private static async Task<IResult> Echo(HttpRequest request)
    {
        request.EnableBuffering();
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        request.Body.Position = 0;
        var files = request.HasFormContentType
            ? (await request.ReadFormAsync()).Files.Select(f => new
            {
                f.Name,
                f.FileName,
                Content = new StreamReader(f.OpenReadStream()).ReadToEnd()
            }).ToList()
            : null;
        return Results.Json(new
        {
            request.Method,
            Path = request.Path.Value,
            Headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
            request.ContentType,
            Body = body,
            Files = files
        });
    }
}
