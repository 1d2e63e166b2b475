/*
 * Wraps one TCP connection to the front server. EstablishConnection reads ServerIP and ServerPort
 * from TCPPublic.ini in the program folder and opens the stream that every send and receive method
 * then uses, so it has to succeed first. Each public method except TCPclose catches any exception,
 * keeps its message in errorMessage and returns -1, or returns 0 on success. Incoming data is
 * parsed as a fixed-width header split by field widths, records each prefixed by a six-byte
 * length, and raw file bodies of a known size.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace TcpPublicLibrary
{
    /// <summary>
    /// 与前置机的一次连接
    /// </summary>
    public class TCPPublic
    {
        //最后一次通讯或文件错误
        public string errorMessage = "";

        private TcpClient client;
        /// <summary>
        /// Null until EstablishConnection succeeds, so any send or receive before that fails with
        /// -1.
        /// </summary>
        private NetworkStream stream;

        //按TCPPublic.ini建立连接
        public int EstablishConnection()
        {
            try
            {
                string ip = null;
                int port = 0;
                // Keys are compared after trimming, and a later duplicate overrides an earlier
                // one. A matching key line without '=', a missing ServerIP, or an unreadable file
                // all end in the catch with -1.
                foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "TCPPublic.ini")))
                {
                    string[] item = line.Split('=');
                    if (item[0].Trim() == "ServerIP")
                    {
                        ip = item[1].Trim();
                    }
                    else if (item[0].Trim() == "ServerPort")
                    {
                        port = Convert.ToInt32(item[1].Trim());
                    }
                }
                client = new TcpClient();
                client.Connect(ip, port);
                stream = client.GetStream();
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        public int SendDataB(byte[] data)
        {
            try
            {
                stream.Write(data, 0, data.Length);
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        public int SendFile(string fileName)
        {
            try
            {
                using (FileStream file = File.OpenRead(fileName))
                {
                    // Writes only the raw bytes with no length prefix, so the receiver has to
                    // learn the size from data sent separately.
                    file.CopyTo(stream);
                }
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        //按各字段宽度拆分包头，去掉补位空格
        public int ReceiveHead(ref string[] head, int[] widths)
        {
            try
            {
                // All fields are read in one block whose size is the sum of the widths, for
                // example widths 6, 6 and 5 read 17 bytes. head must have at least widths.Length
                // slots.
                int size = 0;
                for (int i = 0; i < widths.Length; i++)
                {
                    size += widths[i];
                }
                byte[] buf = Read(size);
                int index = 0;
                for (int i = 0; i < widths.Length; i++)
                {
                    head[i] = Encoding.Default.GetString(buf, index, widths[i]).Trim();
                    index += widths[i];
                }
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        public int ReceiveData(int count, ref string[] data)
        {
            try
            {
                // data must hold at least count entries. A failure partway through leaves the
                // earlier entries already filled.
                for (int i = 0; i < count; i++)
                {
                    data[i] = ReadRecord();
                }
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        public int ReceiveError(ref string message)
        {
            try
            {
                message = ReadRecord();
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        public int ReceiveFile(string fileName, ulong size)
        {
            try
            {
                // Missing parent folders are created first. The body is then read in chunks of at
                // most 65536 bytes, so 70000 bytes arrive as 65536 and then 4464. A size of 0
                // gives an empty file, and a failure partway leaves a partial file.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                using (FileStream file = File.Create(fileName))
                {
                    while (size > 0)
                    {
                        byte[] buf = Read((int)Math.Min(size, 65536));
                        file.Write(buf, 0, buf.Length);
                        size -= (ulong)buf.Length;
                    }
                }
                return 0;
            }
            catch (Exception error)
            {
                errorMessage = error.Message;
                return -1;
            }
        }

        public void TCPclose()
        {
            // Only the client is closed. Calling this before EstablishConnection does nothing.
            if (client != null)
            {
                client.Close();
            }
        }

        //6位长度加数据的一条记录
        private string ReadRecord()
        {
            // The six-byte prefix is decimal text, trimmed so that padding spaces are allowed, and
            // counts bytes, not characters. For example, "5     " reads 5 more bytes. A
            // non-numeric prefix throws FormatException, which the calling method catches.
            int length = Convert.ToInt32(Encoding.Default.GetString(Read(6)).Trim());
            return Encoding.Default.GetString(Read(length));
        }

        //读满count字节，对方提前断开则抛出异常
        private byte[] Read(int count)
        {
            byte[] buf = new byte[count];
            stream.ReadExactly(buf, 0, count);
            return buf;
        }
    }
}
