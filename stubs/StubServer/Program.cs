// STAND-IN, not the real servers: a small HTTP server on 127.0.0.1 that plays the patcher's
// dispatch server and the support site's create-support-ticket page, which can't be had here.
//   mono StubServer.exe PORT [PRODUCTS_JSON] [DATA_DIR]
// It also serves as the HTTP proxy (http_proxy=http://127.0.0.1:PORT) through which the support
// dialog's fixed address reaches it; Mono's HttpListener refuses such proxied requests, so this
// reads HTTP from a TcpListener itself.
// Dispatch: every packet posted as JSON is checked by its hash (403 when wrong) and recorded, one
// line each, on the output and in DATA_DIR/dispatch.log. A meta check is answered META with
// PRODUCTS_JSON (a UnifiedPatcherDB) when that file is newer than the time the client sent, else
// NOTHING; a product check UPDATE_PRODUCT with the file's product when it differs from the one
// sent, else NOTHING. Support: each case is stored in DATA_DIR/cases/N (its fields and the decoded
// attachment) and answered "OK N"; a case without user, email or description gets an error text.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Zenlefen.Patcher.Data;

static class StubServer
{
    static string ProductsFile;
    static string DataDir;
    static readonly object FileLock = new object();
    // The data classes' fields, as the patcher's PatcherServerAccess.JSON sends them.
    static readonly JsonSerializerSettings Json = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = false } };

    static void Main(string[] args)
    {
        ProductsFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "products.json");
        DataDir = args.Length > 2 ? args[2] : ".";
        Directory.CreateDirectory(DataDir);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ => Handle(client));
        }
    }

    /// <summary>
    /// One request a connection: the request line (its target a path, or a whole URL when sent
    /// to a proxy), headers, and a body of Content-Length bytes.
    /// </summary>
    static void Handle(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            int status = 200;
            string answer;
            try
            {
                string target = ReadLine(stream).Split(' ')[1];
                int length = 0;
                for (string header = ReadLine(stream); header != ""; header = ReadLine(stream))
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(header.Substring(15).Trim());
                    if (header.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
                        Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
                var body = new byte[length];
                for (int read = 0, got; read < length; read += got)
                    if ((got = stream.Read(body, read, length - read)) == 0)
                        throw new EndOfStreamException();
                string text = Encoding.UTF8.GetString(body);
                if (new Uri(new Uri("http://127.0.0.1/"), target).AbsolutePath.EndsWith("/create-support-ticket.aspx"))
                    answer = SupportCase(HttpUtility.ParseQueryString(text));
                else
                    answer = Dispatch(JObject.Parse(text), ref status);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = ex.Message;
            }
            Send(stream, "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " +
                Encoding.UTF8.GetByteCount(answer) + "\r\nConnection: close\r\n\r\n" + answer);
        }
    }

    static string ReadLine(NetworkStream stream)
    {
        var line = new List<byte>();
        for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
        {
            if (b < 0)
                throw new EndOfStreamException();
            if (b != '\r')
                line.Add((byte)b);
        }
        return Encoding.UTF8.GetString(line.ToArray());
    }

    static void Send(NetworkStream stream, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    static void Record(string file, string line)
    {
        lock (FileLock)
        {
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(DataDir, file), line + Environment.NewLine);
        }
    }

    static string Dispatch(JObject json, ref int status)
    {
        string name = (string)json["NAME"];
        Type type = typeof(HPPJ_BASE).Assembly.GetType("Zenlefen.Patcher.Data.HPPJ_" + name, true);
        var packet = (HPPJ_BASE)json.ToObject(type, JsonSerializer.Create(Json));
        if (!packet.HashIsOK)
        {
            status = 403;
            return "Bad hash";
        }
        string line = packet.ToString();
        if (packet is HPPJ_REPORT_UNINSTALL)
            line += " :: " + json["Source"];
        if (packet is HPPJ_REPORT_INSTALL_FAILURE)
            line += " error " + ((HPPJ_REPORT_INSTALL_FAILURE)packet).errorCode;
        Record("dispatch.log", line);

        var check = packet as HPPJ_VERSION_CHECK;
        if (check == null)
            return "OK";
        var reply = new HPREPLY_DISPATCH { Action = HPREPLY_DISPATCH.ACTION.NOTHING };
        byte[] file;
        DateTime fileTime;
        lock (FileLock)
        {
            file = File.ReadAllBytes(ProductsFile);
            fileTime = File.GetLastWriteTimeUtc(ProductsFile);
        }
        if (check.IsMetaCheckOny)
        {
            if (fileTime > check.MetaModifedTimeGMT.ToUniversalTime())
            {
                reply.Action = HPREPLY_DISPATCH.ACTION.META;
                reply.MEffectiveGMT = fileTime;
                reply.Meta = new[] { file };
            }
        }
        else
        {
            var db = JsonConvert.DeserializeObject<UnifiedPatcherDB>(Encoding.UTF8.GetString(file), Json);
            Product current = Product.FindByID(check.ProductToCheck.ProductID, db.Products);
            // Subscribed is the client's own choice, not a difference in the product.
            if (current != null)
                check.ProductToCheck.Subscribed = current.Subscribed;
            if (current != null && JsonConvert.SerializeObject(current, Json) != JsonConvert.SerializeObject(check.ProductToCheck, Json))
            {
                reply.Action = HPREPLY_DISPATCH.ACTION.UPDATE_PRODUCT;
                reply.UpdatedProduct = current;
            }
        }
        return JsonConvert.SerializeObject(reply, Json);
    }

    static string SupportCase(NameValueCollection form)
    {
        if (string.IsNullOrEmpty(form["user"]) || string.IsNullOrEmpty(form["email"]) || string.IsNullOrEmpty(form["desc"]))
            return "ERROR: a case needs user, email and desc";
        lock (FileLock)
        {
            string cases = Path.Combine(DataDir, "cases");
            Directory.CreateDirectory(cases);
            int number = Directory.GetDirectories(cases).Length + 1;
            string folder = Directory.CreateDirectory(Path.Combine(cases, number.ToString())).FullName;
            var text = new StringBuilder();
            foreach (string key in form.AllKeys)
                if (key != "attach")
                    text.AppendLine(key + ": " + form[key]);
            File.WriteAllText(Path.Combine(folder, "case.txt"), text.ToString());
            if (form["attach"] != null)
                File.WriteAllBytes(Path.Combine(folder, "attachment"), Convert.FromBase64String(form["attach"]));
            Record("support.log", "CASE " + number + " " + form["email"]);
            return "OK " + number;
        }
    }
}
