/*
 * Client side of the WCF transport. GenerateERpcServer must run before Connect, since it creates
 * the connection object that Connect wires up and Close tears down. Connect opens a duplex channel
 * whose callback feeds server pushes into that connection's OnMessage, announces the client Id,
 * raises OnOpen and starts a background heartbeat that raises the given ERpcServer's OnClose when
 * a Keeplive call fails.
 */
using ERPC;
using ERPC.Extras.WCF.Data;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace ERPC.Extras.WCF.WCFServer
{
    class WCFClientRpc : IClientRpc
    {
        /// <summary>
        /// Current duplex session; the heartbeat thread compares against it to know when to stop.
        /// </summary>
        InstanceContext instanceContext;
        WCFClientRpcConnection clientRpcConnection;
        public void Close()
        {
            if (clientRpcConnection != null)
            {
                clientRpcConnection.OnClose?.Invoke();
                (clientRpcConnection.RobotService as ICommunicationObject)?.Abort();
                clientRpcConnection = null;
            }
            if (instanceContext != null)
            {
                try
                {
                    // Closing is bounded to one second and any failure is swallowed;
                    // instanceContext is cleared only when Close succeeds.
                    instanceContext.Close(TimeSpan.FromSeconds(1));
                    instanceContext = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Creates a fresh connection object on each call, replacing any previous one; its Id comes
        /// from the client config.
        /// </summary>
        public IERpcServer GenerateERpcServer(WCFConnectClientConfig connectClientConfig)
        {
            clientRpcConnection = new WCFClientRpcConnection();
            return new ERpcServer(clientRpcConnection, new RpcConfig
            {
                Id = connectClientConfig.Id,
            });
        }

        /// <summary>
        /// Returns true once the channel is set up and the heartbeat started; any exception yields
        /// false after a one-second pause.
        /// </summary>
        public bool Connect(WCFConnectClientConfig connectClientConfig, IERpcServer eRpcServer)
        {
            try
            {
                string url = connectClientConfig.Url;
                Binding binding = null;
                // The binding is picked by URL scheme: net.pipe gets a named-pipe binding, net.tcp
                // a TCP binding, both unsecured with a 20-second open timeout and unlimited
                // message size.
                if (url.StartsWith("net.pipe"))
                {
                    binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                    {
                        OpenTimeout = TimeSpan.FromSeconds(20),
                        MaxReceivedMessageSize = int.MaxValue,
                    };
                }
                if (url.StartsWith("net.tcp"))
                {
                    binding = new NetTcpBinding(SecurityMode.None)
                    {
                        OpenTimeout = TimeSpan.FromSeconds(20),
                        MaxReceivedMessageSize = int.MaxValue,
                    };
                }
                EndpointAddress ea = new EndpointAddress(url);
                var clientRobotService = new ClientRobotService();
                instanceContext = new InstanceContext(clientRobotService);
                // ClientRobotService is the callback instance, so server calls on
                // IWCFClientService land in its Send.
                var channel = DuplexChannelFactory<IWCFService>.CreateChannel(instanceContext, binding, ea);
                channel.Connect(new WCFConnectInfo
                {
                    Id = connectClientConfig.Id,
                    Extra = connectClientConfig.Extra
                });
                clientRpcConnection.RobotService = channel;
                clientRpcConnection.OnLog = err =>
                {
                };
                clientRobotService.SendMessageCallback = bytes =>
                {
                    // After Close clears the connection, late pushes are dropped.
                    if (clientRpcConnection == null)
                    {
                        return;
                    }
                    clientRpcConnection.OnMessage?.Invoke(new ReceiveBytes
                    {
                        Bytes = bytes,
                        Count = bytes.Length,
                        Offset = 0,
                    });
                };

                clientRpcConnection.OnOpen?.Invoke();
                // Connect blocks two seconds after OnOpen before starting the heartbeat and
                // returning.
                Thread.Sleep(2000);
                var context = instanceContext;
                // The loop runs only while instanceContext is still the one created here; Close or
                // a later Connect replaces it, and the thread exits after its next five-second
                // sleep.
                new Thread(() =>
                {
                    while (instanceContext == context)
                    {
                        Thread.Sleep(5000);
                        try
                        {
                            // Keeplive is two-way, so a broken channel throws here; either catch
                            // raises OnClose on the ERpcServer passed in and ends the heartbeat.
                            channel.Keeplive(DateTime.Now);
                        }
                        catch (CommunicationObjectFaultedException)
                        {
                            eRpcServer.OnClose?.Invoke();
                            break;
                        }
                        catch(Exception ex)
                        {
                            eRpcServer.OnClose?.Invoke();
                            break;
                        }
                    }
                })
                {
                    Name = "通道心跳线程",
                    IsBackground = true
                }.Start();

                return true;
            }
            catch (EndpointNotFoundException)
            {
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                Thread.Sleep(1000);
            }
            return false;
        }

    }
}
