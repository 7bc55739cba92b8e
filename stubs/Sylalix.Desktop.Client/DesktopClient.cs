// Stand-in for the Sylalix Desktop Client, which is another program: each call only says on
// standard output that it was made, with its arguments and the folder the client was loaded from.
using System;

namespace Sylalix.Desktop.Client
{
    /// <summary>
    /// What the launcher starts.
    /// </summary>
    public static class DesktopClient
    {
        public static void Start(string[] args)
        {
            Console.WriteLine($"DesktopClient.Start({string.Join(" ", args)}) from {AppDomain.CurrentDomain.BaseDirectory}");
        }

        public static void ForceUpdate(string[] args)
        {
            Console.WriteLine($"DesktopClient.ForceUpdate({string.Join(" ", args)}) from {AppDomain.CurrentDomain.BaseDirectory}");
        }
    }

    /// <summary>
    /// What the launcher runs when it uninstalls.
    /// </summary>
    public static class Uninstaller
    {
        public static void Uninstall()
        {
            Console.WriteLine($"Uninstaller.Uninstall() from {AppDomain.CurrentDomain.BaseDirectory}");
        }
    }
}
