// Stands in for the Hermes scheduler service: every pollIntervalMsecs runs the due endpoint events (settings in HermesRunner.exe.config).
using System;
using System.Configuration;
using System.IO;
using System.Threading;

class Program
{
    static void Main()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var runner = new Hermes.EventRunner(Array.ConvertAll(ConfigurationManager.AppSettings["plugins"].Split(';'), p => Path.Combine(dir, p)));
        int poll = Convert.ToInt32(ConfigurationManager.AppSettings["pollIntervalMsecs"]);
        while (true)
        {
            try { runner.RunDueEvents(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            Thread.Sleep(poll);
        }
    }
}
