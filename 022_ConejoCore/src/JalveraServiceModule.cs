/*
 * Maps each MessageType to a handler that turns a request string into a JSON response string.
 * Callers register handlers through the two Register overloads, then Handle dispatches by type.
 * Every registered handler runs through WorkMessage, which wraps the callback's result or
 * exception in a ServerResponse and serializes it with Json.NET.
 */
using System;
using System.Collections.Generic;
using FENVAVEL.Logging;
using Newtonsoft.Json;
using ConejoCore.ServerCommands;

namespace ConejoCore
{
    public class JalveraServiceModule : IJalveraServiceProvider, IJalveraServiceRegistrar
    {
        private static TraceQueue Log = new TraceQueue(typeof(JalveraServiceModule));
        /// <summary>
        /// Keyed by message type. Each value already bundles deserialization, error handling and
        /// serialization, so Handle only has to invoke it.
        /// </summary>
        private readonly Dictionary<MessageType, Func<string, string>> _serviceProviders;

        public JalveraServiceModule()
        {
            _serviceProviders = new Dictionary<MessageType, Func<string, string>>();
        }

        public string Handle(MessageType messageType, string message)
        {
            if (_serviceProviders.ContainsKey(messageType))
                return _serviceProviders[messageType](message);

            // An unregistered type gets a failure response with Result set to UnknownCommand
            // rather than an exception.
            return JsonConvert.SerializeObject(new ServerResponse<bool>
            {
                Success = false,
                Result = ServerResponseResult.UnknownCommand
            });
        }
        public void Register<TReturn>(MessageType messageType, Func<TReturn> callback)
        {
            // Dictionary.Add throws ArgumentException if the type is already registered. This
            // overload ignores the incoming message text.
            _serviceProviders.Add(messageType, message => WorkMessage(messageType, callback));
        }

        public void Register<TInput, TReturn>(MessageType messageType, Func<TInput, TReturn> callback)
        {
             // Deserialization happens inside the worker lambda, so malformed JSON is caught by
             // WorkMessage and comes back as an error response instead of escaping Handle.
             _serviceProviders.Add(messageType, message =>
             WorkMessage(messageType, () => callback(Deserialize<TInput>(message))));
        }

        private string WorkMessage<TOutput>(MessageType messageType, Func<TOutput> worker)
        {
            try
            {
                var result = worker();

                var response = new ServerResponse<TOutput>();
                response.Response = result;
                response.Success = true;

                return Serialize(response);
            }
            catch (Exception e)
            {
                // Only e.Message is logged and returned; Success false tells the caller that
                // Response holds no result.
                Log.Warn("Error processing {0} : {1}", messageType, e.Message);
                var errorResponse = new ServerResponse<TOutput>();
                errorResponse.Success = false;
                errorResponse.ErrorMessage = e.Message;
                return Serialize(errorResponse);
            }
        }

        private string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value);
        }

        private T Deserialize<T>(string message)
        {
            return JsonConvert.DeserializeObject<T>(message);
        }
    }
}
