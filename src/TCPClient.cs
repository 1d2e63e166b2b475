/*
 * Acts as the client side of a fixed-format TCP exchange. SendReceive builds a 54-byte header of
 * space-padded fields and connects through TCPPublic. It then sends length-prefixed records and an
 * optional file list with files, and reads back the server's header, records and any returned
 * files. Sign-in state lives in two static fields shared by all instances; while the teller number
 * is empty, only transactions 10001 and 10141 are let through. Any exception inside the try block
 * becomes return value -2, with the message in reciveData[0], and the connection is closed
 * afterwards.
 */
using System;
using System.Text;
using TcpPublicLibrary;
using System.IO;
using GeneralLibrary;

namespace TCPClientZ
{
    public class TCPClient
    {
        //包头格式
        int headSize = 0;

        //需要预处理的Ｚ标准包头6位，6位，5位，1位
        //预留字段为端口分配
        //交易码＋交易方式＋前置机．网络ＩＤ＋终端柜员号
        int[] head = { 6, 6, 5, 1, 23, 3, 10 };

        //后续记录包头
        int dataHead = 6;

        //初始化
        public TCPClient()
        {
            for (int i = 0; i < head.Length; i++)
            {
                headSize += head[i];
            }
        }

        /// <summary>
        /// Static, so a sign-in by one instance is seen by every instance; a successful 10001 sets
        /// it to "000".
        /// </summary>
        private static string _netNo = "";
        /// <summary>
        /// Empty until a 10001 transaction succeeds, and the guard in SendReceive rejects other
        /// calls while it is empty.
        /// </summary>
        private static string _tellerNo = "";
        /// <summary>
        /// 终端方法，用于与服务端通讯
        /// </summary>
        /// <param name="tranCode">交易方法 五位交易码</param>
        /// <param name="tranWay">交易方式 １文件传输，２记录传输</param>
        /// <param name="sendData">传输数据</param>
        /// <param name="fileName">文件名（含路径，多个文件以｜分隔）</param>
        /// <param name="reciveData">接收数据</param>
        /// <param name="fileNameD">接收文件名</param>
        /// <returns></returns>
        ///   00000    成功
        ///  -1        服务器通讯失败
        ///  -2        本地使用错误
        ///   其他返回值见服务器错误信息
        public int SendReceive(string tranCode, int tranWay, string[] sendData, string[] fileName, out string[] reciveData, out string[] fileNameD)
        {            
            TCPPublic tc = new TCPPublic();
            byte[] buf;
            int num = 0;
            int ret;//交易状态
            string fileList = null;
            reciveData = null;
            fileNameD = null;

            string[] head = new string[this.head.Length];//发送包头

            // This early return happens before the try block, so no connection is opened and -1 is
            // returned with a message instead of -2.
            if (!(string.Equals(tranCode, "10001")) && !(string.Equals(tranCode, "10141")) && string.Equals(_tellerNo, ""))
            {
                reciveData = new string[1];
                reciveData[0] = "柜员未签到";
                return -1;
            }
            

            try
            {
                head[0] = headSize.ToString();//包头长度
                // Record count; the send loop reads it back from here, so it always equals
                // sendData.Length.
                head[1] = sendData.Length.ToString();//发送记录数
                head[2] = tranCode;//交易码   
                head[3] = tranWay.ToString(); //传输方式            

                //获取终端机网络ＩＤ				
                System.Net.IPHostEntry myEntry;
                myEntry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                // Only IPv4 addresses are kept, and a later match overwrites an earlier one, so
                // the last IPv4 address in the list is sent.
                foreach (System.Net.IPAddress addr in myEntry.AddressList)
                {
                    if (System.Net.Sockets.AddressFamily.InterNetwork.ToString() == addr.AddressFamily.ToString())
                    {
                        head[4] = addr.ToString();
                    }
                }

                head[5] = _netNo;
                head[6] = _tellerNo;


                byte[] buffer = new byte[headSize];
                int index = 0;
                // Each field is padded or converted into its own width and copied at a running
                // offset. For example, the transaction code lands at bytes 12–16, after 6+6 bytes.
                for (num = 0; num < this.head.Length; num++)
                {
                    buf = new byte[this.head[num]];
                    if (Gereral.BufToByte(head[num], buf, this.head[num], ' ', 0) == -1)
                    {
                        throw new Exception("包头格式转换错误");
                    }
                    for (int i = 0; i < buf.Length; i++)
                    {
                        buffer[index + i] = buf[i];
                    }
                    index += this.head[num];
                }               

                if (tranWay == 1)
                {
                    // For way 1 the list is the count followed by name|size pairs, e.g. two files
                    // a.txt (10 bytes) and b.dat (200 bytes) give "2|a.txt|10|b.dat|200". Missing
                    // or empty names throw before any connection is made.
                    fileList = fileName.Length.ToString();
                    for (int i = 0; i < fileName.Length; i++)
                    {
                        if (fileName[i] == null || fileName[i].Length == 0)
                        {
                            throw new ArgumentNullException("文件名非法");
                        }
                        FileInfo file = new FileInfo(fileName[i]);
                        if (!file.Exists)
                        {
                            throw new FileNotFoundException("The file was not found.", fileName[i]);
                        }
                        fileList += "|" + file.Name+"|" + file.Length; 
                    }
                }
                else if (tranWay == 2)
                {
                    // For way 2 the entries are sent as given, with no existence check, after the
                    // count.
                    fileList = fileName.Length.ToString();
                    for (int i = 0; i < fileName.Length; i++)
                    {
                        fileList = fileList + "|" + fileName[i];
                    }
                }

                //建立连接
                if (tc.EstablishConnection() == -1)
                {
                    throw new Exception("通讯连接错误");
                }
                
                //发送包头
                tc.SendDataB(buffer);

                //发送数据
                buf = new byte[dataHead];
                // Each record goes out as a 6-byte length header followed by its bytes. The length
                // counts encoded bytes, not characters.
                for (num = 0; num < Convert.ToInt32(head[1]); num++)
                {
                    byte[] recordBytes = Encoding.Default.GetBytes(sendData[num]);

                    if (Gereral.BufToByte(Convert.ToString(recordBytes.Length), buf, dataHead, ' ', 0) == -1)
                    {
                        throw new Exception("数据记录头转换错误");
                    }
                    tc.SendDataB(buf);

                    tc.SendDataB(recordBytes);
                }

                // The file list is framed like a record. Only way 1 then streams the file
                // contents, in list order.
                if (tranWay == 1)
                {
                    byte[] fileListBytes = Encoding.Default.GetBytes(fileList);
                    if (Gereral.BufToByte(Convert.ToString(fileListBytes.Length), buf, dataHead, ' ', 0) == -1)
                    {
                        throw new Exception("1方式文件记录头转换错误");
                    }

                    tc.SendDataB(buf);

                    tc.SendDataB(fileListBytes);

                    //传输文件
                    for (int i = 0; i < fileName.Length; i++)
                    {
                        tc.SendFile(fileName[i]);
                    }
                }
                else if (tranWay == 2)
                {
                    byte[] fileListBytes = Encoding.Default.GetBytes(fileList);
                    if (Gereral.BufToByte(Convert.ToString(fileListBytes.Length), buf, dataHead, ' ', 0) == -1)
                    {
                        throw new Exception("2方式文件记录头转换错误");
                    }

                    tc.SendDataB(buf);

                    tc.SendDataB(fileListBytes);

                }

                string[] receHead = new string[this.head.Length];
                // The reply header is split with the same field widths; index 2 holds the status
                // and index 3 is used as the return value.
                if (tc.ReceiveHead(ref receHead, this.head) == -1)
                {
                    throw new Exception("接收包头错误");
                }

                //传输成功继续传输
                if (!string.Equals(receHead[2], "00000"))
                {                    
                    // On a non-"00000" status, one error text is read into reciveData[0] and -1 is
                    // returned; finally still closes the connection.
                    reciveData = new string[1];
                    if (tc.ReceiveError(ref reciveData[0]) == -1)
                    {
                        throw new Exception("接收交易失败包出错");
                    }
                    ret = -1;
                    return ret;
                }
                else
                {
                    //记录柜员签到信息
                    if (string.Equals(tranCode, "10001"))
                    {
                        //发送柜员号
                        string[] signIn = sendData[0].Split('|');
                        // Sign-in records are '|'-separated, and the second item is taken as the
                        // teller number, so sendData[0] must contain at least one '|'.
                        _tellerNo = signIn[1];
                        _netNo = "000";
                    }


                    int recnum = Convert.ToInt32(receHead[1]);
                    // The reply's fourth header field becomes the return value and decides whether
                    // files follow.
                    ret = Convert.ToInt32(receHead[3]);

                    //接收记录
                    reciveData = new string[recnum];
                    if (tc.ReceiveData(recnum, ref reciveData) == -1)
                    {
                        throw new Exception("接收记录数据出错");
                    }

                    //接收文件
                    if (ret == 2)
                    {
                        // The file record has the same layout as the way-1 list: count, then name
                        // and size pairs, read at indexes 2i+1 and 2i+2. For i = 1 those are
                        // indexes 3 and 4.
                        string[] recfilename = new string[1];
                        if (tc.ReceiveData(1, ref recfilename) == -1)
                        {
                            throw new Exception("接收文件记录出错");
                        }
                        string[] fileItems = recfilename[0].Split('|');                        
                        num = Convert.ToInt32(fileItems[0]);
                        fileNameD = new string[num];
                        // The trailing separator makes the prefix check in ReceivePath match only
                        // paths inside the folder, not a sibling such as "receive2".
                        string receiveDir = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "receive") + Path.DirectorySeparatorChar);
                        for (int i = 0; i < num; i++)
                        {
                            fileNameD[i] = ReceivePath(receiveDir, fileItems[2 * i + 1]);
                            if (tc.ReceiveFile(fileNameD[i], Convert.ToUInt64(fileItems[2 * i + 2])) == -1)
                            {
                                throw new Exception("接收【" + i.ToString() + "】文件错误");
                            }
                        }
                    }                   
                }                

            }
            catch (Exception error)
            {
                // Every exception in the try block, including validation, connection and parse
                // errors, ends up here; the socket's own message is appended.
                ret = -2;
                reciveData = new string[1];
                reciveData[0] = "【错误：】 " + error.Message + "【SOCKET:】 " + tc.errorMessage;
            }
            finally
            {
                // Runs on success, error return and exception alike.
                tc.TCPclose();
            }
            return ret;
        }

        private static string ReceivePath(string receiveDir, string name)
        {
            // GetFullPath resolves ".." segments first, so "../x" ends outside receiveDir and is
            // rejected.
            string full = Path.GetFullPath(Path.Combine(receiveDir, name));
            // Names that resolve to the folder itself, such as an empty name, are also rejected.
            if (!full.StartsWith(receiveDir, StringComparison.OrdinalIgnoreCase) || full.Length == receiveDir.Length)
            {
                throw new Exception("接收文件名非法");
            }
            return full;
        }



    }
}
