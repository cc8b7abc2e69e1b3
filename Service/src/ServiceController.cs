/*
 * Runs as a Windows service that sits between a client-facing event receiver and an OpenVpn
 * wrapper. Requests arriving as receiver events (connect, disconnect, firewall lock, name-server
 * changes, TAP adapter settings) are handled here, and events raised by the VPN wrapper become
 * status notifications sent back through the receiver. A connect request first reverts saved
 * name-server changes and stores its parameters in _mLastConnectionParams. It then saves each
 * adapter's old name servers in the settings registry key under NS_<adapter>, sets the requested
 * ones, whitelists the DNS and VPN server addresses, and may lock the firewall before starting the
 * tunnel. Disconnect, drop and error events undo these steps by restoring name servers, flushing
 * DNS and unlocking or re-locking the firewall. Handlers that build status events read
 * _mLastConnectionParams, so they expect a connect request to have set it.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System;
using System.Configuration.Install;
using System.Net.NetworkInformation;
using System.Net;
using System.Collections.Generic;
using System.Linq;

using ZentaVik.Communication;
using ZentaVik.General;
using ZentaVik.VPNServices;

using ZalbeLio.Settings;

using ZalbeLio.Helpers;

namespace Service
{
    public class ServiceController : ServiceBase
    {
        /// <summary>
        /// IP addresses, as strings, that stay reachable while the IPv4 lock is active. This file
        /// only ever adds entries, so addresses whitelisted for earlier connections are still
        /// passed to every later lock.
        /// </summary>
        private static readonly List<string> MLockIpExList = new List<string>();
        /// <summary>
        /// Link to the client side: incoming requests arrive as its events, and outgoing
        /// notifications are sent by calling its On... methods.
        /// </summary>
        private static EventReceiver _mZentaVikCom;
        private readonly FirewallHelper _mFirewallHelper;
        private readonly OpenVpn _mOpenVpnService;
        /// <summary>
        /// Set when a connect request arrives while a tunnel is already up. The tunnel is closed
        /// first, and OnDisconnected then reconnects with _mLastConnectionParams instead of
        /// reporting NoConnection. While set, it also stops the disconnect request handler from
        /// doing its first unconditional unlock.
        /// </summary>
        private bool _mDoConnectOnDisconnect;
        /// <summary>
        /// Tracks whether an IPv4 lock is applied. Newly whitelisted addresses go straight into the
        /// firewall only while this is true, and the lock-status query returns it.
        /// </summary>
        private bool _mInternetLocked;
        /// <summary>
        /// Parameters of the most recent connect request. They are reused for reconnects and for
        /// the server fields of status events, and stay null until the first connect request.
        /// </summary>
        private VpnServerConnectionParams _mLastConnectionParams;
        private IContainer components = null;

        public ServiceController()
        {
            InitializeComponent();
            RegistrySettingsStorage.PreventAutoLoading = true;
            _mFirewallHelper = new FirewallHelper();
            _mOpenVpnService = new OpenVpn(Constants.OpenVpnBinPath);
            _mZentaVikCom = new EventReceiver();
            // Handlers are wired here once per instance, before OnStart makes the receiver active.
            SetupService();
            // Clears name servers that an earlier run may have left on adapters.
            RemoveOldNameServers();
        }

        private void SetupService()
        {
            _mOpenVpnService.OnAuthError += _mOpenVPNService_OnAuthError;
            _mOpenVpnService.OnCertificateMissing += _mOpenVPNService_OnCertificateMissing;
            _mOpenVpnService.OnConnected += _mOpenVPNService_OnConnected;
            _mOpenVpnService.OnConnectedWithErros += _mOpenVPNService_OnConnectedWithErros;
            _mOpenVpnService.OnConnectionDropped += _mOpenVPNService_OnConnectionDropped;
            _mOpenVpnService.OnServerNotReachable += _mOpenVpnService_OnServerNotReachable;
            _mOpenVpnService.OnDisconnected += _mOpenVPNService_OnDisconnected;
            _mOpenVpnService.OnTapUpdateRequired += _mOpenVPNService_OnTAPUpdateRequired;
            _mOpenVpnService.OnTlsError += _mOpenVPNService_OnTLSError;
            _mOpenVpnService.OnDebugDataAvailable += _mOpenVpnService_OnDebugDataAvailable;
            _mOpenVpnService.OnTrafficDataAvailable += _mOpenVpnService_OnTrafficDataAvailable;
            _mOpenVpnService.OnNeedsReconnect += _mOpenVpnService_OnNeedsReconnect;
            _mOpenVpnService.OnMtuError += _mOpenVpnService_OnMtuError;
            _mOpenVpnService.OnOptionsError += _mOpenVpnService_OnOptionsError;
            _mOpenVpnService.OnNetShError += _mOpenVpnService_OnNetShError;

            _mZentaVikCom.OnConnectToVpnServer += _mZentaVikCom_OnConnectToVPNServer;
            _mZentaVikCom.OnDisconnectFromVpnServer += _mZentaVikCom_OnDisconnectFromVPNServer;
            _mZentaVikCom.OnGetConnectionStatus += GetConnectionStatus;
            _mZentaVikCom.OnIsInternetConnectionLocked += _mZentaVikCom_OnIsInternetConnectionLocked;
            _mZentaVikCom.OnLockInternetConnection += LockInternetConnection;
            _mZentaVikCom.OnUnlockInternetConnection += UnlockInternetConnection;
            _mZentaVikCom.OnGetConnectionLog += _mZentaVikCom_OnGetConnectionLog;
            _mZentaVikCom.OnLockInternetConnectionOnConnectionLoose += _mZentaVikCom_OnLockInternetConnectionOnConnectionLoose;
            _mZentaVikCom.OnGetLastConnectionInfos += _mZentaVikCom_OnGetLastConnectionInfos;
            _mZentaVikCom.OnChangeNameServer += ChangeNameServerForAdapter;
            _mZentaVikCom.OnRevertAllNameServerChanges += RevertAllNameServerChanges;
            _mZentaVikCom.OnWhiteListHonstForConnectionLock += _mZentaVikCom_OnWhiteListHonstForConnectionLock;
            _mZentaVikCom.OnSetTapAdapterMediaStatus += _mZentaVikCom_OnSetTapAdapterMediaStatus;
            _mZentaVikCom.OnSetTapAdapterMtu += _mZentaVikCom_OnSetTapAdapterMtu;
            _mZentaVikCom.OnCorrectTapProtocolls += _mZentaVikCom_OnCorrectTapProtocolls;
            _mZentaVikCom.OnCorrectTapProtocollsWithParam += _mZentaVikCom_OnCorrectTapProtocollsWithParam;
            _mZentaVikCom.OnClearDebugLog += _mZentaVikCom_OnClearDebugLog;
        }

        private void _mOpenVpnService_OnTrafficDataAvailable(ulong bytesReceived, ulong bytesSend)
        {
            // Forwards the wrapper's byte counters unchanged.
            var trafficParams = new TrafficChangeParams { BytesReceived = bytesReceived, BytesSend = bytesSend };
            _mZentaVikCom.OnTrafficChanged(trafficParams);
        }

        private void _mOpenVpnService_OnNetShError(object sender)
        {
            // Sets the TAP adapters to disconnected before reporting the route error. That handler
            // only acts when the status is NoConnection, so it does nothing while a tunnel is up.
            _mZentaVikCom_OnSetTapAdapterMediaStatus(MediaStatus.Disconnected);
            _mZentaVikCom.OnNetShRouteError();
        }

        private void _mOpenVpnService_OnOptionsError(object sender)
        {
            // Reports OptionsError with the server fields of the last connect request.
            var param = new ConnectionStatusChangedEventArgs
            {
                CurrentConnectionStatus = ConnectionStatus.OptionsError,
                ServerIp = _mLastConnectionParams.ServerIp,
                ServerName = _mLastConnectionParams.ServerName,
                ServerCountry = _mLastConnectionParams.ServerCountry
            };

            _mZentaVikCom.OnConnectionStatusChanged(param);
        }

        private void _mZentaVikCom_OnClearDebugLog()
        {
            // Locks on the log list itself, the same object the log reader below locks, so
            // clearing and copying cannot overlap.
            lock (_mOpenVpnService.OpenVpnLog)
            {
                _mOpenVpnService.OpenVpnLog.Clear();
            }
        }

        private void _mZentaVikCom_OnCorrectTapProtocolls()
        {
            // Same as the parameterised request with false passed for disableIpV6.
            _mZentaVikCom_OnCorrectTapProtocollsWithParam(false);
        }

        private void _mZentaVikCom_OnCorrectTapProtocollsWithParam(bool disableIpV6)
        {
            // Runs on a new thread so the request returns at once. The bool reaches the worker
            // boxed as an object through the thread start parameter.
            var thrd = new Thread(CorrectProtocollsForAdapter);
            thrd.Start(disableIpV6);
        }

        private void CorrectProtocollsForAdapter(object disableIpV6)
        {
            // The adapter protocols are corrected and the TCP/IP stack is reset only when no
            // tunnel exists. In any other state the request is dropped without notice.
            if (GetConnectionStatus() == ConnectionStatus.NoConnection)
            {
                Helpers.CorrectProtocollsForAdapter((bool)disableIpV6, Helpers.TapV9ComponentId);
                Helpers.ResetTcpIpStack();
            }
        }

        private void _mOpenVpnService_OnMtuError(object sender)
        {
            _mZentaVikCom.OnMtuError();
        }
        
        private void _mZentaVikCom_OnSetTapAdapterMtu(int aMtu)
        {
            // The MTU is applied to every TAP adapter only while disconnected.
            if (GetConnectionStatus() == ConnectionStatus.NoConnection)
            {
                Helpers.SetAllTapV9Mtu(aMtu);
            }
        }

        private void _mZentaVikCom_OnSetTapAdapterMediaStatus(MediaStatus aMediaStatus)
        {
            if (GetConnectionStatus() == ConnectionStatus.NoConnection)
            {
                // Only applied when no connection exists. Connected media status gives the TAP
                // adapters a static IP, and any other value switches them to dynamic.
                Helpers.SetAllTapV9MediaStatus(aMediaStatus, true);
                if (aMediaStatus == MediaStatus.Connected)
                    Helpers.SetAllTapStaticIp();
                else
                    Helpers.SetAllTapDynamicIp();
            }
        }


        private void _mOpenVpnService_OnNeedsReconnect(object sender)
        {
            // Runs the whole connect path again with the stored parameters, including the
            // name-server revert, whitelisting and optional lock.
            _mZentaVikCom_OnConnectToVPNServer(_mLastConnectionParams);
        }

        private void _mZentaVikCom_OnWhiteListHonstForConnectionLock(string aHostOrIp)
        {
            System.Diagnostics.Debug.WriteLine("TRYING TO ADD LIST " + aHostOrIp);
            // Resolves a host name or IP text into addresses. Each address not yet listed is added
            // to the whitelist, with duplicates detected by comparing strings. If the lock is
            // already active, the address also becomes an IPv4 firewall exception at once;
            // otherwise it takes effect with the next LockInternetConnectionIpV4 call.
            var addresses = HelperFunctions.ResolveIp(aHostOrIp, true);

            foreach (var address in addresses)
                if (!MLockIpExList.Contains(address.ToString()))
                {
                    System.Diagnostics.Debug.WriteLine(String.Format("ADDING {0} TO CONNECTION-WHITELIST", address));

                    _mZentaVikCom.OnDebugDataAvailable(String.Format("ADDING {0} TO CONNECTION-WHITELIST", address));
                    MLockIpExList.Add(address.ToString());

                    if (_mInternetLocked) _mFirewallHelper.AddExceptionV4(address.ToString());
                }
        }

        //this function removes all NS from adapters we don't clone
        //in case we had a crash earlier
        private void RemoveOldNameServers()
        {
            var adapterNames = Helpers.GetAllNetworkAdapters();

            foreach (var adapterName in adapterNames)
            {
                var ns = Helpers.GetNsForAdapter(adapterName);

                // If the adapter's name-server value contains any of these three addresses, it is
                // replaced with the two addresses below and the change is announced.
                if (ns.Contains("203.0.113.1") ||
                    ns.Contains("203.0.113.2") ||
                    ns.Contains("203.0.113.3"))
                {
                    Helpers.ChangeNsAndNotify(adapterName, "203.0.113.4", "203.0.113.5");
                }
            }
        }

        /// <summary>
        /// Restores each adapter whose original name servers are saved as an NS_&lt;adapter&gt;
        /// value in the settings key. For example, the value NS_Ethernet restores the adapter named
        /// Ethernet, found by Substring(3). A value is deleted only when ChangeNsAndNotify returns
        /// true, so a failed restore is tried again on the next call.
        /// </summary>
        private void RevertAllNameServerChanges()
        {
            var appKey = SettingsHolder.Settings.GetSettingsKey(true, false);

            if (appKey != null)
            {
                var names = new string[0];

                try
                {
                    // If listing the names fails, names stays empty and nothing is reverted, but
                    // the key is still closed below.
                    names = appKey.GetValueNames();
                }
                catch (Exception ex)
                {
                    _mZentaVikCom.OnDebugDataAvailable(String.Format("COULD NOT REVERT NAMESERVERS, GOT REGISTRY EXCEPTION {0}", ex.Message));
                }

                foreach (var valueName in names)
                {
                    if (valueName.StartsWith("NS_"))
                    {
                        _mZentaVikCom.OnDebugDataAvailable(String.Format("REVERTING NAMESERVERS FOR CONNECTION {0}", valueName.Substring(3)));

                        // The saved string is passed whole as the first name server, with an empty
                        // second one.
                        if (Helpers.ChangeNsAndNotify(valueName.Substring(3), appKey.GetValue(valueName, "").ToString(), String.Empty))
                        {
                            try
                            {
                                appKey.DeleteValue(valueName);
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine("COULD NOT DELETE ENTRY! " + ex.Message);
                            }
                        }
                    }
                }

                appKey.Close();
            }
        }

        /// <summary>
        /// Returns false if the settings key cannot be opened. Otherwise it returns the result of
        /// applying the new servers.
        /// </summary>
        private bool ChangeNameServerForAdapter(NameServerChangeParams nsParams)
        {
            //get app-key
            var appKey = SettingsHolder.Settings.GetSettingsKey(true, false);

            if (appKey != null)
            {
                //save registry if neccessary
                if (appKey.GetValue("NS_" + nsParams.AdapterNameToChange, "NOT_SET").ToString().Equals("NOT_SET", StringComparison.CurrentCultureIgnoreCase))
                {
                    //set store
                    try
                    {
                        appKey.SetValue("NS_" + nsParams.AdapterNameToChange, Helpers.GetNsForAdapter(nsParams.AdapterNameToChange));
                    }
                    catch (Exception ex)
                    {
                        // If saving fails, the adapter is left unchanged, so a later revert cannot
                        // lose its original servers.
                        System.Diagnostics.Debug.WriteLine("COULD NOT ADD NAMESERVER " + ex.Message);
                        appKey.Close();
                        return false;
                    }
                }

                appKey.Close();

                // With an empty second server, Trim removes the trailing space left by joining the
                // two names.
                _mZentaVikCom.OnDebugDataAvailable(String.Format("SETTING NAMESERVERS TO {0} FOR CONNECTION {1}", (nsParams.NameServer1 + " " + nsParams.NameServer2).Trim(), nsParams.AdapterNameToChange));

                return Helpers.ChangeNsAndNotify(nsParams.AdapterNameToChange, nsParams.NameServer1, nsParams.NameServer2);
            }

            return false;
        }

        private VpnServerLastConnectionInfos _mZentaVikCom_OnGetLastConnectionInfos()
        {
            if (_mLastConnectionParams != null)
            {
                // Returns a new object filled by Assign rather than the stored parameters. Before
                // the first connect request it returns null.
                var retVal = new VpnServerLastConnectionInfos();
                retVal.Assign(_mLastConnectionParams);
                return retVal;
            }
            return null;
        }

        private string[] _mZentaVikCom_OnGetConnectionLog()
        {
            string[] retVal;

            lock (_mOpenVpnService.OpenVpnLog)
            {
                // Copies under the same lock used for clearing, so callers get a snapshot that
                // later appends or clears do not change.
                retVal = _mOpenVpnService.OpenVpnLog.ToArray();
            }

            return retVal;
        }

        protected override void OnStart(string[] args)
        {
            // The startup work runs on the thread pool, so OnStart returns as soon as the item is
            // queued. The receiver is switched on, TAP adapters with connected media get their
            // static IP back, and the global settings scope is made writable.
            WaitCallback callback = (e) =>
            {
                _mZentaVikCom.ServiceOn();

                if (Helpers.GetTapV9MediaStatus() == MediaStatus.Connected)
                    Helpers.SetAllTapStaticIp();
                
                SettingsHolder.Settings.SetGlobalScopeReadWriteable();
            };

            ThreadPool.QueueUserWorkItem(callback);
        }

        protected override void OnStop()
        {
            // Clients are told first. The tunnel is then stopped without events, all lock types
            // are removed and the saved name servers are restored, so the machine is left unlocked
            // and with its earlier DNS settings.
            _mZentaVikCom.ServiceOff();

            if (_mOpenVpnService.ConnectStatus != ConnectionStatus.NoConnection)
                _mOpenVpnService.DisconnectFromVpnServer(false);

            UnlockInternetConnection();
            RevertAllNameServerChanges();
        }

        protected override void OnShutdown()
        {
            // Shutdown runs the same cleanup as a normal stop.
            OnStop();
        }

        private void UnlockInternetConnection(bool withSleep, FirewallHelper.LockType lockType)
        {
            // With withSleep set, a new thread waits 2000 ms and then unlocks, so the caller is
            // not blocked. Otherwise the unlock happens right away.
            if (withSleep)
            {
                var thrd = new Thread(_UnlockInternetConnection);
                thrd.Start(lockType);
            }
            else UnlockInternetConnection(lockType);
        }

        private void _UnlockInternetConnection(object lockType)
        {
            Thread.Sleep(2000);
            UnlockInternetConnection((FirewallHelper.LockType) lockType);
        }

        private void UnlockInternetConnection()
        {
            // Removes every lock type and clears _mInternetLocked.
            _mOpenVpnService_OnDebugDataAvailable("!!! UNLOCKING ALL INTERNET-CONNECTIONS !!!");
            _mFirewallHelper.UnlockInternetConnection(FirewallHelper.LockType.All);
            _mInternetLocked = false;
        }

        private void UnlockInternetConnection(FirewallHelper.LockType lockType)
        {
            // Clears _mInternetLocked even when only one lock type, such as AllExceptOpenVpn, is
            // removed.
            _mOpenVpnService_OnDebugDataAvailable(String.Format("!!! UNLOCKING TYPE {0} !!!", lockType));
            _mFirewallHelper.UnlockInternetConnection(lockType);
            _mInternetLocked = false;
        }

        private void LockInternetConnection()
        {
            // Locks unless the stored parameters say NoLock. With no parameters stored yet, the
            // lock is applied. The current whitelist is passed as the exception list.
            if (_mLastConnectionParams == null ||
                _mLastConnectionParams.ConnectionLost != ConnectionLostOperation.NoLock)
            {
                _mOpenVpnService_OnDebugDataAvailable("!!! LOCKING INTERNET-CONNECTION !!!");
                _mFirewallHelper.LockInternetConnectionIpV4(MLockIpExList.ToArray());
                _mInternetLocked = true;
            }
        }

        private bool _mZentaVikCom_OnIsInternetConnectionLocked()
        {
            return _mInternetLocked;
        }

        private ConnectionStatus GetConnectionStatus()
        {
            return (_mOpenVpnService.ConnectStatus);
        }

        private bool _mZentaVikCom_OnDisconnectFromVPNServer(bool doUnlockAndFireEvent)
        {
            // The first unlock happens only when the caller asks for it and no reconnect is
            // pending.
            if (!_mDoConnectOnDisconnect && doUnlockAndFireEvent)
                UnlockInternetConnection();

            // With a known connection that is not idle, Disconnecting is optionally reported and
            // the teardown runs on a new thread. Otherwise the lock is always removed, the
            // teardown thread still runs to restore DNS, and NoConnection is reported at once.
            // Either way the method returns true.
            if (_mLastConnectionParams != null && _mOpenVpnService.ConnectStatus != ConnectionStatus.NoConnection)
            {
                if (doUnlockAndFireEvent)
                {
                    var param = new ConnectionStatusChangedEventArgs
                    {
                        CurrentConnectionStatus = ConnectionStatus.Disconnecting,
                        ServerIp = _mLastConnectionParams.ServerIp,
                        ServerName = _mLastConnectionParams.ServerName,
                        ServerCountry = _mLastConnectionParams.ServerCountry
                    };

                    _mZentaVikCom.OnConnectionStatusChanged(param);
                }

                var thrd = new Thread(DisconnectFromVpnServer);
                thrd.Start(doUnlockAndFireEvent);
            }
            else
            {
                UnlockInternetConnection();
                var thrd = new Thread(DisconnectFromVpnServer);
                thrd.Start(doUnlockAndFireEvent);

                var param = new ConnectionStatusChangedEventArgs
                {
                    CurrentConnectionStatus = ConnectionStatus.NoConnection,
                    ServerIp = String.Empty,
                    ServerName = String.Empty,
                    ServerCountry = String.Empty
                };

                _mZentaVikCom.OnConnectionStatusChanged(param);
            }

            return true;
        }

        private void DisconnectFromVpnServer(object fireEvents = null)
        {
            // DNS is flushed and name servers are restored before the tunnel stops. A null
            // argument counts as true: a thread started with no argument, as in the
            // connected-with-errors handler, fires events.
            Helpers.FlushDns();
            RevertAllNameServerChanges();
            _mOpenVpnService.DisconnectFromVpnServer(fireEvents == null || (bool) fireEvents);
        }

        private bool _mZentaVikCom_OnConnectToVPNServer(VpnServerConnectionParams connectionParams)
        {
            // Only a connect already in progress is rejected. A live Connected tunnel is handled
            // further down by reconnecting.
            if (_mOpenVpnService.ConnectStatus == ConnectionStatus.Connecting)
            {
                System.Diagnostics.Debug.WriteLine("!!! ALREADY IN CONNECTION STATE !!!");
                return false;
            }

            RevertAllNameServerChanges();

            _mLastConnectionParams = connectionParams;
            // Cleared so this connection's later disconnect is reported normally. It is set again
            // below only when an existing tunnel must be closed first.
            _mDoConnectOnDisconnect = false;

            var param = new ConnectionStatusChangedEventArgs
            {
                CurrentConnectionStatus = ConnectionStatus.Connecting,
                ServerIp = _mLastConnectionParams.ServerIp,
                ServerName = _mLastConnectionParams.ServerName,
                ServerCountry = _mLastConnectionParams.ServerCountry
            };

            _mZentaVikCom.OnConnectionStatusChanged(param);

            //Flush Dns
            Helpers.FlushDns();
            
            if (!String.IsNullOrEmpty(connectionParams.NameServer1))
            {
                // Every adapter gets the requested servers, and each one's current servers are
                // saved first if they are not saved already.
                var adapterNames = Helpers.GetAllNetworkAdapters();

                foreach (var adapterName in adapterNames)
                {
                    ChangeNameServerForAdapter(new NameServerChangeParams { AdapterNameToChange = adapterName, NameServer1 = connectionParams.NameServer1, NameServer2 = connectionParams.NameServer2 });
                }
            }
            else _mZentaVikCom.OnDebugDataAvailable("WARNING: NO NameServer SET FOR THIS CONNECTION! SET AT LEAST NameServer1 IN CONNECTION PARAMS!");


            //add dns-exception
            if (!String.IsNullOrEmpty(connectionParams.NameServer1))
                _mZentaVikCom_OnWhiteListHonstForConnectionLock(connectionParams.NameServer1);

            // Both DNS servers and the VPN server are whitelisted before any lock, so the lock
            // below still lets the tunnel be set up and names be resolved.
            if (!String.IsNullOrEmpty(connectionParams.NameServer2))
                _mZentaVikCom_OnWhiteListHonstForConnectionLock(connectionParams.NameServer2);
            
            //lock internet connection so we can only talk to specific
            //servers until we are connected or for the whole time when
            //this option is selected
            _mZentaVikCom_OnWhiteListHonstForConnectionLock(connectionParams.ServerIp);

            // Secure connect locks IPv4 to the whitelist only on Windows Vista or later. In
            // LockAllNetworks mode the TAP interfaces are then opened so tunnel traffic passes the
            // lock.
            if (connectionParams.SecureConnect && HelperFunctions.IsWinVistaOrGreater())
            {
                _mZentaVikCom.OnDebugDataAvailable("!!! LOCKING INTERNET-CONNECTION !!!");
                _mInternetLocked = true;
                _mFirewallHelper.LockInternetConnectionIpV4(MLockIpExList.ToArray());

                if (connectionParams.SecureConnectMode == SecureConnectMode.LockAllNetworks)
                {
                    _mZentaVikCom.OnDebugDataAvailable("!!! UNLOCKING VIRTUAL ZENTAVIK CARD !!!");

                    var interfaceIndexes = Helpers.GetTapV9InterfaceIndexes();

                    _mFirewallHelper.UnlockInterface(interfaceIndexes);
                }
            }

            // The IPv6 lock is applied separately and is not removed anywhere in this method.
            if (connectionParams.DisableIpV6 && HelperFunctions.IsWinVistaOrGreater())
            {
                _mZentaVikCom.OnDebugDataAvailable("LOCKING IPV6");
                _mFirewallHelper.LockInternetConnectionIpV6();
            }
                
            // If a tunnel is already up, it is closed with events suppressed and the method
            // returns true. OnDisconnected sees _mDoConnectOnDisconnect and calls this method
            // again, which then reaches ConnectToVpnServer. DNS, whitelist and lock have already
            // been applied by this point.
            if (_mOpenVpnService.ConnectStatus == ConnectionStatus.Connected)
            {
                _mDoConnectOnDisconnect = true;
                _mOpenVpnService.DisconnectFromVpnServer(false);

                return (true);
            }

            // When the client handles disconnects, the service leaves drops alone. The drop,
            // error, certificate and auth handlers read this flag to decide whether to tear down
            // themselves.
            _mOpenVpnService.DisconnectOnDroppedConnection = !connectionParams.GuiHandlesDisconnects;

            return _mOpenVpnService.ConnectToVpnServer(
                connectionParams.ServerIp,
                connectionParams.ServerPort,
                connectionParams.UserName,
                connectionParams.UserPassword,
                connectionParams.UserCertificateBasePath,
                connectionParams.CaCertificateBasePath,
                connectionParams.ConnectionString,
                connectionParams.AddDefaultRoutes,
                connectionParams.RoutingExceptions,
                connectionParams.Proxy
            );
        }

        private void _mZentaVikCom_OnLockInternetConnectionOnConnectionLoose(ConnectionLostOperation doLockOperation)
        {
            // Changes the lost-connection behaviour of the current parameters, which
            // LockInternetConnection reads. Before the first connect request it has no effect.
            if (_mLastConnectionParams != null)
                _mLastConnectionParams.ConnectionLost = doLockOperation;
        }

        private void _mOpenVPNService_OnTLSError(object sender)
        {
            // Name servers are restored before the client hears about the TLS error.
            RevertAllNameServerChanges();
            _mZentaVikCom.OnTlsError();
        }

        private void _mOpenVpnService_OnDebugDataAvailable(string debugData)
        {
            _mZentaVikCom.OnDebugDataAvailable(debugData);
        }

        private void _mOpenVPNService_OnTAPUpdateRequired(object sender)
        {
            // Name servers are restored before the client is told that a TAP update is needed.
            RevertAllNameServerChanges();
            _mZentaVikCom.OnTapUpdateRequired();
        }

        private void _mOpenVPNService_OnDisconnected(object sender)
        {
            // On a normal disconnect, DNS is restored, TAP adapters with connected media get their
            // static IP back, DNS is flushed and NoConnection is reported. With a reconnect
            // pending, the stored parameters are used to connect again, and that call clears the
            // flag.
            if (!_mDoConnectOnDisconnect)
            {
                RevertAllNameServerChanges();

                if (Helpers.GetTapV9MediaStatus() == MediaStatus.Connected)
                    Helpers.SetAllTapStaticIp();

                Helpers.FlushDns();

                var param = new ConnectionStatusChangedEventArgs
                {
                    CurrentConnectionStatus = ConnectionStatus.NoConnection,
                    ServerIp = String.Empty,
                    ServerName = String.Empty,
                    ServerCountry = String.Empty
                };

                _mZentaVikCom.OnConnectionStatusChanged(param);
            } else
                _mZentaVikCom_OnConnectToVPNServer(_mLastConnectionParams);
        }

        private void _mOpenVpnService_OnServerNotReachable(object sender)
        {
            // Name servers are restored and DNS is flushed, while the firewall lock state is left
            // as it is.
            RevertAllNameServerChanges();

            Helpers.FlushDns();

            var param = new ConnectionStatusChangedEventArgs
            {
                CurrentConnectionStatus = ConnectionStatus.ServerNotReachable,
                ServerIp = _mLastConnectionParams.ServerIp,
                ServerName = _mLastConnectionParams.ServerName,
                ServerCountry = _mLastConnectionParams.ServerCountry
            };

            _mZentaVikCom.OnConnectionStatusChanged(param);
        }

        private void _mOpenVPNService_OnConnectionDropped(object sender)
        {
            // Only when the service handles drops itself are name servers restored. The firewall
            // is then locked in LockLocalNetworks mode or before Vista, and LockInternetConnection
            // still follows the NoLock setting. DisconnectWhile and the dropped notice are sent in
            // every case.
            if (_mOpenVpnService.DisconnectOnDroppedConnection)
            {
                RevertAllNameServerChanges();
                if (_mLastConnectionParams.SecureConnectMode == SecureConnectMode.LockLocalNetworks ||
                    !HelperFunctions.IsWinVistaOrGreater())
                    LockInternetConnection();
            }

            var param = new ConnectionStatusChangedEventArgs
            {
                CurrentConnectionStatus = ConnectionStatus.DisconnectWhile,
                ServerIp = _mLastConnectionParams.ServerIp,
                ServerName = _mLastConnectionParams.ServerName,
                ServerCountry = _mLastConnectionParams.ServerCountry
            };

            _mZentaVikCom.OnConnectionStatusChanged(param);
            _mZentaVikCom.OnConnectionDropped();
        }

        private void _mOpenVPNService_OnConnectedWithErros(object sender)
        {
            // The teardown thread starts with no argument, so the wrapper's disconnect fires its
            // events.
            if (_mOpenVpnService.DisconnectOnDroppedConnection)
            {
                Helpers.FlushDns();
                var thrd = new Thread(DisconnectFromVpnServer);

                thrd.Start();
            }
            
            var param = new ConnectionStatusChangedEventArgs
            {
                CurrentConnectionStatus = ConnectionStatus.ConnectedError,
                ServerIp = _mLastConnectionParams.ServerIp,
                ServerName = _mLastConnectionParams.ServerName,
                ServerCountry = _mLastConnectionParams.ServerCountry
            };

            _mZentaVikCom.OnConnectionStatusChanged(param);
        }

        /// <summary>
        /// In LockLocalNetworks mode, a background thread unlocks every lock type except the
        /// OpenVpn one after 2 s. Port blocks from the parameters are then applied, and Connected
        /// is reported last.
        /// </summary>
        private void _mOpenVPNService_OnConnected(object sender)
        {
            //flush dns
            Helpers.FlushDns();

            //unlock all open ports during secure connect
            if (_mLastConnectionParams.SecureConnectMode == SecureConnectMode.LockLocalNetworks)
                UnlockInternetConnection(true, FirewallHelper.LockType.AllExceptOpenVpn);

            //add port-blockings
            if (_mLastConnectionParams.PortBlocks != null)
            {
                foreach (var portBlock in _mLastConnectionParams.PortBlocks)
                    _mFirewallHelper.LockPort(portBlock);
            }

            var param = new ConnectionStatusChangedEventArgs
            {
                CurrentConnectionStatus = ConnectionStatus.Connected,
                ServerIp = _mLastConnectionParams.ServerIp,
                ServerName = _mLastConnectionParams.ServerName,
                ServerCountry = _mLastConnectionParams.ServerCountry
            };

            _mZentaVikCom.OnConnectionStatusChanged(param);
        }

        private void _mOpenVPNService_OnCertificateMissing(object sender)
        {
            // Tears down on this thread with events suppressed before the client is told.
            if (_mOpenVpnService.DisconnectOnDroppedConnection)
                DisconnectFromVpnServer(false);

            _mZentaVikCom.OnCertificateMissing();
        }

        private void _mOpenVPNService_OnAuthError(object sender)
        {
            // Same pattern as the certificate case: synchronous teardown without events, then the
            // auth error notice.
            if (_mOpenVpnService.DisconnectOnDroppedConnection)
                DisconnectFromVpnServer(false);

            _mZentaVikCom.OnAuthError();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "ZentaVik VPN Client Service";
        }
    }
}
