// SQL Server stand-in (stands in for Microsoft SQL Server, which cannot run here): the program's entry
// point. It starts the TDS server on 127.0.0.1 at the port given by --port or ZENVERA_SQL_PORT, with the
// SQLite database files in the folder given by --data or ZENVERA_SQL_DATA, and runs until stopped.
using System;
using System.Threading;

namespace SqlServerStandIn
{
	static class Program
	{
		static int Usage()
		{
			Console.Error.WriteLine("usage: mono SqlServerStandIn.exe --port N --data DIR   (or set ZENVERA_SQL_PORT and ZENVERA_SQL_DATA)");
			return 2;
		}

		static int Main(string[] args)
		{
			string port = null, data = null;
			for (int i = 0; i < args.Length; i += 2)
			{
				if (i + 1 >= args.Length) return Usage();
				if (args[i] == "--port") port = args[i + 1];
				else if (args[i] == "--data") data = args[i + 1];
				else return Usage();
			}
			port = port ?? Environment.GetEnvironmentVariable("ZENVERA_SQL_PORT");
			data = data ?? Environment.GetEnvironmentVariable("ZENVERA_SQL_DATA");
			int p;
			if (string.IsNullOrEmpty(data) || !int.TryParse(port, out p) || p < 0 || p > 65535) return Usage();
			var server = new Server(data);
			int bound = server.Start(p);
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + bound + " (data: " + data + ")");
			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			stop.WaitOne();
			server.Stop();
			return 0;
		}
	}
}
