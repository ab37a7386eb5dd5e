using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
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

        /// <summary>Starts a stand-in server; with a key it refuses requests that do not carry it.</summary>
        public static string StartServer(string key = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            new Thread(() => LlmServer.Program.Main(key == null ? new[] { port } : new[] { port, key })) { IsBackground = true }.Start();
            Thread.Sleep(300);
            return port;
        }

        /// <summary>A fresh colony with default settings (the window's tab and test status included) and the primer already written, through the host's own start.</summary>
        public static void NewColony(Action<FictionPrimerSettings> configure = null, string port = null)
        {
            GC.KeepAlive(typeof(FictionPrimerMod));   // the mod's assembly is loaded before the host loads the mod folder
            if (FictionPrimerMod.Settings == null) Program.Start(Port);   // loads the mod folder once
            var defaults = new FictionPrimerSettings();
            foreach (var f in typeof(FictionPrimerSettings).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                f.SetValue(FictionPrimerMod.Settings, f.GetValue(defaults));
            configure?.Invoke(FictionPrimerMod.Settings);
            Program.Start(port ?? Port);
        }

        /// <summary>Runs host commands, each followed by a settled frame; returns what the host printed.</summary>
        public static string Do(params string[] commands)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (var c in commands)
                {
                    Program.Run(c.Split(new[] { ' ' }, 2));
                    Program.Settle();
                }
            }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public static T Letter<T>() where T : Letter => Find.LetterStack.LettersListForReading.OfType<T>().LastOrDefault();
    }
}
