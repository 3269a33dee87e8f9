// Stand-in for the product's backend web API and its VPN servers, which cannot be had. An HTTP
// server on 127.0.0.1 answers the calls of the service's API code (QuaveVia's ServiceApiCaller,
// WelleRo's usage and contact calls) from the data files in data/ beside it: users.json (each
// account: user name, password and account settings), servers.json (the VPN servers, at their
// addresses on 127.0.0.x with their ports, and the hubs pinged for the fastest server),
// alert.json (the system alert), releases.json (the release feed, {"Releases":[...]}, each
// release's UpgradeUrl relative to this server) and downloads/ (the releases' installers).
// It also plays each VPN server for the stand-ins of openvpn, rasapi32 (IKEv2) and the WireGuard
// tunnel library: it listens on the server's TCP ports (of every protocol) at the server's
// address, reads "<user>\n<password>\n" (the service appends "|w<distribution>" to the user
// name), checks them against its users and answers "OK" or "AUTH_FAILED"; from the tunnel library
// it reads "wireguard <interface address> <peer public key>\n" and answers "OK" when a user's
// WireGuard peer has that address and the key is the server's. An accepted connection is the
// tunnel: it stays open until the client closes it, and while it is open connection/self answers
// from that server, as a request leaving through the tunnel would be seen.
// Every request and tunnel is written to the standard output, one line each.
//
//   mono bin/api/api.exe [--port <HTTP port, 8480>] [--vpn-port <port of every server>] [--data <folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiStandIn
{
    internal static class Program
    {
        private static readonly List<Tuple<string, JObject>> Tunnels = new List<Tuple<string, JObject>>();
        private static JArray _users;
        private static JObject _servers;
        private static JObject _alert;
        private static JToken _releases;
        private static string _data;

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            var data = _data = options.TryGetValue("data", out var folder) ? folder : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            _users = JArray.Parse(File.ReadAllText(Path.Combine(data, "users.json")));
            _servers = JObject.Parse(File.ReadAllText(Path.Combine(data, "servers.json")));
            _alert = JObject.Parse(File.ReadAllText(Path.Combine(data, "alert.json")));
            _releases = JToken.Parse(File.ReadAllText(Path.Combine(data, "releases.json")));

            var ports = _servers["locations"].Concat(_servers["hubs"]).SelectMany(server => server.SelectTokens("protocol_config.*.ports.*[*]")).ToList();
            if (options.TryGetValue("vpn-port", out var vpnPort))
                ports.ForEach(range => range.Replace(new JArray(int.Parse(vpnPort), int.Parse(vpnPort))));

            foreach (JObject server in _servers["locations"])
            {
                // The stand-ins connect over TCP whatever the transport, so the UDP ports are
                // served over TCP too.
                var serverPorts = server.SelectTokens("protocol_config.*.ports.*[*]")
                    .SelectMany(range => Enumerable.Range((int)range[0], (int)range[1] - (int)range[0] + 1)).Distinct();
                foreach (var port in serverPorts)
                {
                    var listener = new TcpListener(IPAddress.Parse((string)server["ip"]), port);
                    listener.Start();
                    Task.Run(() => AcceptTunnels(listener, server));
                    Output($"vpn {server["hostname"]} listening on {listener.LocalEndpoint}");
                }
            }

            var http = new HttpListener();
            var address = $"http://127.0.0.1:{(options.TryGetValue("port", out var httpPort) ? httpPort : "8480")}/";
            http.Prefixes.Add(address);
            http.Start();
            Output($"api listening on {address}");
            while (true)
            {
                var context = http.GetContext();
                Task.Run(() => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var route = $"{request.HttpMethod} {request.Url.AbsolutePath.TrimEnd('/')}";
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            var status = 200;
            JToken answer;
            var user = Authenticate(request.Headers["Authorization"]);
            switch (route)
            {
                case "GET /vpn/settings":
                    status = user == null ? 401 : 200;
                    answer = user == null ? null : AccountSettings(user);
                    break;
                case "GET /vpn/usage":
                    status = user == null ? 401 : 200;
                    answer = user == null ? null : new JObject { ["usage_max"] = user["settings"]["vpn"]["usage_max"], ["remaining_bytes"] = user["settings"]["vpn"]["remaining_bytes"] };
                    break;
                case "GET /vpn/locations":
                    answer = new JObject { ["locations"] = _servers["locations"] };
                    break;
                case "GET /vpn/releases":
                    answer = _releases.DeepClone();
                    foreach (var url in answer.SelectTokens("Releases[*].UpgradeUrl").ToList())
                        url.Replace(new Uri(request.Url, "/" + (string)url).ToString());
                    break;
                case "GET /system/alert":
                    answer = _alert;
                    break;
                case "GET /connection/self":
                    answer = ConnectionSelf(request.RemoteEndPoint.Address);
                    break;
                case "POST /account/reset-password":
                    var username = (string)JObject.Parse(body)["username"];
                    var known = _users.Any(account => (string)account["username"] == username);
                    answer = known ? new JObject { ["sent"] = true } : null;
                    status = known ? 200 : 404;
                    Output($"password reset {username}: {(known ? "mail sent" : "no such user")}");
                    break;
                case "POST /contact":
                    answer = new JObject { ["received"] = body.Length };
                    Output($"contact {FormField(body, "type")} from {FormField(body, "userid")} with " +
                        string.Join(", ", Regex.Matches(body, "name=\"attachment\"; filename=\"([^\"]*)\"").Cast<Match>().Select(file => file.Groups[1].Value)));
                    break;
                default:
                    if (route.StartsWith("GET /downloads/"))
                    {
                        var file = Path.Combine(_data, "downloads", Path.GetFileName(request.Url.AbsolutePath));
                        if (File.Exists(file))
                        {
                            Output($"{route} 200");
                            context.Response.ContentType = "application/octet-stream";
                            var content = File.ReadAllBytes(file);
                            context.Response.OutputStream.Write(content, 0, content.Length);
                            context.Response.Close();
                            return;
                        }
                    }
                    answer = null;
                    status = 404;
                    break;
            }

            Output($"{route} {status}");
            var bytes = Encoding.UTF8.GetBytes((answer ?? new JObject { ["error"] = status }).ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The user of a basic authorization header with a right password, else null.
        /// </summary>
        private static JObject Authenticate(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return null;
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return FindUser(credentials[0], credentials.Length > 1 ? credentials[1] : null);
        }

        /// <summary>
        /// The value of a text field of a multipart form, or null.
        /// </summary>
        private static string FormField(string form, string name) =>
            Regex.Match(form, $"name=\"{name}\"\r\n\r\n([^\r]*)\r\n") is Match field && field.Success ? field.Groups[1].Value : null;

        private static JObject FindUser(string username, string password) =>
            _users.OfType<JObject>().FirstOrDefault(account => (string)account["username"] == username && (string)account["password"] == password);

        /// <summary>
        /// The user's settings with every server and hub.
        /// </summary>
        private static JToken AccountSettings(JObject user)
        {
            var settings = (JObject)user["settings"].DeepClone();
            settings["vpn"]["locations"] = _servers["locations"];
            settings["hubs"] = _servers["hubs"];
            return settings;
        }

        /// <summary>
        /// The tunnel opened last: its server's site, address and country; without one, not
        /// connected, at the address the request came from.
        /// </summary>
        private static JToken ConnectionSelf(IPAddress from)
        {
            Tuple<string, JObject> tunnel;
            lock (Tunnels)
                tunnel = Tunnels.LastOrDefault();
            if (tunnel == null)
                return new JObject { ["connected"] = false, ["ip"] = from.ToString() };

            var server = tunnel.Item2;
            return new JObject
            {
                ["connected"] = true,
                ["site"] = ((string)server["hostname"]).Split('.')[0],
                ["ip"] = server["ip"],
                ["country_code"] = server["country_code"]
            };
        }

        private static void AcceptTunnels(TcpListener listener, JObject server)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => ServeTunnel(client, server));
            }
        }

        private static void ServeTunnel(TcpClient client, JObject server)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var first = reader.ReadLine();
                string username;
                bool accepted;
                if (first != null && first.StartsWith("wireguard "))
                {
                    // The stand-in tunnel library: its interface's address, which a user's
                    // WireGuard peer holds, and the public key of the server its peer names.
                    var fields = first.Split(' ');
                    var user = _users.FirstOrDefault(account => (string)account.SelectToken("wireguard.address") == fields[1]);
                    username = (string)user?["username"] ?? fields[1];
                    accepted = user != null && fields.Length > 2 && fields[2] == (string)server.SelectToken("protocol_config.WireGuard.public_key");
                }
                else
                {
                    username = first?.Split('|')[0];
                    accepted = FindUser(username, reader.ReadLine()) != null;
                }
                writer.WriteLine(accepted ? "OK" : "AUTH_FAILED");
                Output($"vpn {server["hostname"]} {username} {(accepted ? "connected" : "refused")}");
                if (!accepted)
                    return;

                var tunnel = Tuple.Create(username, server);
                lock (Tunnels)
                    Tunnels.Add(tunnel);
                try
                {
                    while (reader.ReadLine() != null)
                    {
                    }
                }
                catch (IOException)
                {
                }
                lock (Tunnels)
                    Tunnels.Remove(tunnel);
                Output($"vpn {server["hostname"]} {username} closed");
            }
        }

        private static void Output(string line)
        {
            Console.WriteLine(line);
        }
    }
}
