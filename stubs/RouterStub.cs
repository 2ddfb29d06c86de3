// Stand-in for a DSL router with the Broadcom CLI, reached over telnet on 127.0.0.1. It answers the
// DSL command with the text files of a folder, read afresh on every command, so a person can change
// the line between two samples.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DSLStatsNg.Stubs;

public sealed class RouterStub
{
    private readonly TcpListener _listener;
    private readonly string _user;
    private readonly string _password;
    private readonly string _folder;
    private readonly string _command;

    public RouterStub(int port, string user, string password, string folder, string command)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        (_user, _password, _folder, _command) = (user, password, folder, command);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync(cancellationToken));
            }
        }
        catch (OperationCanceledException)
        {
            _listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1, detectEncodingFromByteOrderMarks: false);
        async Task Write(string text) => await stream.WriteAsync(Encoding.Latin1.GetBytes(text.ReplaceLineEndings("\r\n")));
        try
        {
            // WILL ECHO, WILL SUPPRESS-GO-AHEAD, DO TERMINAL-TYPE, as a router's telnetd offers them.
            await stream.WriteAsync(new byte[] { 255, 251, 1, 255, 251, 3, 255, 253, 24 });
            await Write("Login: ");
            var user = await ReadLineAsync(reader);
            await Write("Password: ");
            var password = await ReadLineAsync(reader);
            if (user != _user || password != _password)
            {
                await Write("\nLogin incorrect\n");
                return;
            }
            var prompt = "ATP>";
            await Write("\n" + prompt);
            while (await ReadLineAsync(reader) is { } line)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var file = words switch
                {
                    [var c, "info", "--show"] when c == _command => "show.txt",
                    [var c, "info", "--stats"] when c == _command => "stats.txt",
                    [var c, "info", "--vendor"] when c == _command => "vendor.txt",
                    [var c, "--version"] when c == _command => "version.txt",
                    _ => null
                };
                switch (words)
                {
                    case ["exit"]:
                        return;
                    case ["sh"]:
                        prompt = "# ";
                        break;
                    case []:
                        break;
                    case [var word, ..] when file is null:
                        await Write($"sh: {word}: not found\n");
                        break;
                    default:
                        await Write(await File.ReadAllTextAsync(Path.Combine(_folder, file!)));
                        break;
                }
                await Write(prompt);
            }
        }
        catch (IOException)
        {
            // The program hung up in the middle of an answer.
        }
    }

    // Reads one line, skipping the client's answers to the option negotiation (three bytes each).
    private static async Task<string?> ReadLineAsync(StreamReader reader)
    {
        var line = new StringBuilder();
        var buffer = new char[1];
        while (await reader.ReadAsync(buffer) == 1)
        {
            switch (buffer[0])
            {
                case '\xff':
                    await reader.ReadAsync(new char[2]);
                    break;
                case '\n':
                    return line.ToString();
                case not ('\r' or '\0'):
                    line.Append(buffer[0]);
                    break;
            }
        }
        return line.Length > 0 ? line.ToString() : null;
    }
}
