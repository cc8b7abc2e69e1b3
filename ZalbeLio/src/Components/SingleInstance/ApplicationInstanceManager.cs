/*
 * Keeps one running copy of a program per machine and name, and forwards each later launch's
 * command line to that copy. A named event identifies the copy: the launch that cannot open the
 * event creates it, starts a thread-pool wait on it and publishes an InstanceProxy singleton over
 * an IPC channel. A later launch calls that proxy to overwrite InstanceProxy's static fields in
 * the first process, then sets the event. The wait fires, and the callback receives those stored
 * arguments. ReleaseCurrentInstance undoes the registration.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Security.Permissions;

namespace ZalbeLio.Components.SingleInstance
{
  public static class ApplicationInstanceManager
  {
    internal static IpcServerChannel ServerChannel = null;

    public static bool CreateSingleInstance(string name, EventHandler<InstanceCallbackEventArgs> callback)
    {
      EventWaitHandle eventWaitHandle = null;
      // The name is scoped by machine name, e.g. "PC1-MyApp", and is rebuilt the same way in
      // ReleaseCurrentInstance.
      string eventName = string.Format("{0}-{1}", Environment.MachineName, name);

      InstanceProxy.IsFirstInstance = false;
      InstanceProxy.CommandLineArgs = Environment.GetCommandLineArgs();

      try
      {
        // OpenExisting throws when no event of that name exists, so reaching the catch means no
        // other copy holds it.
        eventWaitHandle = EventWaitHandle.OpenExisting(eventName);
      }
      catch
      {
        InstanceProxy.IsFirstInstance = true;
      }

      if (InstanceProxy.IsFirstInstance)
      {
        eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
        // An infinite timeout and executeOnlyOnce false keep the wait armed, so the callback
        // runs on every later launch, not just the first.
        InstanceProxy.Handle = ThreadPool.RegisterWaitForSingleObject(eventWaitHandle, WaitOrTimerCallback, callback, Timeout.Infinite, false);
        eventWaitHandle.Close();
        RegisterRemoteType(name);
      }
      else
      {
        // The arguments must reach the first process before the event is set. Otherwise its
        // callback would read the old values.
        UpdateRemoteObject(name);

        if (eventWaitHandle != null)
          eventWaitHandle.Set();
      }

      return InstanceProxy.IsFirstInstance;
    }

    public static void ReleaseCurrentInstance(string name)
    {
      string eventName = string.Format("{0}-{1}", Environment.MachineName, name);

      EventWaitHandle eventWaitHandle;
      try
      {
        eventWaitHandle = EventWaitHandle.OpenExisting(eventName);

      }
      catch (Exception)
      {
        eventWaitHandle = null;
      }

      if (eventWaitHandle != null)
      {
        InstanceProxy.Handle.Unregister(eventWaitHandle);
        eventWaitHandle.Set();
        eventWaitHandle.Close();
      }

      ChannelServices.UnregisterChannel(ServerChannel);

    }

    private static void UpdateRemoteObject(string uri)
    {
      IpcClientChannel ipcClientChannel = null;

      try
      {
        ipcClientChannel = new IpcClientChannel();
      }
      catch (Exception ex)
      {
        Debug.WriteLine("COULD NOT CREATE CLIENT CHANNEL " + ex.Message);
        return;
      }

      ChannelServices.RegisterChannel(ipcClientChannel, true);

      // This URI must match the server channel name (machine name plus name) and the well-known
      // service name registered in RegisterRemoteType.
      InstanceProxy instanceProxy = Activator.GetObject
        (
        typeof(InstanceProxy),
        string.Format("ipc://{0}{1}/{1}", Environment.MachineName, uri)
        ) as InstanceProxy;

      try
      {
        if (instanceProxy != null)
          instanceProxy.SetCommandLineArgs(InstanceProxy.IsFirstInstance, InstanceProxy.CommandLineArgs);
      }
      catch (Exception) { }

      ChannelServices.UnregisterChannel(ipcClientChannel);

    }

    private static void RegisterRemoteType(string uri)
    {
      try
      {
        ServerChannel = new IpcServerChannel(Environment.MachineName + uri);
      }
      catch (Exception)
      {
      }
      // If the channel could not be created, no service is published, and later launches' proxy
      // calls fail inside their own catch.
      if (ServerChannel != null)
      {
        ChannelServices.RegisterChannel(ServerChannel, true);
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(InstanceProxy), uri, WellKnownObjectMode.Singleton);
        Process process = Process.GetCurrentProcess();
        process.Exited +=
          delegate
          {
            ChannelServices.UnregisterChannel(ServerChannel);
          };
      }
    }

    private static void WaitOrTimerCallback(object state, bool timedOut)
    {
      // state is the delegate passed at registration. Anything else makes this a no-op, and the
      // delegate itself is passed as sender.
      EventHandler<InstanceCallbackEventArgs> callback = state as EventHandler<InstanceCallbackEventArgs>;
      if (callback == null)
        return;

      callback(state, new InstanceCallbackEventArgs(InstanceProxy.IsFirstInstance, InstanceProxy.CommandLineArgs));
    }
  }

  /// <summary>
  /// Its static properties are the shared state: written locally by CreateSingleInstance, remotely
  /// by SetCommandLineArgs, and read by WaitOrTimerCallback.
  /// </summary>
  [Serializable, PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
  class InstanceProxy : MarshalByRefObject
  {
    public static bool IsFirstInstance { get; internal set; }
    public static System.Threading.RegisteredWaitHandle Handle { get; internal set; }
    public static string[] CommandLineArgs { get; internal set; }

    public void SetCommandLineArgs(bool isFirstInstance, string[] commandLineArgs)
    {
      InstanceProxy.IsFirstInstance = isFirstInstance;
      InstanceProxy.CommandLineArgs = commandLineArgs;
    }
  }

  public class InstanceCallbackEventArgs : EventArgs
  {
    /// <summary>
    /// Internal, so only this assembly creates these arguments, from InstanceProxy's stored values.
    /// </summary>
    internal InstanceCallbackEventArgs(bool isFirstInstance, string[] commandLineArgs)
    {
      this.IsFirstInstance = isFirstInstance;
      this.CommandLineArgs = commandLineArgs;
    }

    public bool IsFirstInstance { get; private set; }
    public string[] CommandLineArgs { get; private set; }
  }
}
