using Fentania.Shared.Grpc;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Example;

/// <summary>
/// Builds the gRPC host: Kestrel speaking HTTP/2 without TLS on the addresses given with --urls.
/// </summary>
public static class LinesServer
{
    public static WebApplication Create(string[] args, GrpcSendStream<Line> sendStream)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Only warnings, so that what the program prints is the stream.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(options =>
            options.ConfigureEndpointDefaults(listenOptions => listenOptions.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        // Given as an instance, so the caller and not the host disposes it.
        builder.Services.AddSingleton(sendStream);

        var app = builder.Build();
        app.MapGrpcService<LinesService>();
        return app;
    }
}
