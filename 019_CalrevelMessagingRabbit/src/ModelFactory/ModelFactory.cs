/*
 * Opens RabbitMQ connections and channels with the configured credentials and returns each channel
 * wrapped in a Model. If the broker cannot be reached, it retries once as the guest user on port
 * 5672 without TLS; other failures are wrapped in DidntMakeModelException. Each model is mapped to
 * its connection, so ReleaseModel can dispose both on a background thread, logging instead of
 * throwing when disposal fails.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Threading;
using FENVAVEL.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Calrevel.Messaging.Rabbit.Model;

namespace Calrevel.Messaging.Rabbit.ModelFactory
{
    public class ModelFactory : IModelFactory
    { 
        private static readonly TraceQueue Log = new TraceQueue(typeof (ModelFactory));
        
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// Keyed by the Model wrapper, so releasing a model finds and closes the connection that
        /// was opened for it.
        /// </summary>
        private readonly ConcurrentDictionary<IModel, IConnection> _openConnections;

        public ModelFactory(string username, string password)
        {
            _username = username;
            _password = password;
            _openConnections = new ConcurrentDictionary<IModel, IConnection>();
        }
        
        public IModel MakeModel(ConnectionInfo connectionInfo)
        {
            // A fresh factory per call; the private MakeModel overwrites its credentials, host,
            // port and TLS setting, so the guest retry can reuse it.
            var connectionFactory = MakeConnectionFactory();

            try
            {
                return MakeModel(connectionFactory, connectionInfo, _username, _password);
            }
            catch (BrokerUnreachableException e)
            {
                Log.Warn(e, "Error connecting to RabbitMQ with user '{0}' to '{1}'. Trying with user 'guest'", _username, connectionInfo);
                // The retry runs inside the catch block, so its exceptions escape this method
                // rather than reaching the handlers below.
                return MakeModelUsingGuest(connectionFactory, connectionInfo);
            }
            catch (DidntMakeModelException)
            {
                // Passed through unchanged so it is not wrapped a second time by the general
                // handler.
                throw;
            }
            catch (Exception e)
            {
                throw new DidntMakeModelException(e);
            }
        }

        public void ReleaseModel(IModel model)
        {
            if (model == null)
            {
                // Releasing null is a no-op.
                return;
            }

            var modelToRelease = model as Model.Model;
            if (modelToRelease == null)
            {
                throw new Exception("Wrong type of Model passed in");
            }

            // Disposal runs on its own background thread, so the caller does not wait on channel
            // or connection shutdown and the thread does not keep the process alive.
            var thread = new Thread(() =>
            {
                // Captured before disposal so every log line names the model even after the
                // channel is closed.
                var modelToReleaseAsString = modelToRelease.ToString();

                Log.Debug("Releasing model {0}", modelToReleaseAsString);

                try
                {
                    // Errors are swallowed so that the connection is still released after the
                    // channel fails to close.
                    modelToRelease.ActualModel.Dispose();
                }
                catch (Exception)
                {
                }

                Log.Debug("Finished releasing model {0}", modelToReleaseAsString);

                IConnection connection;
                // Removing the entry also stops a second release of the same model from disposing
                // the connection again; that call only logs a warning.
                if (!_openConnections.TryRemove(modelToRelease, out connection))
                {
                    Log.Warn("Unable to get connection to release for {0}", modelToReleaseAsString);
                    return;
                }

                Log.Debug("Releasing connection for {0}", modelToReleaseAsString);

                try
                {
                    connection.Dispose();
                }
                catch (Exception)
                {
                }

                Log.Debug("Finished releasing connection for {0}", modelToReleaseAsString);
            })
            {
                IsBackground = true
            };

            thread.Start();
        }

        private IModel MakeModelUsingGuest(ConnectionFactory connectionFactory, ConnectionInfo connectionInfo)
        {
            try
            {
                // The fallback always uses port 5672 with TLS off, whatever port and security the
                // caller asked for; only the host is kept.
                const int port = 5672;
                const bool secure = false;
                var connectionInfoWithPort = new ConnectionInfo(connectionInfo.Host, port, secure);
                const string username = "guest";
                const string password = "guest";

                return MakeModel(connectionFactory, connectionInfoWithPort, username, password);
            }
            catch (DidntMakeModelException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DidntMakeModelException(e);
            }
        }
        
        private IModel MakeModel(
            ConnectionFactory connectionFactory,
            ConnectionInfo connectionInfo,
            string username,
            string password)
        {
            connectionFactory.UserName = username;
            connectionFactory.Password = password;
            connectionFactory.HostName = connectionInfo.Host;
            connectionFactory.Port = connectionInfo.Port;
            // TLS is switched on per connection from ConnectionInfo, and when used it is pinned to
            // TLS 1.2.
            connectionFactory.Ssl.Enabled = connectionInfo.IsSecure;
            connectionFactory.Ssl.Version = System.Security.Authentication.SslProtocols.Tls12;

            Log.Trace("Creating connection to {0}", connectionInfo);
            var connection = connectionFactory.CreateConnection();

            Log.Trace("Creating model for {0}", connectionInfo);
            var actualModel = connection.CreateModel();

            // These handlers only log; the Model wrapper adds its own shutdown forwarding.
            actualModel.ModelShutdown += (s, a) => Log.Debug("Model shut down: {0}", a);

            connection.ConnectionShutdown += (s, a) => Log.Debug("Connection shut down: {0}", a);

            Log.Debug("Connection successful: {0} {1}", username, connectionInfo);

            var model = new Model.Model(actualModel);
            
            // A failed add only logs, so that model's connection would not be found or disposed by
            // ReleaseModel.
            if (!_openConnections.TryAdd(model, connection))
            {
                Log.Warn("Error adding model/connection to open connections: {0}", connectionInfo);
            }

            return model;
        }

        private ConnectionFactory MakeConnectionFactory()
        {
            // The heartbeat is in seconds and the connection timeout in milliseconds, here 15 s
            // and 10,000 ms.
            const int requestedHeartbeatInSecs = 15;
            const int requestedConnectionTimeoutInMs = 10 * 1000;

            return new ConnectionFactory
            {
                Ssl =
                {
                    // IT decree we will always have an invalid SSL certificate as they use the wrong host name in their certs
                    // even though it is the same SSL certificate provided by VeriSign for all of their hosts
                    AcceptablePolicyErrors = SslPolicyErrors.RemoteCertificateNameMismatch
                },
                RequestedHeartbeat = requestedHeartbeatInSecs,
                RequestedConnectionTimeout = requestedConnectionTimeoutInMs,
                UseBackgroundThreadsForIO = true
            };
        }
    }
}
