// The phone's launcher (stand-in): starts the app the way the phone does, prints the screen, then takes
// one command a line from standard input (tap, type, select, back, start, resume, ok, cancel, quit).
using System;
using System.Reflection;
using System.Text;
using System.Windows;
using WindowsPhone;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Phone.AskUser = screen =>
        {
            Console.WriteLine(screen);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                if (line.Trim() == "ok") return MessageBoxResult.OK;
                if (line.Trim() == "cancel") return MessageBoxResult.Cancel;
                Console.WriteLine("A message box is showing: ok or cancel.");
            }
            return MessageBoxResult.OK;
        };
        Phone.Start(Assembly.Load(args.Length > 0 ? args[0] : "WPPhoneRingPanorama"));
        Console.WriteLine(Phone.Screen());
        string command;
        while (!Phone.Ended && (command = Console.ReadLine()) != null && command.Trim() != "quit")
        {
            if (command.Trim().Length == 0) continue;
            Console.WriteLine("> " + command);
            Console.WriteLine(Phone.Command(command));
        }
        Phone.End();
        return Phone.Crash == null ? 0 : 1;
    }
}
