// Stand-in for SQL Server, which cannot be had here: a loopback proxy between the PostgreSQL
// ODBC driver and PostgreSQL. In the SQL text of Query ('Q') and Parse ('P') messages it turns
// the T-SQL call `exec NAME args` into `select * from NAME(args)`; every other byte passes as
// it is. Usage: SqlServerStandIn.exe [listen port, 1433] [PostgreSQL port, 5432]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

static class Proxy
{
    const int SslRequest = 80877103, GssEncRequest = 80877104;
    static readonly Regex Exec = new Regex(@"^\s*exec\s+(\w+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        int target = args.Length > 1 ? int.Parse(args[1]) : 5432;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client, target));
        }
    }

    static void Serve(TcpClient client, int target)
    {
        using (client)
        using (TcpClient server = new TcpClient("localhost", target))
        {
            Stream fromClient = client.GetStream(), toServer = server.GetStream();
            toServer.CopyToAsync(fromClient);
            try
            {
                // The start-up messages have no type byte; a request for encryption is answered
                // with one byte and followed by the real start-up message.
                int code;
                do
                {
                    byte[] head = Read(fromClient, 8);
                    code = Int(head, 4);
                    toServer.Write(head, 0, 8);
                    byte[] rest = Read(fromClient, Int(head, 0) - 8);
                    toServer.Write(rest, 0, rest.Length);
                } while (code == SslRequest || code == GssEncRequest);

                while (true)
                {
                    byte[] head = Read(fromClient, 5);
                    byte[] body = Read(fromClient, Int(head, 1) - 4);
                    if (head[0] == 'Q' || head[0] == 'P')
                        body = Rewrite(body, head[0] == 'P');
                    byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length + 4));
                    Array.Copy(length, 0, head, 1, 4);
                    toServer.Write(head, 0, 5);
                    toServer.Write(body, 0, body.Length);
                }
            }
            catch (IOException)
            {
                // Either side closed the connection.
            }
        }
    }

    /// <summary>
    /// A Query body is the SQL text and a zero byte; a Parse body is the statement's name, a
    /// zero byte, the SQL text, a zero byte and the parameter types.
    /// </summary>
    static byte[] Rewrite(byte[] body, bool parse)
    {
        int start = parse ? Array.IndexOf(body, (byte)0) + 1 : 0;
        int end = Array.IndexOf(body, (byte)0, start);
        string sql = Encoding.UTF8.GetString(body, start, end - start);
        string rewritten = Exec.Replace(sql, "select * from $1($2)");
        if (rewritten == sql)
            return body;
        byte[] text = Encoding.UTF8.GetBytes(rewritten);
        byte[] result = new byte[body.Length - (end - start) + text.Length];
        Array.Copy(body, 0, result, 0, start);
        Array.Copy(text, 0, result, start, text.Length);
        Array.Copy(body, end, result, start + text.Length, body.Length - end);
        return result;
    }

    static byte[] Read(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0)
                throw new EndOfStreamException();
        return buffer;
    }

    static int Int(byte[] buffer, int offset)
    {
        return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, offset));
    }
}
