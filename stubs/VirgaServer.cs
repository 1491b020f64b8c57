// Stand-in for the Virga server, which can't be had here: a small working replacement of the calls
// the program makes (POST /api/join, POST /api/renew, GET /api/engine). It makes a CA with Debian's
// nebula-cert, runs a lighthouse with Debian's nebula, and signs each joining device's key.
// Usage: mono VirgaServer.exe ACCOUNTS ARCHIVE TAG   (stubs/run starts it; it listens on
// VIRGA_API_URL, else http://127.0.0.1:45164, the program's default)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class VirgaServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly string State = Path.Combine(Path.GetTempPath(), "virga-server-" + Guid.NewGuid().ToString("N"));
    static readonly Dictionary<string, string[]> Accounts = new Dictionary<string, string[]>();
    // The device that joined each login; only it may renew, and no other may join.
    static readonly Dictionary<string, string> Devices = new Dictionary<string, string>();
    static string network, prefix, lighthouse;

    static void Main(string[] args)
    {
        var lines = File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).Select(line => line.Split(' ')).ToList();
        network = lines[0][0]; prefix = lines[0][1].Substring(0, lines[0][1].LastIndexOf('.') + 1); lighthouse = prefix + "1";
        foreach (var account in lines.Skip(1)) Accounts[account[0]] = account;
        Directory.CreateDirectory(State);
        Tool("nebula-cert", "ca -name " + network);
        Tool("nebula-cert", "sign -name lighthouse -ip " + lighthouse + "/24 -out-crt lighthouse.crt -out-key lighthouse.key");
        var config = Config("lighthouse.crt", "lighthouse.key");
        config["lighthouse"] = new Dictionary<string, object> { { "am_lighthouse", true } };
        config["listen"] = new Dictionary<string, object> { { "host", "127.0.0.1" }, { "port", 4242 } };
        config["tun"] = new Dictionary<string, object> { { "disabled", true } };
        config.Remove("static_host_map");
        File.WriteAllText(Path.Combine(State, "lighthouse.yml"), Json.Serialize(config));
        var beacon = Process.Start(new ProcessStartInfo("nebula", "-config lighthouse.yml") { WorkingDirectory = State, UseShellExecute = false });
        string digest;
        using (var archive = File.OpenRead(args[1])) using (var hash = SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(archive)).Replace("-", "").ToLowerInvariant();
        var engine = new Dictionary<string, object> { { "tag_name", args[2] }, { "draft", false }, { "prerelease", false }, { "assets", new[] { new Dictionary<string, object> {
            { "name", "nebula-windows-amd64.zip" }, { "state", "uploaded" }, { "digest", "sha256:" + digest },
            { "browser_download_url", "https://github.com/slackhq/nebula/releases/download/" + args[2] + "/nebula-windows-amd64.zip" } } } } };
        var listener = new HttpListener();
        var origin = (Environment.GetEnvironmentVariable("VIRGA_API_URL") ?? "http://127.0.0.1:45164").TrimEnd('/');
        listener.Prefixes.Add(origin + "/");
        listener.Start();
        Console.WriteLine("Virga server stand-in on " + origin + ", network " + network + ", lighthouse " + lighthouse + " (nebula pid " + beacon.Id + ")");
        while (true) {
            var context = listener.GetContext();
            var path = context.Request.Url.AbsolutePath;
            object reply = null;
            try {
                if (context.Request.HttpMethod == "GET" && path == "/api/engine") reply = engine;
                else if (context.Request.HttpMethod == "POST" && (path == "/api/join" || path == "/api/renew")) {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    reply = Join(Json.Deserialize<Dictionary<string, object>>(body), path == "/api/renew");
                    context.Response.StatusCode = reply == null ? 403 : 200;
                }
                else context.Response.StatusCode = 404;
            }
            catch (Exception error) { context.Response.StatusCode = 400; Console.WriteLine(path + ": " + error.Message); }
            Console.WriteLine(context.Request.HttpMethod + " " + path + " " + context.Response.StatusCode);
            var bytes = Encoding.UTF8.GetBytes(reply == null ? "{}" : Json.Serialize(reply));
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    // A join needs the login's password and a login not joined from another device; a renewal
    // needs an empty password and the device that joined. Null means refused (403).
    static object Join(Dictionary<string, object> request, bool renew)
    {
        string[] account; string joined;
        var login = (string)request["login"]; var password = (string)request["password"]; var device = (string)request["device"];
        if ((string)request["network"] != network || !Accounts.TryGetValue(login, out account) || string.IsNullOrEmpty(device)) return null;
        var known = Devices.TryGetValue(login, out joined);
        if (renew ? !string.IsNullOrEmpty(password) || joined != device : password != account[1] || known && joined != device) return null;
        var name = Guid.NewGuid().ToString("N");
        try {
            File.WriteAllText(Path.Combine(State, name + ".pub"), (string)request["publicKey"]);
            Tool("nebula-cert", "sign -name " + login + " -ip " + prefix + account[2] + "/24 -in-pub " + name + ".pub -out-crt " + name + ".crt");
            Devices[login] = device;
            return new Dictionary<string, object> { { "ca", File.ReadAllText(Path.Combine(State, "ca.crt")) },
                { "certificate", File.ReadAllText(Path.Combine(State, name + ".crt")) }, { "config", Config("node.crt", "node.key") } };
        }
        finally { File.Delete(Path.Combine(State, name + ".pub")); File.Delete(Path.Combine(State, name + ".crt")); }
    }

    // A member's Nebula config. JSON logs, since the program finds the lighthouse address in quotes
    // on the handshake line; the firewall lets members ping each other.
    static Dictionary<string, object> Config(string cert, string key)
    {
        var any = new Dictionary<string, object> { { "port", "any" }, { "proto", "any" }, { "host", "any" } };
        var ping = new Dictionary<string, object> { { "port", "any" }, { "proto", "icmp" }, { "host", "any" } };
        return new Dictionary<string, object> {
            { "pki", new Dictionary<string, object> { { "ca", "ca.crt" }, { "cert", cert }, { "key", key } } },
            { "static_host_map", new Dictionary<string, object> { { lighthouse, new[] { "127.0.0.1:4242" } } } },
            { "lighthouse", new Dictionary<string, object> { { "am_lighthouse", false }, { "interval", 60 }, { "hosts", new[] { lighthouse } } } },
            { "listen", new Dictionary<string, object> { { "host", "0.0.0.0" }, { "port", 0 } } },
            { "logging", new Dictionary<string, object> { { "level", "info" }, { "format", "json" } } },
            { "firewall", new Dictionary<string, object> { { "outbound", new[] { any } }, { "inbound", new[] { ping } } } } };
    }

    static void Tool(string tool, string arguments)
    {
        using (var run = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = State, UseShellExecute = false, RedirectStandardError = true })) {
            var errors = run.StandardError.ReadToEnd(); run.WaitForExit();
            if (run.ExitCode != 0) throw new InvalidOperationException(tool + " failed: " + errors);
        }
    }
}
