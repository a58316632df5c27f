// Stands in for the Hermes server: its "EventScheduler" web service on 127.0.0.1:<webServicePort> and its scheduler, which every
// pollIntervalMsecs runs the due endpoint events. Settings in HermesRunner.exe.config; the command line
// [webServicePort [vsaConnectionString [pollIntervalMsecs]]] overrides them. With HERMES_STOP_ON_EOF=1 it ends when its standard input closes.
using System;
using System.Configuration;
using System.IO;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        if (args.Length > 1) Hermes.ADODataManager.ConnectionString = args[1];
        var runner = new Hermes.EventRunner(Array.ConvertAll(ConfigurationManager.AppSettings["plugins"].Split(';'), p => Path.Combine(dir, p)));
        int poll = Convert.ToInt32(args.Length > 2 ? args[2] : ConfigurationManager.AppSettings["pollIntervalMsecs"]);
        int port = Convert.ToInt32(args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["webServicePort"]);
        new Hermes.EventSchedulerService(port);
        Console.WriteLine("Hermes web service listening on http://127.0.0.1:{0}/", port);
        if (Environment.GetEnvironmentVariable("HERMES_STOP_ON_EOF") == "1")
            new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
        while (true)
        {
            try { runner.RunDueEvents(); }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            Thread.Sleep(poll);
        }
    }
}
