// Stand-in for the game's entitlement backend, a billing service: it answers unpaid. It serves
// GET /v1/me/entitlements on 127.0.0.1: a hex x-steam-auth-ticket header gets 200 with the Steam id
// read from the ticket's first 8 bytes (big-endian) and that id's entitlements, which are none;
// no ticket, or one that is not hex, gets 401. Only a test's own call to Grant gives an id SKUs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace EntitlementBackend
{
    public sealed class Backend : IDisposable
    {
        readonly HttpListener _listener = new();
        readonly ConcurrentDictionary<ulong, List<string>> _granted = new();

        public Backend(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>For tests only: the id now owns the SKU.</summary>
        public void Grant(ulong steamId, string sku) => _granted.GetOrAdd(steamId, _ => new()).Add(sku);

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); } catch (Exception) { return; }
                var (code, body) = Answer(c.Request);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                c.Response.StatusCode = code;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(bytes);
                c.Response.Close();
            }
        }

        (int, string) Answer(HttpListenerRequest request)
        {
            if (request.HttpMethod != "GET" || request.Url.AbsolutePath != "/v1/me/entitlements")
                return (404, "{\"error\":\"not found\"}");
            string ticket = request.Headers["x-steam-auth-ticket"] ?? "";
            byte[] bytes;
            try { bytes = Convert.FromHexString(ticket); } catch (FormatException) { bytes = Array.Empty<byte>(); }
            if (bytes.Length < 8) return (401, "{\"error\":\"invalid ticket\"}");
            ulong steamId = bytes.Take(8).Aggregate(0UL, (id, b) => id << 8 | b);
            var owned = _granted.TryGetValue(steamId, out var skus) ? skus.ToArray() : Array.Empty<string>();
            return (200, JsonSerializer.Serialize(new
            {
                steamId = steamId.ToString(),
                entitlements = owned.Select(sku => new { sku }),
            }));
        }

        public void Dispose() => _listener.Close();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            using var backend = new Backend(port);
            Console.WriteLine($"[backend] serving http://127.0.0.1:{port}/v1/me/entitlements (unpaid)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
