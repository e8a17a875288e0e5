// Stand-ins, run by Mono, for two servers that these Linux machines can't have:
// (a) the IMKeyDelivery web service on http://localhost:18080/IMKeyDelivery/Service.asmx: each posted report becomes one
//     line of deliveries.txt in the current folder and is answered true; GET /files/NAME serves NAME from the folder given first.
// (b) SQL Server MSSQL$APOLLOMED on localhost,14330: just enough TDS for SqlClient. It accepts any login, journals each
//     statement (with its parameter values) to sqlserver.txt and runs no SQL: a SELECT gets one row with the value that the
//     NAME=VALUE file given second holds for the first quoted name in it, RAISERROR('text') gets that error, the rest is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace StandIns
{
    static class Program
    {
        static Dictionary<string, string> values;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            values = File.ReadAllLines(args[1]).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            TcpListener sqlServer = new TcpListener(IPAddress.Loopback, 14330);
            sqlServer.Start();
            new Thread(() => { while (true) { TcpClient client = sqlServer.AcceptTcpClient(); new Thread(() => Tds(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://localhost:18080/");
            web.Start();
            while (true)
            {
                HttpListenerContext context = web.GetContext();
                try
                {
                    Http(context, args[0]);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    Console.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        static void Http(HttpListenerContext context, string folder)
        {
            string path = context.Request.Url.AbsolutePath, file = Path.Combine(folder, Path.GetFileName(path));
            byte[] answer;
            if (context.Request.HttpMethod == "GET" && path.StartsWith("/files/") && File.Exists(file)) answer = File.ReadAllBytes(file);
            else if (context.Request.HttpMethod == "POST" && path == "/IMKeyDelivery/Service.asmx")
            {
                XDocument report = XDocument.Load(context.Request.InputStream);
                Func<string, string> field = name => report.Descendants().First(e => e.Name.LocalName == name).Value;
                File.AppendAllText("deliveries.txt", string.Join("\t", DateTime.Now, field("NatCode"), field("ClinSysID"), field("InstallerVersion"), field("Result"), field("Message")) + "\n");
                context.Response.ContentType = "text/xml; charset=utf-8";
                answer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><IMKeyDeliverySuccessResponse xmlns=\"http://tempuri.org/\">"
                    + "<IMKeyDeliverySuccessResult>true</IMKeyDeliverySuccessResult></IMKeyDeliverySuccessResponse></soap:Body></soap:Envelope>");
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }

        static void Tds(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
                for (byte[] header = new byte[8], message; (message = Read(stream, header)) != null;)
                    switch (header[0])
                    {
                        case 0x12: //PRELOGIN: version 15.0.2000, encryption not supported
                            Send(stream, 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02);
                            break;
                        case 0x10: //LOGIN7: collation, LOGINACK, DONE
                            Send(stream, Tokens(w =>
                            {
                                w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 }); w.Write(Collation); w.Write((byte)0);
                                w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * "Stand-in".Length)); w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                                BVarChar(w, "Stand-in"); w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
                                Done(w, 0xFD, 0, 0, 0);
                            }));
                            break;
                        case 0x01: //SQL batch after ALL_HEADERS
                            int headers = BitConverter.ToInt32(message, 0);
                            Answer(stream, Encoding.Unicode.GetString(message, headers, message.Length - headers), "", 0xFD);
                            break;
                        case 0x03: //RPC sp_executesql: statement, declarations, then the named values
                            List<string> parameters = new List<string>();
                            for (int at = BitConverter.ToInt32(message, 0) + 6; at < message.Length;)
                            {
                                string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                                at += message[at] * 2 + 10;
                                int length = BitConverter.ToUInt16(message, at);
                                parameters.Add(name + (length == 0xFFFF ? "=NULL" : "=" + Encoding.Unicode.GetString(message, at + 2, length)));
                                at += 2 + (length == 0xFFFF ? 0 : length);
                            }
                            Answer(stream, parameters[0].Substring(1), " [" + string.Join(", ", parameters.Skip(2)) + "]", 0xFE);
                            break;
                        case 0x06: //Attention
                            Send(stream, Tokens(w => Done(w, 0xFD, 0x20, 0, 0)));
                            break;
                    }
        }

        static void Answer(Stream stream, string sql, string parameters, byte done)
        {
            lock (values) File.AppendAllText("sqlserver.txt", sql + parameters + "\n");
            // Unlike SQL Server, which runs each statement of a batch, the stub reads only the
            // first word of the whole text and the first quoted string in it, so a batch of
            // several statements gets a single answer.
            string verb = sql.TrimStart().Split(' ', '(', '\r', '\n')[0].ToUpper(), quoted = Regex.Match(sql, "'([^']*)'").Groups[1].Value;
            Send(stream, Tokens(w =>
            {
                if (verb == "RAISERROR")
                {
                    w.Write((byte)0xAA); w.Write((ushort)(14 + 2 * (quoted.Length + "Stand-in".Length)));
                    w.Write(50000); w.Write((byte)1); w.Write((byte)16);
                    w.Write((ushort)quoted.Length); w.Write(Encoding.Unicode.GetBytes(quoted));
                    BVarChar(w, "Stand-in"); BVarChar(w, ""); w.Write(1);
                    Done(w, done, 0x02, 0, 0);
                }
                else if (verb == "SELECT")
                {
                    w.Write(new byte[] { 0x81, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0xE7, 0x40, 0x1F }); w.Write(Collation); BVarChar(w, "Value");
                    bool found = values.TryGetValue(quoted, out string value);
                    if (found) { w.Write((byte)0xD1); w.Write((ushort)(2 * value.Length)); w.Write(Encoding.Unicode.GetBytes(value)); }
                    Done(w, done, 0x10, 0xC1, found ? 1 : 0);
                }
                else Done(w, done, 0x10, (ushort)(done == 0xFE ? 0xE0 : 0), 1);
            }));
        }

        static byte[] Read(Stream stream, byte[] header)
        {
            MemoryStream message = new MemoryStream();
            do
            {
                if (!Fill(stream, header)) return null;
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0) return false;
            return true;
        }

        static void Send(Stream stream, params byte[] payload)
        {
            byte[] packet = new byte[] { 0x04, 0x01, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0 }.Concat(payload).ToArray();
            stream.Write(packet, 0, packet.Length);
        }

        static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream tokens = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(tokens)) write(writer);
            return tokens.ToArray();
        }

        static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter writer, byte token, ushort status, ushort command, long count)
        {
            writer.Write(token); writer.Write(status); writer.Write(command); writer.Write(count);
        }
    }
}
