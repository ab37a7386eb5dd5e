using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FictionPrimer.Tests
{
    /// <summary>Runs the language-model stand-in on a free local port and drives the example host's commands.</summary>
    public static class Host
    {
        public static readonly string Port = StartServer();

        static string StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            new Thread(() => LlmServer.Program.Main(new[] { port })) { IsBackground = true }.Start();
            Thread.Sleep(300);
            return port;
        }

        /// <summary>A fresh colony with the primer already written, through the host's own start.</summary>
        public static void NewColony()
        {
            GC.KeepAlive(typeof(FictionPrimerMod));   // the mod's assembly is loaded before the host loads the mod folder
            Program.Start(Port);
        }

        public static void Do(params string[] commands)
        {
            foreach (var c in commands)
            {
                Program.Run(c.Split(new[] { ' ' }, 2));
                Program.Settle(false);
            }
        }

        public static T Letter<T>() where T : Letter => Find.LetterStack.LettersListForReading.OfType<T>().LastOrDefault();
    }
}
