/*
 * Runs a newline-delimited JSON command protocol over a socket. A ParserClient reads
 * ScannerMessage lines, acts on each command, and answers each handled command with one
 * ScannerResponse line that echoes its sequence id. Start runs ClientHandler on a background task,
 * and Stop cancels the shared token, which also disconnects the socket. A Scan command gets its
 * input and output from the injected factories and runs one parse through the console, with an
 * optional timeout. When the loop ends, for whatever reason, the socket is disconnected and
 * OnFinished fires.
 */
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CALRIVIO.UtilityEngine.Parallel
{
    /// <summary>
    /// Incoming request; the JSON property names are taken from the DataMember names. For Scan,
    /// "arguments" carries file_path, an optional out_path and an optional scan_timeout.
    /// </summary>
    [DataContract]
    public class ScannerMessage
    {
        [DataMember(Name = "sequence_id", IsRequired = false, EmitDefaultValue = false)]
        public string? SequenceId = null;

        [DataMember(Name = "command", IsRequired = true)]
        public ScannerCommand? Command = null;

        [DataMember(Name = "arguments", IsRequired = false, EmitDefaultValue = false)]
        public JObject? Arguments = null;
    }

    /// <summary>
    /// Reply to one request. A null sequence_id or message is left out of the JSON because
    /// EmitDefaultValue is false.
    /// </summary>
    [DataContract]
    public class ScannerResponse
    {
        [DataMember(Name = "sequence_id", IsRequired = false, EmitDefaultValue = false)]
        public string? SequenceId = null;

        [DataMember(Name = "status", IsRequired = true)]
        public ResponseStatus? Status = null;

        [DataMember(Name = "message", IsRequired = false, EmitDefaultValue = false)]
        public string? Message = null;

        public ScannerResponse() {}
        public ScannerResponse(string? seqId) { SequenceId = seqId; }
    }

    public class ParserClient
    {
        /// <summary>
        /// Limit on received bytes held before a newline is processed. A line longer than 16384
        /// bytes ends the connection with InvalidDataException.
        /// </summary>
        private const int MaxMessageSize = 16 * 1024;

        public readonly ICalrivioLogger Logger;
        public readonly ISocket Client;
        public readonly CalrivioContext Ctx;
        public readonly CalrivioConsole Con;
        public readonly string Id;
        public Task? Runner { get; private set; }
        public event Action<ParserClient>? OnFinished;
        public event Action<ParserClient>? OnTermination;

        /// <summary>
        /// function that opens the input Stream for a scan;
        /// will receive file_path value of the command as argument
        /// </summary>
        private Func<string?, Stream>? LazyInput;
        /// <summary>
        /// function that creates the output for a scan;
        /// will receive out_path value as argument if specified in the command
        /// </summary>
        private Func<string?, ICalrivioOutput>? LazyOutput;

        /// <summary>
        /// Stop cancels this source, and its token is passed to every read and send.
        /// </summary>
        private CancellationTokenSource Exit;
        /// <summary>
        /// keep track how much data on Buffer is valid
        /// </summary>
        private int LastPos;
        /// <summary>
        /// Holds received bytes; index 0 up to LastPos is pending data that starts with the next
        /// unread line.
        /// </summary>
        private byte[] Buffer;

        public ParserClient(ICalrivioLogger logger, CalrivioConsole con, CalrivioContext ctx,
            Func<string?, Stream>? lazyInput, Func<string?, ICalrivioOutput>? lazyOutput, ISocket client, string id)
        {
            Logger = logger;
            Con = con;
            LazyInput = lazyInput;
            LazyOutput = lazyOutput;
            Client = client;
            Ctx = ctx;
            Id = id;
            Runner = default;
            Exit = new CancellationTokenSource();
            LastPos = 0;
            Buffer = new byte[MaxMessageSize];
        }

        public void Stop()
        {
            Exit.Cancel();
        }

        public void Start()
        {
            // Only the first call starts the handler. Because Runner stays set, later calls return
            // here even after the handler has finished.
            if (Runner != null) return;
            // actually run loop
            Runner = Task.Run(() => ClientHandler(Exit.Token));
        }

        /// <summary>
        /// Returns the next non-blank line, trimmed, and keeps any bytes after its newline in
        /// Buffer for the next call. The buffer is checked before every receive, so lines that
        /// arrived together are served without another socket read.
        /// </summary>
        private async Task<string> ReadString(CancellationToken exit)
        {
            var part = new byte[1024];

            // cancel operations when killed
            using var killToken = exit.Register(() => Client.Disconnect(false));

            while(true)
            {
                if(LastPos > 0)
                {
                    // determine if we have a whole message in buffer
                    var idx = Array.IndexOf(Buffer, (byte)'\n', 0);
                    if (idx >= 0 && idx < LastPos)
                    {
                        var decoded = Encoding.UTF8.GetString(Buffer.AsSpan().Slice(0, idx)).Trim();
                        // Shifts the remaining bytes to the front. Example: with LastPos 10 and
                        // '\n' at 4, five bytes are copied from index 5 and LastPos becomes 5.
                        Array.Copy(Buffer, idx + 1, Buffer, 0, LastPos - idx - 1);
                        LastPos -= idx + 1;
                        // Blank lines are consumed without a reply, and the loop looks for the
                        // next line.
                        if (string.IsNullOrWhiteSpace(decoded))
                            continue;
                        return decoded;
                    }
                }

                // receive some data
                var receiveRes = await Client.ReceiveAsync(part, SocketFlags.None, exit).ConfigureAwait(continueOnCapturedContext: false);
                if(receiveRes < 0) throw new InvalidDataException("Error received");
                // A zero-byte receive means the peer closed. It is raised as cancellation, so the
                // handler logs a lost connection instead of an error.
                if(receiveRes == 0) throw new OperationCanceledException("Client disconnected");
                // Checked before copying so Buffer never overflows. The limit covers all pending
                // bytes, including several queued lines.
                if(LastPos + receiveRes > MaxMessageSize) throw new InvalidDataException("Message too long");
                Array.Copy(part, 0, Buffer, LastPos, receiveRes);
                LastPos += receiveRes;
            }
        }

        /// <summary>
        /// Writes one response as a single JSON line terminated by '\n'; StringEnumConverter writes
        /// the status as its enum name.
        /// </summary>
        private async Task SendJson(ScannerResponse resp, CancellationToken exit)
        {
            var serializerSettings = new JsonSerializerSettings
            {
                Converters = { new StringEnumConverter() }
            };

            var json = JsonConvert.SerializeObject(resp, serializerSettings) + "\n";
            var bytes = Encoding.UTF8.GetBytes(json);
            using var killToken = exit.Register(() => Client.Disconnect(false));
            await Client.SendAsync(bytes, SocketFlags.None, exit).ConfigureAwait(continueOnCapturedContext: false);
        }

        private async Task ClientHandler(CancellationToken exit)
        {
            try
            {
                // client connected
                Logger.Info(nameof(ParserClient), $"Client '{Id}': started");

                bool exitCommand = false;
                var localizer = new Localizer(Ctx.IgnoreLocale);

                // Only Exit and Terminate end this loop normally. A disconnect, Stop or a bad line
                // leaves through the outer catches.
                while(!exitCommand)
                {
                    var msg = await ReadString(exit);
                    // Invalid JSON, or a line that deserializes to null, throws outside the inner
                    // try. No error reply is sent in that case, and the connection is closed.
                    var objMsg = JsonConvert.DeserializeObject<ScannerMessage>(msg)
                        ?? throw new InvalidDataException($"Received invalid string '{msg}'");

                    // Any error while handling a parsed command is sent back as a Failed response
                    // carrying the exception text, and reading continues.
                    try
                    {
                        // handle command
                        Logger.Info(nameof(ParserClient), $"Client '{Id}': received command '{objMsg.Command?.ToString() ?? "<invalid>"}'");
                        ScannerResponse response;
                        // A missing command is handled like an unknown one and answered with
                        // Failed.
                        switch(objMsg.Command ?? throw new InvalidDataException("unknown command"))
                        {
                            case ScannerCommand.Ping:
                            {
                                response = new ScannerResponse(objMsg.SequenceId) {
                                    Status = ResponseStatus.Ready,
                                    Message = "hello there"
                                };
                                break;
                            }

                            case ScannerCommand.Exit:
                            {
                                exitCommand = true;
                                response = new ScannerResponse(objMsg.SequenceId) {
                                    Status = ResponseStatus.Done,
                                    Message = "exiting",
                                };
                                break;
                            }
                            case ScannerCommand.Terminate:
                            {
                                // Terminate differs from Exit only in raising OnTermination before
                                // replying. The handlers run on this client's task.
                                exitCommand = true;
                                OnTermination?.Invoke(this);
                                response = new ScannerResponse(objMsg.SequenceId) {
                                    Status = ResponseStatus.Done,
                                    Message = "terminating",
                                };
                                break;
                            }

                            case ScannerCommand.Scan:
                            {
                                if(objMsg.Arguments == null)
                                    throw new InvalidDataException("no arguments");
                                // file_path is required. If out_path is absent, the output factory
                                // receives null, and with no factory the scan gets a null output.
                                var inputFile = objMsg.Arguments["file_path"]?.ToString()
                                    ?? throw new InvalidDataException("input expected");
                                var outputPath = objMsg.Arguments["out_path"]?.ToString();
                                var outputStream = LazyOutput?.Invoke(outputPath);

                                var success = false;

                                // scan_timeout is in milliseconds, as the CancellationTokenSource
                                // constructor takes it. When it is absent, int.MaxValue (about
                                // 24.8 days) is used, and the token goes to the scan.
                                using (var timeOut = new CancellationTokenSource(objMsg.Arguments["scan_timeout"]?.ToObject<int>() ?? int.MaxValue))
                                {
                                    // The input stream is passed as a callback, so RunSingleInput
                                    // decides when it is opened.
                                    success = Con.RunSingleInput(localizer, () => LazyInput!.Invoke(inputFile), outputStream, Ctx, Logger, timeOut.Token);
                                }

                                response = new ScannerResponse(objMsg.SequenceId) {
                                    Status = success ? ResponseStatus.Done : ResponseStatus.Failed,
                                    Message = success ? "parsing finished" : "parsing failed",
                                };
                                break;
                            }

                            default:
                                throw new InvalidDataException("unknown command");
                        }

                        await SendJson(response, exit).ConfigureAwait(continueOnCapturedContext:false);
                    }
                    catch(Exception e)
                    {
                        var errorResponse = new ScannerResponse(objMsg.SequenceId) {
                            Status = ResponseStatus.Failed,
                            Message = e.ToString()
                        };

                        // send error to remote
                        await SendJson(errorResponse, exit).ConfigureAwait(continueOnCapturedContext:false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached on disconnect, on a zero-byte receive, and when Stop cancels a pending
                // receive or send.
                Logger.Warning(nameof(ParserClient), $"Client '{Id}': connection lost");
            }
            catch (Exception e)
            {
                Logger.Error(nameof(ParserClient), $"Client '{Id}': exception in handler", e);
            }
            finally
            {
                try {
                    // Errors from Disconnect are swallowed, so OnFinished is still raised.
                    Client.Disconnect(false);
                } catch {}

                OnFinished?.Invoke(this);
            }
        }
    }
}
