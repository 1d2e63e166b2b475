// 示例：Client SIGNIN CODE WAY NAMES [RECORD...]，SIGNIN为""时不签到
using System;
using TCPClientZ;

namespace Client
{
    class Program
    {
        static void Main(string[] args)
        {
            TCPClient client = new TCPClient();
            // An empty first argument skips sign-in. Otherwise it is sent as the single record of
            // transaction 10001 by way 2, ahead of the main call, and its result is only printed,
            // never checked.
            if (args[0] != "")
            {
                Run(client, "10001", 2, new string[] { args[0] }, new string[0]);
            }
            // Arguments from the fifth on become the records, so Client "" 20001 2 "" a b sends
            // records a and b. An empty fourth argument means no files; otherwise it is split on
            // '|'.
            string[] records = new string[args.Length - 4];
            Array.Copy(args, 4, records, 0, records.Length);
            Run(client, args[1], Convert.ToInt32(args[2]), records, args[3] == "" ? new string[0] : args[3].Split('|'));
        }

        static void Run(TCPClient client, string tranCode, int tranWay, string[] sendData, string[] fileName)
        {
            string[] reciveData;
            string[] fileNameD;
            int ret = client.SendReceive(tranCode, tranWay, sendData, fileName, out reciveData, out fileNameD);
            Console.WriteLine(tranCode + ": " + ret);
            foreach (string line in reciveData)
            {
                Console.WriteLine(line);
            }
            // Received file paths are printed only when the call returns 2.
            if (ret == 2)
            {
                foreach (string path in fileNameD)
                {
                    Console.WriteLine(path);
                }
            }
        }
    }
}
