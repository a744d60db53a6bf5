// Stand-in for the media relay server, which cannot be had here: runs RelayServer on 127.0.0.1 until the process is ended.
using System.Threading;

namespace SimpleUdpMediaClient.RelayServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            new RelayServer(args.Length > 0 ? int.Parse(args[0]) : 15103).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
