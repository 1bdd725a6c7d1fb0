using Fentania.Shared.Grpc;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Example;

/// <summary>
/// Hands each Subscribe call to the server's one send stream, which writes the queued lines to it.
/// </summary>
public class LinesService : Lines.LinesBase
{
    private readonly GrpcSendStream<Line> _sendStream;

    public LinesService(GrpcSendStream<Line> sendStream)
    {
        _sendStream = sendStream;
    }

    public override Task Subscribe(Empty request, IServerStreamWriter<Line> responseStream,
        ServerCallContext context)
    {
        return _sendStream.HandleConnectionAsync(responseStream, context);
    }
}
