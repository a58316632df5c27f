/*
 * Loads a recurring task plugin from an assembly path held in the current application domain's
 * data, and exposes it through a wrapper whose members forward to it. TraceMarshallerListener,
 * registered with Trace in the wrapper's domain, relays each message to a TraceMarshaller, which
 * writes it to Trace wherever it was created. Both remotable classes return a null lease, so their
 * proxies never expire.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace OnlineBackupMonitorPluginInterfaces
{
  public class TraceMarshaller : MarshalByRefObject
  {
    public override Object InitializeLifetimeService()
    {
      return null;
    }

    public void Write(string message)
    {
      Trace.Write(message);
    }

    public void WriteLine(string message)
    {
      Trace.WriteLine(message);
    }

    public void TraceError(string message)
    {
      Trace.TraceError(message);
    }

    public void TraceError(string message, params object[] args)
    {
      Trace.TraceError(message, args);
    }

    public void TraceWarning(string message)
    {
      Trace.TraceWarning(message);
    }

    public void TraceWarning(string message, params object[] args)
    {
      Trace.TraceWarning(message, args);
    }

    public void TraceInformation(string message)
    {
      Trace.TraceInformation(message);
    }

    public void TraceInformation(string message, params object[] args)
    {
      Trace.TraceInformation(message, args);
    }
  }
  
  public class TraceMarshallerListener : TraceListener
  {
    private TraceMarshaller Marshaller { get; set; }

    public TraceMarshallerListener(TraceMarshaller marshaller)
    {
      Marshaller = marshaller;
    }

    public override void Write(string message)
    {
      Marshaller.Write(message);
    }

    public override void WriteLine(string message)
    {
      Marshaller.WriteLine(message);
    }

    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
    {
      // Only Error, Warning and Information keep their level when relayed to the marshaller.
      switch (eventType)
      {
        case TraceEventType.Error:
          Marshaller.TraceError(message);
          break;

        case TraceEventType.Warning:
          Marshaller.TraceWarning(message);
          break;

        case TraceEventType.Information:
          Marshaller.TraceInformation(message);
          break;

        default:
          // The base class formats the event and writes it through this listener's Write and
          // WriteLine overrides, so the text still reaches the marshaller, but without a level.
          base.TraceEvent(eventCache, source, eventType, id, message);
          break;
      }
    }

    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
    {
      switch (eventType)
      {
        case TraceEventType.Error:
          Marshaller.TraceError(format, args);
          break;

        case TraceEventType.Warning:
          Marshaller.TraceWarning(format, args);
          break;

        case TraceEventType.Information:
          Marshaller.TraceInformation(format, args);
          break;

        default:
          base.TraceEvent(eventCache, source, eventType, id, format, args);
          break;
      }
    }
  }

  public class OnlineBackupRecurringTaskPluginWrapper : MarshalByRefObject
  {
    protected internal IOnlineBackupRecurringTaskPlugin ActualPlugin { get; set; }

    public OnlineBackupRecurringTaskPluginWrapper()
    {
      // The host must store the assembly path under this key before creating the wrapper; if it is
      // missing, fileName is null and Replace throws.
      var filePath = (string)AppDomain.CurrentDomain.GetData("PluginFilePath");

      var fileName        = Path.GetFileNameWithoutExtension(filePath);
      // For Foo.MonitorPlugin.dll, fileName is Foo.MonitorPlugin and the type loaded is
      // Foo.MonitorPlugin.Foo.
      var componentToLoad = String.Format("{0}.{1}", fileName, fileName.Replace(".MonitorPlugin", ""));

      var assembly = Assembly.LoadFrom(filePath);

      // If no such type exists, ActualPlugin stays null for VerifyPlugin to report; a type that
      // does not implement the interface throws InvalidCastException here.
      ActualPlugin = (IOnlineBackupRecurringTaskPlugin)assembly.CreateInstance(componentToLoad);
    }

    public override Object InitializeLifetimeService()
    {
      return null;
    }

    private List<TraceMarshallerListener> m_listeners = new List<TraceMarshallerListener>();

    /// <summary>
    /// Each call registers one more listener, so two calls relay every message twice.
    /// </summary>
    public void SetupListeners(TraceMarshaller traceMarshaller)
    {
      var listener = new TraceMarshallerListener(traceMarshaller);
      m_listeners.Add(listener);
      Trace.Listeners.Add(listener);
    }

    /// <summary>
    /// The forwarding members below throw NullReferenceException when ActualPlugin is null, so
    /// check this first.
    /// </summary>
    public bool VerifyPlugin()
    {
      return ActualPlugin != null;
    }

    public int PollIntervalMsecs
    {
      get
      {
        return ActualPlugin.PollIntervalMsecs;
      }
    }

    public void Setup(EventLog log)
    {
      ActualPlugin.Setup(log);
    }

    /// <summary>
    /// Blocks until the plugin's Run returns.
    /// </summary>
    public void Run(ManualResetEvent cancelEvent)
    {
      ActualPlugin.Run(cancelEvent);
    }

    public void TearDown()
    {
      ActualPlugin.TearDown();
    }
  }
}
