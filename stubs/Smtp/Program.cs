// Stand-in for the farm's outgoing SMTP server: the program. See Server.cs and the README.
using System;
using System.Threading;

namespace SmtpStandIn
{
    static class Program
    {
        /// <summary>mono SmtpStandIn.exe --port N --pickup DIR (or ZENVERA_SMTP_PORT, default 2525)</summary>
        static int Main(string[] args)
        {
            string port = Environment.GetEnvironmentVariable("ZENVERA_SMTP_PORT") ?? "2525";
            string pickup = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                {
                    port = args[i + 1];
                }
                else if (args[i] == "--pickup")
                {
                    pickup = args[i + 1];
                }
            }
            if (pickup == null)
            {
                Console.Error.WriteLine("usage: mono SmtpStandIn.exe --port N --pickup DIR");
                return 2;
            }
            Console.WriteLine("SMTP stand-in on 127.0.0.1:{0}, mail to {1}", new Server(pickup).Start(int.Parse(port)), pickup);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
