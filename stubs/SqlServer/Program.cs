// Stand-in for SQL Server (see TdsServer.cs): mono SqlServer.exe PORT DBFILE [SCRIPT.sql]
// With a script the database file is made anew and the script run into it; then it serves until killed.
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT DBFILE [SCRIPT.sql]");
                return 2;
            }
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null);
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:" + server.Port + " over " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
