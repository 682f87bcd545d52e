/*
 * Speaks Discord's local IPC protocol over a named pipe. Connect finds a listening pipe and does
 * the handshake, and SetActivity sends a SET_ACTIVITY command and waits for its reply. Both go
 * through Write and Read, which put each JSON payload behind an 8-byte header. The single pipe
 * field is the only state; Connect must succeed before SetActivity, whose Write would otherwise
 * hit a null pipe. Calls block, and the class has no locking of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

namespace MelnoLor
{
    /// <summary>
    /// Talks to Discord's local RPC socket (a named pipe) directly, without an SDK.
    /// </summary>
    internal class DiscordIpc : IDisposable
    {
        private NamedPipeClientStream pipe;
        private readonly string appId;
        public bool Connected => pipe != null && pipe.IsConnected;

        public DiscordIpc(string appId) { this.appId = appId; }

        public bool Connect()
        {
            Dispose();
            // Tries pipe names discord-ipc-0 to discord-ipc-9, waiting 300 ms for each. A missing
            // pipe or a timeout throws into the catch, and the loop moves on to the next index.
            for (int i = 0; i < 10; i++)
            {
                NamedPipeClientStream p = null;
                try
                {
                    p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.None);
                    p.Connect(300);
                    pipe = p;
                    Write(0, new Dictionary<string, object> { ["v"] = 1, ["client_id"] = appId });
                    var reply = Read();                                   // READY — or a close frame for a bad app id
                    // A handshake rejected in a normal frame stops the whole search. A close frame
                    // (op 2) instead makes Read throw, which lands in the catch and tries the next
                    // index.
                    if (reply == null || reply.Contains("\"code\":4000") || reply.Contains("Invalid Client ID"))
                    { Dispose(); return false; }
                    return true;
                }
                catch { try { p?.Dispose(); } catch { } pipe = null; }
            }
            return false;
        }

        public void SetActivity(Dictionary<string, object> activity)
        {
            var args = new Dictionary<string, object> { ["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id };
            if (activity != null) args["activity"] = activity;            // null ⇒ clear
            Write(1, new Dictionary<string, object>
            {
                ["cmd"] = "SET_ACTIVITY",
                ["args"] = args,
                ["nonce"] = Guid.NewGuid().ToString(),
            });
            // Consumes one reply frame so it is not read later as the answer to another command.
            Read();                                                       // ack; ignore contents
        }

        private void Write(int op, object payload)
        {
            // The header is the op and then the payload length, each a 4-byte int in
            // BitConverter's native byte order, followed by the UTF-8 JSON. For example, a 40-byte
            // body gives a 48-byte buffer.
            var json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            var buf = new byte[8 + json.Length];
            BitConverter.GetBytes(op).CopyTo(buf, 0);
            BitConverter.GetBytes(json.Length).CopyTo(buf, 4);
            json.CopyTo(buf, 8);
            pipe.Write(buf, 0, buf.Length);
            pipe.Flush();
        }

        private string Read()
        {
            var head = ReadExact(8);
            if (head == null) return null;
            int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
            // Caps a frame at 1 MiB so a corrupt header cannot make ReadExact allocate a huge
            // buffer.
            if (len < 0 || len > 1 << 20) throw new IOException("bad frame");
            var body = ReadExact(len);
            if (op == 2) throw new IOException("closed by Discord");
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private byte[] ReadExact(int n)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = pipe.Read(b, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return b;
        }

        public void Dispose()
        {
            try { pipe?.Dispose(); } catch { }
            pipe = null;
        }
    }
}
