using System.Threading;
using TalroZa.SellOut;

namespace QuavilorSystemManager
{
    /// <summary>
    /// Starts the agent as the system service that hosts it would: one attempt, then timers and
    /// network events drive it while the process lives.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // The device registry server to talk to, e.g. http://127.0.0.1:5080
            if (args.Length > 0) { SellOutInfo.serverUrl = args[0]; }

            SellOutManager.Instance.TryAddDevice();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
