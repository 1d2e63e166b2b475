// 银行前置交易服务器的替身（stand-in），仅供示例和测试：只在127.0.0.1上监听，
// 每个连接一笔交易，方式1存文件，方式2回送文件，其余原样回送记录。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GeneralLibrary;

namespace FrontServer
{
    public class Program
    {
        static int[] head = { 6, 6, 5, 1, 23, 3, 10 };

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? Convert.ToInt32(args[0]) : 9527, args.Length > 1 ? args[1] : "files");
            Thread.Sleep(Timeout.Infinite);
        }

        //绑定端口，在后台线程上逐笔处理交易
        public static void Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(delegate ()
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        client.ReceiveTimeout = 10000;
                        try
                        {
                            Serve(client.GetStream(), folder);
                        }
                        catch (Exception error)
                        {
                            Console.WriteLine("交易失败：" + error.Message);
                        }
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        static void Serve(NetworkStream stream, string folder)
        {
            string[] h = new string[head.Length];
            byte[] buf = Read(stream, 54);
            int index = 0;
            for (int i = 0; i < head.Length; i++)
            {
                h[i] = Encoding.Default.GetString(buf, index, head[i]).Trim();
                index += head[i];
            }
            string[] records = new string[Convert.ToInt32(h[1])];
            for (int i = 0; i < records.Length; i++)
            {
                records[i] = ReadRecord(stream);
            }
            string list = (h[3] == "1" || h[3] == "2") ? ReadRecord(stream) : "0";
            string[] names = list.Split('|');
            Console.WriteLine("交易{0} 方式{1} 终端{2} 网点{3} 柜员{4} 记录{5} 文件{6}", h[2], h[3], h[4], h[5], h[6], records.Length, list);

            if (h[3] == "1")
            {
                for (int i = 0; i < Convert.ToInt32(names[0]); i++)
                {
                    File.WriteAllBytes(Path.Combine(folder, names[2 * i + 1]), Read(stream, Convert.ToInt32(names[2 * i + 2])));
                }
            }
            string reply = null;
            if (h[3] == "2" && names[0] != "0")
            {
                reply = names[0];
                for (int i = 1; i < names.Length; i++)
                {
                    string path = Path.Combine(folder, names[i]);
                    if (!File.Exists(path))
                    {
                        SendHead(stream, 1, "00001", "0");
                        SendRecord(stream, "文件不存在：" + names[i]);
                        return;
                    }
                    reply += "|" + names[i] + "|" + new FileInfo(path).Length;
                }
            }
            SendHead(stream, records.Length, "00000", reply == null ? "0" : "2");
            foreach (string record in records)
            {
                SendRecord(stream, record);
            }
            if (reply != null)
            {
                SendRecord(stream, reply);
                for (int i = 1; i < names.Length; i++)
                {
                    byte[] body = File.ReadAllBytes(Path.Combine(folder, names[i]));
                    stream.Write(body, 0, body.Length);
                }
            }
        }

        static void SendHead(NetworkStream stream, int count, string status, string ret)
        {
            string[] fields = { "54", count.ToString(), status, ret, "", "", "" };
            for (int i = 0; i < head.Length; i++)
            {
                byte[] buf = new byte[head[i]];
                Gereral.BufToByte(fields[i], buf, head[i], ' ', 0);
                stream.Write(buf, 0, buf.Length);
            }
        }

        static void SendRecord(NetworkStream stream, string record)
        {
            byte[] data = Encoding.Default.GetBytes(record);
            byte[] buf = new byte[6];
            Gereral.BufToByte(data.Length.ToString(), buf, 6, ' ', 0);
            stream.Write(buf, 0, buf.Length);
            stream.Write(data, 0, data.Length);
        }

        static string ReadRecord(NetworkStream stream)
        {
            return Encoding.Default.GetString(Read(stream, Convert.ToInt32(Encoding.Default.GetString(Read(stream, 6)).Trim())));
        }

        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            stream.ReadExactly(buf, 0, count);
            return buf;
        }
    }
}
