/*
 * Drives TCPClientZ.TCPClient.SendReceive end to end against the local FrontServer. The static
 * constructor starts that server once, on the port named in TCPPublic.ini, with its files in a
 * fresh temporary folder. Every test signs in first because all tests share the client's static
 * _tellerNo field, which SignInIsNeededFirst clears by reflection. Together the tests check record
 * order, uploads by way 1, downloads by way 2, and the -1 and -2 failure codes.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace TCPClient.Tests
{
    public class TCPClientTests
    {
        /// <summary>
        /// A new GUID folder for each test process keeps files from earlier runs out of the
        /// assertions.
        /// </summary>
        static readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        static readonly string folder = Path.Combine(root, "files");

        static TCPClientTests()
        {
            string ini = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TCPPublic.ini"));
            // Takes everything after "ServerPort=" to the end of the file, so the number parses
            // only when that key is on the last line. 11 is the length of "ServerPort=".
            int port = Convert.ToInt32(ini.Substring(ini.IndexOf("ServerPort=") + 11).Trim());
            FrontServer.Program.Start(port, folder);
        }

        static int Call(string tranCode, int tranWay, string[] sendData, string[] fileName, out string[] reciveData, out string[] fileNameD)
        {
            return new TCPClientZ.TCPClient().SendReceive(tranCode, tranWay, sendData, fileName, out reciveData, out fileNameD);
        }

        static void SignIn()
        {
            string[] reciveData, fileNameD;
            Assert.Equal(0, Call("10001", 2, new string[] { "0101|T001" }, new string[0], out reciveData, out fileNameD));
        }

        [Fact]
        public void SignInIsNeededFirst()
        {
            // With _tellerNo set to an empty string, the next call is expected to return -1 with
            // the not-signed-in message until SignIn runs.
            typeof(TCPClientZ.TCPClient).GetField("_tellerNo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            string[] reciveData, fileNameD;
            Assert.Equal(-1, Call("20001", 2, new string[] { "a" }, new string[0], out reciveData, out fileNameD));
            Assert.Equal("柜员未签到", reciveData[0]);
            SignIn();
            Assert.Equal(0, Call("20001", 2, new string[] { "a" }, new string[0], out reciveData, out fileNameD));
        }

        [Fact]
        public void RecordsComeBackInOrder()
        {
            SignIn();
            string[] reciveData, fileNameD;
            Assert.Equal(0, Call("20001", 2, new string[] { "acct|100", "存款摘要" }, new string[0], out reciveData, out fileNameD));
            Assert.Equal(new string[] { "acct|100", "存款摘要" }, reciveData);
        }

        [Fact]
        public void UploadStoresFilesByteForByte()
        {
            SignIn();
            // Random bytes of 70000 and a short body holding 0, 255, CR and LF check that no byte
            // is altered or cut off on upload.
            byte[][] bodies = { new byte[70000], new byte[] { 0, 255, 13, 10 } };
            new Random(1).NextBytes(bodies[0]);
            string[] names = { Path.Combine(root, "up1.bin"), Path.Combine(root, "up2.bin") };
            File.WriteAllBytes(names[0], bodies[0]);
            File.WriteAllBytes(names[1], bodies[1]);
            string[] reciveData, fileNameD;
            Assert.Equal(0, Call("20002", 1, new string[] { "r" }, names, out reciveData, out fileNameD));
            Assert.Equal(bodies[0], File.ReadAllBytes(Path.Combine(folder, "up1.bin")));
            Assert.Equal(bodies[1], File.ReadAllBytes(Path.Combine(folder, "up2.bin")));
        }

        [Fact]
        public void NamedFilesAreReceived()
        {
            SignIn();
            File.WriteAllText(Path.Combine(folder, "d1.txt"), "对账单");
            // A 70000-byte body is larger than one 65536-byte read chunk.
            File.WriteAllBytes(Path.Combine(folder, "d2.bin"), new byte[70000]);
            string[] reciveData, fileNameD;
            Assert.Equal(2, Call("20003", 2, new string[] { "r" }, new string[] { "d1.txt", "d2.bin" }, out reciveData, out fileNameD));
            Assert.Equal(new string[] { "r" }, reciveData);
            // Downloaded files are expected under a receive folder in the current directory, not
            // in the server folder.
            string receive = Path.Combine(Directory.GetCurrentDirectory(), "receive");
            Assert.Equal(Path.Combine(receive, "d1.txt"), fileNameD[0]);
            Assert.Equal(Path.Combine(receive, "d2.bin"), fileNameD[1]);
            Assert.Equal("对账单", File.ReadAllText(fileNameD[0]));
            Assert.Equal(new byte[70000], File.ReadAllBytes(fileNameD[1]));
        }

        [Fact]
        public void FailuresAreReported()
        {
            SignIn();
            string[] reciveData, fileNameD;
            // A name the server cannot find is expected to give -1, with the server's message
            // naming the file.
            Assert.Equal(-1, Call("20003", 2, new string[0], new string[] { "nope.txt" }, out reciveData, out fileNameD));
            Assert.Contains("nope.txt", reciveData[0]);

            // x sits one level above the server folder, so the server finds ../x and sends it. The
            // client is expected to refuse the name with -2 and write nothing outside its receive
            // folder.
            File.WriteAllText(Path.Combine(root, "x"), "outside");
            Assert.Equal(-2, Call("20003", 2, new string[0], new string[] { "../x" }, out reciveData, out fileNameD));
            Assert.Contains("接收文件名非法", reciveData[0]);
            Assert.False(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "x")));

            // A missing local upload file and a six-character code are both expected to give -2;
            // the header's code field is five bytes wide. The format message is checked only for
            // the code.
            Assert.Equal(-2, Call("20002", 1, new string[0], new string[] { Path.Combine(root, "missing.bin") }, out reciveData, out fileNameD));
            Assert.Equal(-2, Call("200011", 2, new string[0], new string[0], out reciveData, out fileNameD));
            Assert.Contains("包头格式转换错误", reciveData[0]);
        }
    }
}
