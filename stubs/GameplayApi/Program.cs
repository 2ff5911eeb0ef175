// Stand-in for the game-data web API (GameplayApi) that TELVIRIX.Core talks to.
// Usage: dotnet run --project stubs/GameplayApi -- --urls http://127.0.0.1:5123 --data stubs/GameplayApi/data
// The library's API address is then http://127.0.0.1:5123/api/
using System;
using System.Threading;

namespace GameplayApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string urls = "http://127.0.0.1:5123";
            string dataDir = "data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--urls") urls = args[i + 1];
                if (args[i] == "--data") dataDir = args[i + 1];
            }

            using (var server = new GameplayApiServer(urls, dataDir))
            {
                server.Start();
                Console.WriteLine($"Gameplay API stand-in listening on {urls}/api/ serving {dataDir}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
