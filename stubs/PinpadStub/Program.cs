// Console front of the pinpad stand-in (a device stand-in, not the real pinpad): speaks the pinpad
// protocol on stdin/stdout, so that socat can put it behind a pseudo-terminal. With --control FILE
// it reads lines such as "SwipeCard %B4111...^NAME^...?" from FILE (a FIFO) and calls the public
// method of PinpadDevice with that name and those space-separated words as string arguments.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace PinpadStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PinpadDevice device = new PinpadDevice(Console.OpenStandardInput(), Console.OpenStandardOutput());
            int control = Array.IndexOf(args, "--control");
            if (control >= 0 && control + 1 < args.Length)
            {
                string path = args[control + 1];
                Thread thread = new Thread(() => ReadControl(device, path));
                thread.IsBackground = true;
                thread.Start();
            }
            device.Run();
        }

        private static void ReadControl(PinpadDevice device, string path)
        {
            while (true)
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length == 0)
                        {
                            continue;
                        }
                        try
                        {
                            object[] arguments = new object[words.Length - 1];
                            Array.Copy(words, 1, arguments, 0, arguments.Length);
                            typeof(PinpadDevice).InvokeMember(words[0], BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, device, arguments);
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("control: " + line + ": " + (e.InnerException ?? e).Message);
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }
    }
}
