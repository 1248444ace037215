/*
 * Sends commands to a remote server as request-reply messages over a broker channel, and turns
 * every reply or failure into a ServerResponse object. The constructor builds the channel,
 * declares a reply queue and starts a consumer on it, so the object is usable as soon as it is
 * constructed. Each public command publishes one message to a fixed server queue and then blocks
 * in SendMessage, polling the consumer until a reply with the same correlation id arrives or the
 * deadline passes. Some commands go through the generic Send/TrySend helpers and others repeat an
 * inline try/catch that ends in HandleEx or a hand-built failed response. ConnectionLost is raised
 * when the channel shuts down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using ConejoCore.ServerCommands;
using FENVAVEL.Logging;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using ConejoCore.Args;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.Jalvera.Quateza.Common.Meetings;
using Fix.Jalvera.Quateza.Wifi;
using Fix.RemoteSite;
using Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Messaging;
using Calrevel.Messaging.Rabbit;

namespace ConejoCore
{
    /// <summary>
    /// Owns one channel obtained from the model factory for its whole lifetime, and hands it back
    /// to that factory in Dispose.
    /// </summary>
    public class JALVERAClient : IDisposable
    {
        /// <summary>
        /// A single static logger shared by every instance; ToString identifies the instance in
        /// each message.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(typeof(JALVERAClient));
        /// <summary>
        /// Passed to the model factory when the channel is made, and shown by ToString.
        /// </summary>
        private ConnectionInfo _connectionInfo;
        private readonly IModelFactory _modelFactory;
        private readonly IQueueingConsumerFactory _queueingConsumerFactory;
        /// <summary>
        /// Set once in SetupChannel and used for every publish; there is no code here that replaces
        /// it after a shutdown.
        /// </summary>
        private IModel _channel;
        /// <summary>
        /// The queue's Name is put in ReplyTo on every request, so the server sends its replies
        /// here rather than to a shared queue.
        /// </summary>
        private IQueue _replyQueue;
        /// <summary>
        /// Buffers deliveries from the reply queue; SendMessage takes replies out of it with a
        /// one-second wait per attempt.
        /// </summary>
        private IQueueingConsumer _consumer;
        /// <summary>
        /// Used as the routing key with an empty exchange name, so requests go straight to the
        /// queue with this name.
        /// </summary>
        private const string QueueName = "jalvera_server_queue";
        /// <summary>
        /// Starting with an empty delegate lets ChannelOnModelShutdown invoke the event without a
        /// null check when nobody has subscribed.
        /// </summary>
        public event Action ConnectionLost = () => {};
        
        /// <summary>
        /// Does network work: SetupChannel runs before the constructor returns, so a failure to
        /// connect is thrown from here. The factories must be assigned first because SetupChannel
        /// uses both.
        /// </summary>
        public JALVERAClient(ConnectionInfo connectionInfo, IModelFactory modelFactory, IQueueingConsumerFactory queueingConsumerFactory)
        {
            _connectionInfo = connectionInfo;
            _modelFactory = modelFactory;
            _queueingConsumerFactory = queueingConsumerFactory;
            SetupChannel();
        }

        /// <summary>
        /// Log lines print the instance through this, so they show which connection a message
        /// belongs to.
        /// </summary>
        public override string ToString()
        {
            return string.Format("JALVERAClient {0}", _connectionInfo);
        }

        /// <summary>
        /// Only the channel is released, and through the factory that created it, so the factory
        /// decides what releasing means.
        /// </summary>
        public void Dispose()
        {
            _modelFactory.ReleaseModel(_channel);
        }

        /// <summary>
        /// The order matters: the channel must exist before the shutdown handler, the reply queue
        /// and the consumer can be attached to it, and consumption starts only once the consumer
        /// exists.
        /// </summary>
        private void SetupChannel()
        {
            Log.Info("Setting up " + this);
            _channel = _modelFactory.MakeModel(_connectionInfo);
            // Subscribed before the queue is declared, so a shutdown at any later point, including
            // during the rest of setup, reaches ConnectionLost.
            _channel.ModelShutdown += ChannelOnModelShutdown;

            // No name is given, so the queue's name is read back from the returned object when
            // requests set ReplyTo.
            _replyQueue = _channel.QueueDeclare();

            _consumer = _queueingConsumerFactory.Make(_channel);
            _channel.BasicConsume(_replyQueue, true, _consumer);
        }

        /// <summary>
        /// Only logs and raises ConnectionLost; this class does not rebuild the channel, so
        /// recovery is left to subscribers.
        /// </summary>
        private void ChannelOnModelShutdown(IModel model, IShutdownArgs shutdownArgs)
        {
            Log.Debug("Connection lost: {0} {1}", model, shutdownArgs);
            ConnectionLost();
        }

        /// <summary>
        /// Encodes the text as UTF-8 and uses the byte overload. With the default empty message the
        /// body is zero bytes long, which is how commands without arguments are sent.
        /// </summary>
        private string SendMessage(string messageType, string message = "", int timeoutInSeconds = 30)
        {
            var messageBytes = Encoding.UTF8.GetBytes(message);
            return SendMessage(messageType, messageBytes, timeoutInSeconds);
        }

        /// <summary>
        /// The core round trip, and the only place that publishes or waits. It returns the raw
        /// reply text and throws on timeout, so callers are expected to catch.
        /// </summary>
        private string SendMessage(string messageType, byte[] messageBytes, int timeoutInSeconds = 30)
        {
            if (Log.IsTraceEnabled)
                Log.Trace("{0} Sending {1}", this, messageType);
            // A new GUID for each call is the only thing that ties a reply to this request.
            var correlationId = Guid.NewGuid().ToString();

            var props = _channel.CreateBasicProperties();
            props.ReplyTo = _replyQueue.Name;
            props.CorrelationId = correlationId;
            // The command name travels in MessageId while the body carries only the arguments, so
            // the server dispatches on this property.
            props.MessageId = messageType;
            
            // With an empty exchange the broker routes by QueueName, so the server must be
            // consuming from that queue.
            _channel.BasicPublish("", QueueName, props, messageBytes); 

            // Example: with the default 30 seconds, a request sent at 12:00:00 waits until the
            // wall clock passes 12:00:30.
            DateTime waitUntil = DateTime.Now.AddSeconds(timeoutInSeconds);
                
            while (true)
            {
                IMessageData messageData;
                // Each Dequeue waits up to 1000 ms, so the deadline is checked only about once a
                // second. With a 30-second timeout the exception comes after roughly 30 to 31
                // seconds of silence.
                if (!_consumer.Dequeue(1000, out messageData))
                {
                    // While the deadline has not passed, an empty poll simply loops and waits
                    // again.
                    if (DateTime.Now < waitUntil)
                        continue;
                    Log.Warn("{0} Timed out sending {1}", this, messageType);
                    // A plain Exception whose message reaches the caller as the ErrorMessage, once
                    // the calling method's catch block turns it into a failed response.
                    throw new Exception("Time out waiting on response from JALVERA Server");
                }
                            
                // A reply with a different correlation id, such as a late answer to an earlier
                // request that already timed out, is logged and dropped, and the loop keeps
                // waiting for this call's reply.
                if (messageData.MessageProperties.CorrelationId == correlationId)
                {
                    // The body is decoded as UTF-8 and returned unparsed; deserializing it is left
                    // to the caller.
                    return Encoding.UTF8.GetString(messageData.Body);
                }
                else
                {
                    Log.Warn("{0} No CorrelationID found {1}", this, messageType);
                }
            }
        }

        /// <summary>
        /// For commands without arguments: passes a null input, which Send&lt;Ti, Tr&gt; turns into
        /// an empty body.
        /// </summary>
        private ServerResponse<T> Send<T>(MessageType messageType, int timeoutInSeconds = 30)
        {
            return Send<object, T>(messageType, null, timeoutInSeconds);
        }

        /// <summary>
        /// Serialization runs inside the lambda given to TrySend, so an exception thrown while
        /// serializing is also converted into a failed response.
        /// </summary>
        private ServerResponse<Tr> Send<Ti, Tr>(MessageType messageType, Ti input, int timeoutInSeconds = 30)
        {
            return TrySend<Tr>(messageType, () =>
            {
                var inputJson = string.Empty;
                // A null input is sent as an empty body, not as the JSON text null.
                if (input != null) inputJson = JsonConvert.SerializeObject(input);
                return SendMessage(messageType.ToString(), inputJson, timeoutInSeconds);
            });
        }

        /// <summary>
        /// For raw binary payloads: the bytes go out as they are, without JSON encoding, while the
        /// reply is still parsed as JSON.
        /// </summary>
        private ServerResponse<Tr> Send<Tr>(MessageType messageType, byte[] input, int timeoutInSeconds = 30)
        {
            return TrySend<Tr>(messageType, () =>
            {
                return SendMessage(messageType.ToString(), input, timeoutInSeconds);
            });
        }

        /// <summary>
        /// All the generic paths end here. An empty reply becomes UnknownCommand, any other reply
        /// is parsed as ServerResponse&lt;Tr&gt;, and exceptions from sending or parsing become a
        /// Failed response, so the caller gets a result object instead of an exception.
        /// </summary>
        private ServerResponse<Tr> TrySend<Tr>(MessageType messageType, Func<string> send)
        {
            try
            {
                var responseJson = send();
                // An empty reply body is treated as the server not recognising the command, not as
                // a parse error.
                if (responseJson == string.Empty)
                {
                    // Example: for MessageType.ToggleInfo the message reads "The server does not
                    // know the command 'ToggleInfo'". The helper sets Result to Failed, and the
                    // next line replaces it with UnknownCommand.
                    var serverResponse = MakeUnsuccessfulResponse<Tr>("The server does not know the command '{0}'", messageType);
                    serverResponse.Result = ServerResponseResult.UnknownCommand;
                    return serverResponse;
                }
                return JsonConvert.DeserializeObject<ServerResponse<Tr>>(responseJson);
            }
            catch (Exception ex)
            {
                // Example: a timeout in SendMessage comes back as "Error: Time out waiting on
                // response from JALVERA Server", with Success false and Result Failed.
                return MakeUnsuccessfulResponse<Tr>("Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The message is composed with string.Format and the extra args. Response keeps its
        /// default value, so callers should check Success before reading it.
        /// </summary>
        private ServerResponse<Tr> MakeUnsuccessfulResponse<Tr>(string errorMessage, params object[] args)
        {
            var serverResponse = new ServerResponse<Tr>();
            serverResponse.Success = false;
            serverResponse.Result = ServerResponseResult.Failed;
            serverResponse.ErrorMessage = string.Format(errorMessage, args);
            return serverResponse;
        }

        /// <summary>
        /// Sends the raw software bytes with a 300-second timeout instead of 30, leaving room for a
        /// large upload and the server's handling of it.
        /// </summary>
        public ServerResponse<bool> UpdateSoftware(byte[] newSoftware)
        {
            return Send<bool>(MessageType.UpdateSoftware, newSoftware, 300);
        }

		/// <summary>
		/// Goes through the no-argument generic path, so an empty reply is reported as
		/// UnknownCommand.
		/// </summary>
		public ServerResponse<int> GetMeetingVersion()
		{
			return Send<int>(MessageType.GetMeetingVersion);
		}

		/// <summary>
		/// Both values are bundled into one object because a request body carries only one
		/// serialized value.
		/// </summary>
		public ServerResponse<bool> ValidatePassword(string encryptedPassword, SecuritySessionType sessionType)
        {
            var args = new ValidatePasswordArgs { EncryptedPassword = encryptedPassword, sessionType = sessionType };
            return Send<ValidatePasswordArgs, bool>(MessageType.ValidatePassword, args);
        }

        /// <summary>
        /// Sent with an empty body; the list of images comes back inside the response JSON.
        /// </summary>
        public ServerResponse<List<ImageData>> GetAllThumbnails()
        {
            return Send<List<ImageData>>(MessageType.GetAllThumbnails);
        }

        /// <summary>
        /// The ids go out as a JSON array of strings.
        /// </summary>
        public ServerResponse<bool> DeleteImages(List<string> ids)
        {
            return Send<List<string>, bool>(MessageType.DeleteImages, ids);
        }

        /// <summary>
        /// Json.NET writes a byte array as a base64 string, so the reply must encode the data that
        /// way to parse into Response.
        /// </summary>
        public ServerResponse<byte[]> DownloadImages(List<string> ids)
        {
            return Send<List<string>, byte[]>(MessageType.DownloadImages, ids);
        }

        /// <summary>
        /// Because this goes through Send, the id is JSON-serialized and arrives in quotes, unlike
        /// the raw language text in GetHomeResource.
        /// </summary>
        public ServerResponse<bool> LoadImageToWhiteboard(string id)
        {
            return Send<string, bool>(MessageType.LoadImageToWhiteboard, id);
        }

        /// <summary>
        /// A no-argument command whose bool result comes from the server's reply.
        /// </summary>
        public ServerResponse<bool> ToggleInfo()
        {
            return Send<bool>(MessageType.ToggleInfo);
        }

        /// <summary>
        /// The visibility value is serialized as the JSON body.
        /// </summary>
        public ServerResponse<bool> SetInfoVisibility(IxrinixInfoVisibility infoVisibility)
        {
            return Send<IxrinixInfoVisibility, bool>(MessageType.SetInfoVisibility, infoVisibility);
        }

        /// <summary>
        /// Calls SendMessage directly rather than through TrySend, so an empty reply goes straight
        /// to the deserializer instead of producing UnknownCommand. The catch sets only Success and
        /// ErrorMessage, leaving Result at its default. The other methods that repeat this inline
        /// try/catch follow the same rules.
        /// </summary>
        public ServerResponse<String> StartSecureSession()
        {
            try
            {
                var responseJson = SendMessage(MessageType.StartSecureSession.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<String>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<String>();
                serverResponse.Success = false;
                // The null checks mean ErrorMessage stays unset if the exception has no message.
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// A failure goes through HandleEx, which also sets Response to false.
        /// </summary>
        public ServerResponse<bool> EndSecureSession()
        {
            try
            {
                var responseJson = SendMessage(MessageType.EndSecureSession.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The whole list of remote sites is serialized as one JSON array in the body.
        /// </summary>
        public ServerResponse<bool> StartMeeting(List<RemoteSite> remoteSites)
        {
            try
            {
                var responseJson = SendMessage(MessageType.StartMeeting.ToString(), JsonConvert.SerializeObject(remoteSites));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The request id and the answer go together in one args object, serialized as the body.
        /// </summary>
        public ServerResponse<bool> AnswerMeetingRequest(string requestID, bool response)
        {
            try
            {
                var args = new AnswerMeetingRequestArgs();
                args.requestID = requestID;
                args.response = response;
                
                var responseJson = SendMessage(MessageType.AnswerMeetingRequest.ToString(), JsonConvert.SerializeObject(args));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
           
        }

        /// <summary>
        /// No arguments; the result and any failure are handled as in the other inline methods.
        /// </summary>
        public ServerResponse<bool> CancelSharing()
        {
            try
            {
                var responseJson = SendMessage(MessageType.CancelSharing.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The wifi details are serialized as the JSON body.
        /// </summary>
        public ServerResponse<bool> ConnectToWirelessNetwork(CalrevelWifiInfo wifiInfo)
        {
            try
            {
                var responseJson = SendMessage(MessageType.ConnectToWirelessNetwork.ToString(), JsonConvert.SerializeObject(wifiInfo));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// No arguments. DisableWhiteboard and EnableWhiteboard are separate commands rather than
        /// one command with a flag.
        /// </summary>
        public ServerResponse<bool> DisableWhiteboard()
        {
            try
            {
                var responseJson = SendMessage(MessageType.DisableWhiteboard.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        public ServerResponse<bool> EnableWhiteboard()
        {
            try
            {
                var responseJson = SendMessage(MessageType.EnableWhiteboard.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The annotation state is serialized as the JSON body.
        /// </summary>
        public ServerResponse<bool> SetAnnotationState(AnnotationState state)
        {
            try
            {
                var responseJson = SendMessage(MessageType.SetAnnotationState.ToString(), JsonConvert.SerializeObject(state));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// No arguments; a failure goes through HandleEx.
        /// </summary>
        public ServerResponse<bool> EndMeeting()
        {
            try
            {
                var responseJson = SendMessage(MessageType.EndMeeting.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Json.NET writes a Guid as a quoted string.
        /// </summary>
        public ServerResponse<bool> ForceDisconnect(Guid inputID)
        {
            try
            {
                var responseJson = SendMessage(MessageType.ForceDisconnect.ToString(), JsonConvert.SerializeObject(inputID));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The same inline pattern as StartSecureSession, with ApplicationStatus as the result
        /// type.
        /// </summary>
        public ServerResponse<ApplicationStatus> GetApplicationStatus()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetApplicationStatus.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<ApplicationStatus>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<ApplicationStatus>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Sent with the enum member GetCurrentMeetingRequest; the method name and the message name
        /// differ only in the plural.
        /// </summary>
        public ServerResponse<List<MeetingRequest>> GetCurrentMeetingRequests()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetCurrentMeetingRequest.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<List<MeetingRequest>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<List<MeetingRequest>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// No arguments; the meeting role comes back inside the response JSON.
        /// </summary>
        public ServerResponse<MeetingRole> GetCurrentMeetingRole()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetCurrentMeetingRole.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<MeetingRole>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<MeetingRole>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// The language is sent as plain UTF-8 text without JSON serialization, so the server
        /// receives it without quotes.
        /// </summary>
        public ServerResponse<Dictionary<String, String>> GetHomeResource(String language)
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetHomeResource.ToString(), language);
                return JsonConvert.DeserializeObject<ServerResponse<Dictionary<String, String>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<Dictionary<String, String>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Like GetHomeResource: the language goes out as raw text and the reply is a
        /// string-to-string dictionary.
        /// </summary>
        public ServerResponse<Dictionary<String, String>> GetConnectResource(String language)
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetConnectResource.ToString(), language);
                return JsonConvert.DeserializeObject<ServerResponse<Dictionary<String, String>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<Dictionary<String, String>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// The index is sent as decimal text produced by ToString(), so 3 goes out as the body 3.
        /// </summary>
        public ServerResponse<Guid> GetInputIDByIndex(int layerIndex)
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetInputIDByIndex.ToString(), layerIndex.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<Guid>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<Guid>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Returns the list that ToggleAudio and ToggleInputVisibility search to read an input's
        /// current state.
        /// </summary>
        public ServerResponse<List<QuatezaInputInfo>> GetInputs()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetInputs.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<List<QuatezaInputInfo>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<List<QuatezaInputInfo>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Each tuple pairs an input id with a System.Drawing Rectangle, deserialized from the
        /// reply JSON.
        /// </summary>
        public ServerResponse<List<Tuple<Guid, Rectangle>>> GetInputLocations()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetInputLocations.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<List<Tuple<Guid, Rectangle>>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<List<Tuple<Guid, Rectangle>>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Uses the enum member spelled GetMeetingMemebers, and that exact spelling is what goes
        /// out in MessageId.
        /// </summary>
        public ServerResponse<List<MeetingMember>> GetMeetingMembers()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetMeetingMemebers.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<List<MeetingMember>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<List<MeetingMember>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// No arguments; the node settings come back inside the response JSON.
        /// </summary>
        public ServerResponse<NodeSettings> GetNodeSettings()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetNodeSettings.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<NodeSettings>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<NodeSettings>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// The same inline pattern, with output information as the result type.
        /// </summary>
        public ServerResponse<QuatezaOutputInfo> GetOutputInfo()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetOutputInfo.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<QuatezaOutputInfo>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<QuatezaOutputInfo>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// SetRemoteSite and ReplaceLocalAddressBook send back data of the same RemoteSite type
        /// that this returns.
        /// </summary>
        public ServerResponse<List<RemoteSite>> GetRemoteSites()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetRemoteSites.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<List<RemoteSite>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<List<RemoteSite>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// No arguments; the whiteboard status comes back inside the response JSON.
        /// </summary>
        public ServerResponse<WhiteBoardStatus> GetWhiteBoardStatus()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetWhiteBoardStatus.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<WhiteBoardStatus>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<WhiteBoardStatus>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Returns CalrevelWifiInfo entries, the same type ConnectToWirelessNetwork sends.
        /// </summary>
        public ServerResponse<List<CalrevelWifiInfo>> GetWirelessNetworks()
        {
            try
            {
                var responseJson = SendMessage(MessageType.GetWirelessNetworks.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<List<CalrevelWifiInfo>>>(responseJson);
            }
            catch (Exception ex)
            {
                var serverResponse = new ServerResponse<List<CalrevelWifiInfo>>();
                serverResponse.Success = false;
                if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
                return serverResponse;
            }
        }

        /// <summary>
        /// Failures come back from HandleEx with Response false, which looks the same as the server
        /// answering that no meeting is in progress; check Success to tell them apart.
        /// </summary>
        public ServerResponse<bool> IsMeetingInProgress()
        {
            try
            {
                var responseJson = SendMessage(MessageType.IsMeetingInProgress.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// As with IsMeetingInProgress, read Success before trusting a false Response.
        /// </summary>
        public ServerResponse<bool> IsWhiteBoardEnabled()
        {
            try
            {
                var responseJson = SendMessage(MessageType.IsWhiteBoardEnabled.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Goes through Send, so an empty reply yields UnknownCommand, unlike the inline methods
        /// around it.
        /// </summary>
        public ServerResponse<string> ManageMeeting(List<Guid> addList, List<Guid> dropList)
        {
            var args = new ManageMeetingArgs { AddList = addList, DropList = dropList };
            return Send<ManageMeetingArgs, string>(MessageType.ManageMeeting, args);
        }

        /// <summary>
        /// The whole replacement list is serialized as one JSON array.
        /// </summary>
        public ServerResponse<bool> ReplaceLocalAddressBook(List<RemoteSite> sites)
        {
            try
            {
                var responseJson = SendMessage(MessageType.ReplaceLocalAddressBook.ToString(), JsonConvert.SerializeObject(sites));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// No arguments; a failure goes through HandleEx.
        /// </summary>
        public ServerResponse<bool> RequestHostPull()
        {
            try
            {
                var responseJson = SendMessage(MessageType.RequestHostPull.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The site id is serialized as a JSON string.
        /// </summary>
        public ServerResponse<bool> RequestHostPush(Guid siteID)
        {
            try
            {
                var responseJson = SendMessage(MessageType.RequestHostPush.ToString(), JsonConvert.SerializeObject(siteID));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Json.NET writes an enum as its underlying number unless a converter is configured, so
        /// the body holds the mode's numeric value.
        /// </summary>
        public ServerResponse<bool> RequestSystemRestart(RestartMode mode)
        {
            try
            {
                var responseJson = SendMessage(MessageType.RequestSystemRestart.ToString(), JsonConvert.SerializeObject(mode));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Password and duration are bundled into one args object for the body.
        /// </summary>
        public ServerResponse<bool> SetIxrinixPassword(string encryptedPassword, int duration)
        {
            try
            {
                var args = new SetIxrinixPasswordArgs();
                args.EncryptedPassword = encryptedPassword;
                args.Duration = duration;

                var responseJson = SendMessage(MessageType.SetIxrinixPassword.ToString(), JsonConvert.SerializeObject(args));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Names layers by id and uses the SetLayerIndex message; the int overload below names
        /// positions and uses a different message.
        /// </summary>
        public ServerResponse<bool> SetLayerIndex(Guid layerToMove, Guid newLayerPosition)
        {
            try
            {
                var args = new SetLayerIndexArgs();
                args.LayerToMoveID = layerToMove;
                args.NewLayerPositionID = newLayerPosition;

                var responseJson = SendMessage(MessageType.SetLayerIndex.ToString(), JsonConvert.SerializeObject(args));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Names layers by position and sends SetLayerIndexByPosition, so the server can tell which
        /// overload was called.
        /// </summary>
        public ServerResponse<bool> SetLayerIndex(int layerToMove, int newLayerPosition)
        {
            try
            {
                var args = new SetLayerIndexByPositionArgs();
                args.LayerToMove = layerToMove;
                args.NewLayerPosition = newLayerPosition;

                var responseJson = SendMessage(MessageType.SetLayerIndexByPosition.ToString(), JsonConvert.SerializeObject(args));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Goes through Send, so failures come from MakeUnsuccessfulResponse instead of HandleEx.
        /// </summary>
        public ServerResponse<bool> SwapLayers(int layerOne, int layerTwo)
        {
            var args = new SwapLayersArgs {FirstLayer = layerOne, SecondLayer = layerTwo};
            return Send<SwapLayersArgs, bool>(MessageType.SwapLayers, args);
        }

        /// <summary>
        /// No arguments; a failure goes through HandleEx.
        /// </summary>
        public ServerResponse<bool> RotateLayers()
        {
            try
            {
                var responseJson = SendMessage(MessageType.RotateLayers.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The whole settings object is serialized as the body.
        /// </summary>
        public ServerResponse<bool> SetNodeSettings(NodeSettings nodeSettings)
        {
            try
            {
                var responseJson = SendMessage(MessageType.SetNodeSettings.ToString(), JsonConvert.SerializeObject(nodeSettings));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The display selection is serialized as the body.
        /// </summary>
        public ServerResponse<bool> SetPrimaryDisplayOutput(PrimaryDisplay primaryDisplay)
        {
            try
            {
                var responseJson = SendMessage(MessageType.SetPrimaryDisplayOutput.ToString(), JsonConvert.SerializeObject(primaryDisplay));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// A single RemoteSite is serialized as the JSON body.
        /// </summary>
        public ServerResponse<bool> SetRemoteSite(RemoteSite remoteSite)
        {
            try
            {
                var responseJson = SendMessage(MessageType.SetRemoteSite.ToString(), JsonConvert.SerializeObject(remoteSite));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The flag goes out as the JSON literal true or false.
        /// </summary>
        public ServerResponse<bool> SetSingleSource(bool singleSource)
        {
            try
            {
                var responseJson = SendMessage(MessageType.SetSingleSource.ToString(), JsonConvert.SerializeObject(singleSource));
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Takes two round trips: it reads every input to find the current audio state, then sends
        /// the opposite value. If GetInputs fails, its Response is null and FirstOrDefault throws,
        /// and the catch below turns that into a failed response.
        /// </summary>
        public ServerResponse<bool> ToggleAudio(Guid inputID)
        {
            try
            {
                var input = GetInputs().Response.FirstOrDefault(x => x.InputID == inputID);
                if (input != null)
                {
                    var args = new SetInputAudioEnabledArgs();
                    args.InputID = inputID;
                    args.IsAudioEnabled = !input.IsAudioEnabled;

                    var responseJson = SendMessage(MessageType.ToggleAudio.ToString(), JsonConvert.SerializeObject(args));
                    return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
                }
                else
                {
                    // An id not in the list gets a failed response built directly from a new
                    // exception, without one being thrown.
                    return HandleEx(new Exception("Invalid InputID"));
                }
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

       

        /// <summary>
        /// The server handles the toggle itself; no current state is read on this side first.
        /// </summary>
        public ServerResponse<bool> ToggleForceDisplay()
        {
            try
            {
                var responseJson = SendMessage(MessageType.ToggleForceDisplay.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// Works like ToggleAudio: it reads IsVisible from the current input list and sends the
        /// negated value in SetInputVisibilityArgs.
        /// </summary>
        public ServerResponse<bool> ToggleInputVisibility(Guid inputID)
        {
            try
            {
                var input = GetInputs().Response.FirstOrDefault(x => x.InputID == inputID);
                if (input != null)
                {
                    var args = new SetInputVisibilityArgs();
                    args.InputID = inputID;
                    args.IsVisible = !input.IsVisible;

                    var responseJson = SendMessage(MessageType.ToggleInputVisibility.ToString(), JsonConvert.SerializeObject(args));
                    return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
                }
                else
                {
                    return HandleEx(new Exception("Invalid InputID"));
                }
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// The failed result for the bool commands: Success and Response are both false, and
        /// ErrorMessage is copied only when an exception and its message are present, so
        /// HandleEx(null) leaves it unset. Result is not set here.
        /// </summary>
        public ServerResponse<bool> HandleEx(Exception ex)
        {
            var serverResponse = new ServerResponse<bool>();
            serverResponse.Success = false;
            serverResponse.Response = false;
            if (ex != null && ex.Message != null) serverResponse.ErrorMessage = ex.Message;
            return serverResponse;
        }

        /// <summary>
        /// Sends the SetFirstTouchScreenAssociation message with an empty body.
        /// </summary>
        public ServerResponse<bool> ChangeFirstTouchScreenAssociation()
        {
            try
            {
                var responseJson = SendMessage(MessageType.SetFirstTouchScreenAssociation.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }

        /// <summary>
        /// A false Response may come from the server or from HandleEx after a failure; Success
        /// tells which.
        /// </summary>
        public ServerResponse<bool> CheckIfTouchIsSetup()
        {
            try
            {
                var responseJson = SendMessage(MessageType.CheckIfTouchIsSetup.ToString());
                return JsonConvert.DeserializeObject<ServerResponse<bool>>(responseJson);
            }
            catch (Exception ex)
            {
                return HandleEx(ex);
            }
        }
    }
}
