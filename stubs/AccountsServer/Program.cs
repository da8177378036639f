// A stand-in for the accounts server, which can't be had here. It prints each request and refuses
// it: a licence server's stand-in always refuses, so it makes no key and issues no token.
namespace FaceReady;

internal static class AccountsServer
{
    static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.Run(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {body}");
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { error = "The accounts server's stand-in refuses every request." });
        });
        app.Run();
    }
}
