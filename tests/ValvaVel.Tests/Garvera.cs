/*
 * Shared test helpers. A static constructor registers one GarveraServiceProxy in Ioc.Default as
 * the IGarveraServiceProxy singleton, so code that resolves the service gets the same proxy the
 * tests drive. Wait polls a condition until it holds or a timeout fails the test. WithNetwork
 * swaps GarveraNetwork.json for one action and always restores it. Parallel runs are turned off
 * because every test shares the one proxy, its connection and that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using ValvaVel.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvaVel.Tests
{
    // The program as App joins it: one GarveraServiceProxy in Ioc.Default, driving the bridge stand-in.
    internal static class Garvera
    {
        public static readonly GarveraServiceProxy Proxy = new GarveraServiceProxy();
        /// <summary>
        /// This file sits beside the test binaries, which is where ValvaVelBridging reads it from.
        /// </summary>
        public static readonly string NetworkFile = Path.Combine(AppContext.BaseDirectory, "GarveraNetwork.json");

        static Garvera()
        {
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton<IGarveraServiceProxy>(Proxy)
                .BuildServiceProvider());
        }

        public static void Wait(Func<bool> condition, string what, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before each sleep, so a condition that already holds
            // returns at once.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public static Machine NewMachine(string ip, Machine.ConnexionMode mode = Machine.ConnexionMode.WebSocket, string name = null)
        {
            return new Machine("", ip, name ?? ip, 0, mode, "", 0, 0, "", "", 0, "", "");
        }

        // Connects to the machine at that ip, as IpConnectionView does, and waits for its state.
        public static Machine Connect(string ip, string name = null)
        {
            Machine machine = NewMachine(ip, Machine.ConnexionMode.WebSocket, name);
            Proxy.Connect(machine);
            Wait(() => machine.IsInitialized && machine.CurrentPreset != null && machine.ClockStatus != null, "the machine at " + ip);
            return machine;
        }

        // Runs the action with the stand-in's network file replaced by the given content, or removed when null.
        public static void WithNetwork(string content, Action action)
        {
            // The file is read before the try block, so a missing file throws before anything is
            // deleted.
            string saved = File.ReadAllText(NetworkFile);
            try
            {
                File.Delete(NetworkFile);
                if (content != null)
                {
                    File.WriteAllText(NetworkFile, content);
                }
                action();
            }
            finally
            {
                File.WriteAllText(NetworkFile, saved);
            }
        }
    }
}
