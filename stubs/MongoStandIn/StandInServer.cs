// A stand-in for a MongoDB server, not a MongoDB server: it speaks the part of the wire protocol that
// MongoDB.Driver uses (OP_QUERY for the first handshake, OP_MSG after) and hands each command on to
// StandInCommands.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

/// <summary>
/// Listens on 127.0.0.1; port 0 takes a free one, which <see cref="Port"/> then tells.
/// </summary>
public sealed class StandInServer(int port)
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly StandInCommands _commands = new();
    private int _lastRequestId;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var length = new byte[4];
        while (await stream.ReadAtLeastAsync(length, 4, throwOnEndOfStream: false) == 4)
        {
            var message = new byte[BitConverter.ToInt32(length)];
            length.CopyTo(message, 0);
            await stream.ReadExactlyAsync(message, 4, message.Length - 4);
            var requestId = BitConverter.ToInt32(message, 4);
            var reply = BitConverter.ToInt32(message, 12) switch
            {
                OpQuery => Query(message, requestId),
                OpMsg => Msg(message, requestId),
                var op => throw new NotSupportedException($"opCode {op}"),
            };
            await stream.WriteAsync(reply);
        }
    }

    /// <summary>
    /// A legacy query: flags, "db.$cmd", skip, count, then the command; answered with OP_REPLY.
    /// </summary>
    private byte[] Query(byte[] message, int requestId)
    {
        var nameEnd = Array.IndexOf(message, (byte)0, 20);
        var collection = System.Text.Encoding.UTF8.GetString(message, 20, nameEnd - 20);
        var command = Document(message, nameEnd + 9);
        var answer = _commands.Execute(collection[..collection.IndexOf('.')], command);

        // Flags, cursor id, starting from, number returned (1), then the document.
        var body = new byte[20];
        BitConverter.TryWriteBytes(body.AsSpan(16), 1);
        return Message(requestId, OpReply, [.. body, .. answer.ToBson()]);
    }

    /// <summary>
    /// An OP_MSG: flags, then sections: kind 0 is the command, kind 1 a named sequence of documents
    /// that joins the command as an array.
    /// </summary>
    private byte[] Msg(byte[] message, int requestId)
    {
        // Bit 0 of the flags tells that a 4-byte checksum ends the message.
        var end = message.Length - ((message[16] & 1) == 1 ? 4 : 0);
        var command = new BsonDocument();
        var sequences = new List<BsonElement>();
        for (var at = 20; at < end;)
        {
            if (message[at++] == 0)
            {
                command.Merge(Document(message, at));
                at += BitConverter.ToInt32(message, at);
                continue;
            }

            var sectionEnd = at + BitConverter.ToInt32(message, at);
            var nameEnd = Array.IndexOf(message, (byte)0, at + 4);
            var documents = new BsonArray();
            for (var d = nameEnd + 1; d < sectionEnd; d += BitConverter.ToInt32(message, d))
            {
                documents.Add(Document(message, d));
            }

            sequences.Add(new BsonElement(System.Text.Encoding.UTF8.GetString(message, at + 4, nameEnd - at - 4), documents));
            at = sectionEnd;
        }

        // The command's name must stay its first element, so the sequences go after it.
        command.AddRange(sequences);
        var answer = _commands.Execute(command.GetValue("$db", "admin").AsString, command);
        return Message(requestId, OpMsg, [0, 0, 0, 0, 0, .. answer.ToBson()]);
    }

    private static BsonDocument Document(byte[] message, int at) =>
        BsonSerializer.Deserialize<BsonDocument>(message.AsSpan(at, BitConverter.ToInt32(message, at)).ToArray());

    /// <summary>
    /// The 16-byte header (length, request id, the id it answers, opCode) before the body.
    /// </summary>
    private byte[] Message(int responseTo, int opCode, byte[] body)
    {
        var message = new byte[16 + body.Length];
        BitConverter.TryWriteBytes(message.AsSpan(0), message.Length);
        BitConverter.TryWriteBytes(message.AsSpan(4), Interlocked.Increment(ref _lastRequestId));
        BitConverter.TryWriteBytes(message.AsSpan(8), responseTo);
        BitConverter.TryWriteBytes(message.AsSpan(12), opCode);
        body.CopyTo(message, 16);
        return message;
    }
}
