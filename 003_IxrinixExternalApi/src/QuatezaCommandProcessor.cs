/*
 * Reads a line-based text command protocol from raw bytes, runs each command against the user's
 * SystemClient, and reports the outcome through the ResponseCreated event, which
 * BuildResponseString can then turn into ASCII reply bytes. ProcessCharsAsync gathers characters
 * into _cmdBuilder until a CR or LF, then ProcessCommandAsync splits the line on spaces, picks a
 * handler with GetCommandHandler, checks the minimum argument count, decodes the arguments and
 * awaits the handler. Handlers return a result code and append reply values to a shared list,
 * which is encoded and attached to the event. Startup must run before any input is processed,
 * because IsRunning gates ProcessCharsAsync and _cmdBuilder exists only between Startup and
 * Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FENVAVEL.Logging;
using ConejoCore.ServerCommands;
using Fix.Jalvera.Quateza;
using Fix.Jalvera.Quateza.Common;
using Fix.RemoteSite;
using Fix.Jalvera.Quateza.Common.Meetings;
using ConejoMeetings = Calrevel.Quateza.Common.Meetings.ConejoMeetings;
using Calrevel.Messaging.WhiteBoardExchange;
using Calrevel.Messaging.WhiteBoardExchange.WhiteBoardMessage;
using ValreTro.SystemCore.CommandProcessor;

namespace IxrinixExternalApi
{
    public class QuatezaCommandProcessor : ICommandProcessor
    {
        /// <summary>
        /// One static logger is shared by every processor instance.
        /// </summary>
        private static readonly TraceQueue Log = new TraceQueue(typeof(QuatezaCommandProcessor));

        /// <summary>
        /// Holds the characters of the current unfinished line between calls to ProcessCharsAsync,
        /// so a command split across several reads is joined before it is dispatched. It is null
        /// until Startup and again after Shutdown. There is one builder per processor, not one per
        /// UserInstance, so input passed in for different users goes into the same builder.
        /// </summary>
        private StringBuilder _cmdBuilder;

        /// <summary>
        /// ProcessCharsAsync ignores all input while this is false, which is also what keeps it
        /// from touching the null builder before Startup or after Shutdown.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Raised once for each non-empty command line with a non-null user: for unknown commands,
        /// too few arguments, handler results and handler exceptions alike. State carries the
        /// UserInstance, which BuildResponseString casts back.
        /// </summary>
        public event ResponseEventHandler ResponseCreated;

        /// <summary>
        /// With no subscribers the response is dropped without error.
        /// </summary>
        private void OnResponseCreated(ResponseEventArgs e)
        {
            if (ResponseCreated != null)
            {
                ResponseCreated(this, e);
            }
        }

        /// <summary>
        /// Used for early failures that carry no reply values, so ResponseParameters stays unset
        /// and BuildResponseString appends nothing after the result code.
        /// </summary>
        private void OnResponseCreated(ExternalCommandResult result, string command, UserInstance userInstance)
        {
            var e = new ResponseEventArgs
                {
                    ResultCode = result,
                    OriginalCommand = command,
                    State = userInstance
                };

            OnResponseCreated(e);
        }

        /// <summary>
        /// Shutdown runs first so that any half-built command from an earlier run is thrown away
        /// and a fresh builder is created. It always reports success.
        /// </summary>
        public bool Startup()
        {
            Log.Info("Shutting down to start up.");
            Shutdown();

            Log.Info("Now we are staring up.");

            IsRunning = true;
            _cmdBuilder = new StringBuilder();
            return true;
        }

        /// <summary>
        /// Clearing IsRunning makes later ProcessCharsAsync calls return at once, so the null
        /// builder is never used.
        /// </summary>
        public void Shutdown()
        {
            Log.Info("Shutting down.");
            IsRunning = false;
            _cmdBuilder = null;
        }

        /// <summary>
        /// Each byte is cast straight to a char, so byte values 0–255 become code points
        /// U+0000–U+00FF with no text decoding. Either CR or LF ends a command. A CRLF pair
        /// produces one command, because by the time the second terminator arrives the builder is
        /// empty. A zero or negative length, a null buffer or a stopped processor does nothing.
        /// </summary>
        public async Task ProcessCharsAsync(byte[] buffer, int startIndex, int length, UserInstance userInstance)
        {
            if (buffer == null || length == 0 || !IsRunning)
            {
                return;
            }

            // Example: the bytes "ab\r\ncd" dispatch "ab" once, skip the LF, and leave "cd" in the
            // builder until a later call delivers its terminator.
            for (var i = 0; i < length; i++)
            {
                var currentIndex = startIndex + i;
                // A range that runs past the end of the buffer is cut short here instead of
                // throwing; the characters read so far stay in the builder.
                if (currentIndex >= buffer.Length)
                {
                    return;
                }

                var currentChar = (char) buffer[currentIndex];
                if (currentChar == '\r' || currentChar == '\n')
                {
                    if (_cmdBuilder.Length > 0)
                    {
                        // ToString takes the text before Clear empties the builder, and the
                        // handler is awaited before any further bytes of this buffer are looked
                        // at, so commands run one at a time in arrival order.
                        await ProcessCommandAsync(_cmdBuilder.ToString(), userInstance);
                        _cmdBuilder.Clear();
                    }
                }
                else
                {
                    _cmdBuilder.Append(currentChar);
                    Log.Trace("Added characters to command buffer. New command buffer length: " + _cmdBuilder.Length);
                }
            }
        }

        /// <summary>
        /// Runs one complete line: parse, look up the handler, check the arguments, run the
        /// handler, encode the reply values, and raise ResponseCreated exactly once, except for the
        /// silent early returns below.
        /// </summary>
        private async Task ProcessCommandAsync(string commandText, UserInstance userInstance)
        {
            // Only the first space-separated word is logged, so argument values such as the
            // startsecurity password are kept out of the debug log.
            Log.Debug("Processing command: " + (commandText == null ? string.Empty : commandText.Split(' ')[0]));

            // An empty line or a missing user is dropped without raising any response.
            if (string.IsNullOrEmpty(commandText) || userInstance == null)
            {
                return;
            }

            // Splitting only on spaces, with empty entries removed, makes runs of spaces count as
            // one separator. Tabs and other characters stay inside tokens. A line of spaces alone
            // yields no parts and is dropped on the next check.
            var commandTextParts = commandText.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            if (commandTextParts.Length == 0)
            {
                return;
            }

            // The command keeps its original case so the verbose reply echoes what the client
            // sent, while GetCommandHandler matches it case-insensitively.
            var command = commandTextParts[0];
            var cmdHandler = GetCommandHandler(command);
            if (cmdHandler == null)
            {
                Log.Warn("No command handler defined. Returning InvalidCommand.");
                OnResponseCreated(ExternalCommandResult.InvalidCommand, command, userInstance);
                return;
            }

            // The count leaves out the command word. Example: "swapsources 1" has one argument
            // against a minimum of two and gets InvalidArgCount. Extra arguments beyond the
            // minimum are passed on, which is how the optional second argument of the move
            // commands gets through.
            if (commandTextParts.Length - 1 < cmdHandler.MinimumArgCount)
            {
                Log.Warn("Not enough arguments.");
                OnResponseCreated(ExternalCommandResult.InvalidArgCount, command, userInstance);
                return;
            }

            var args = new List<string>(commandTextParts.Length - 1);
            for (var i = 1; i < commandTextParts.Length; i++)
            {
                var rawArg = commandTextParts[i];
                // Arguments are decoded here and reply values are encoded below, so handlers deal
                // only in plain strings and objects.
                args.Add(UbiSpecialCharacterEncoding.DecodeString(rawArg));
            }

            // Handlers append to this list in wire order, and the reply lists the values in that
            // order.
            var responseParameters = new List<object>();
            ExternalCommandResult result;
            try
            {
                Log.Trace("Calling command handler.");
                // Any exception a handler throws, such as Single finding no matching input, is
                // caught below instead of escaping to the reader loop.
                result = await cmdHandler.Handler(userInstance, args, responseParameters);
                Log.Trace("Command handler completed with result: " + result);
            }
            catch (Exception e)
            {
                Log.Error(e, "Command failed");
                result = ExternalCommandResult.Execution;
                // Values the failed handler had already added are dropped, so an Execution reply
                // carries no partial data.
                responseParameters.Clear();
            }

            // Each value becomes an encoded string: null becomes the encoding's null marker, a
            // DateTime is formatted as two-digit month, day and year followed by the hour without
            // a leading zero and two-digit minutes, and anything else uses ToString, so bools
            // become "True" or "False" and enums their names.
            for (var i = 0; i < responseParameters.Count; i++)
            {
                var param = responseParameters[i];
                if (param == null)
                {
                    responseParameters[i] = UbiSpecialCharacterEncoding.EncodedNullValue;
                }
                else if (param is DateTime)
                {
                    responseParameters[i] = UbiSpecialCharacterEncoding.EncodeString(((DateTime) param).ToString("MM/dd/yy H:mm"));
                }
                else
                {
                    responseParameters[i] = UbiSpecialCharacterEncoding.EncodeString(param.ToString());
                }
            }

            // The full reply, with the encoded values converted to byte arrays, goes out as one
            // event. BuildResponseString later reads those arrays back as ASCII.
            OnResponseCreated(new ResponseEventArgs
                {
                    OriginalCommand = command,
                    ResultCode = result,
                    ResponseParameters = responseParameters.ToByteArrayList(),
                    State = userInstance
                });
        }

        /// <summary>
        /// Formats an event as "&lt;command&gt; &lt;result&gt;:" when the user has verbose mode on,
        /// or just "&lt;result&gt;" when it is off, then appends each reply value after a space and
        /// ends with " &gt;". Example: a verbose getsources with one input named Cam gives
        /// "getsources &lt;result&gt;: 1 1 Cam &gt;".
        /// </summary>
        public byte[] BuildResponseString(ResponseEventArgs e)
        {
            if (e == null)
            {
                // A null event yields null, so callers must handle a missing reply.
                return null;
            }

            // State must hold a non-null UserInstance; any other value fails either at the cast or
            // when the verbose flag is read.
            var userInstance = (UserInstance) e.State;
            var sb = new StringBuilder();
            if (userInstance.UseVerboseMode)
            {
                sb.AppendFormat("{0} {1}:", e.OriginalCommand, e.ResultCode);
            }
            else
            {
                sb.Append(e.ResultCode);
            }

            if (e.ResponseParameters != null && e.ResponseParameters.Count > 0)
            {
                foreach (var responseParameter in e.ResponseParameters)
                {
                    // Reply values are read back as ASCII, so any byte above 0x7F comes out as
                    // '?'.
                    var strParam = Encoding.ASCII.GetString(responseParameter);
                    sb.AppendFormat(" {0}", strParam);
                }
            }

            sb.Append(" >");
            Log.Debug("Response result: " + e.ResultCode);

            // The whole reply is ASCII-encoded as well, so non-ASCII characters in the echoed
            // command also become '?'.
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Maps a command word, lower-cased, to its handler and the minimum number of arguments
        /// checked in ProcessCommandAsync. An unknown word returns null, which the caller reports
        /// as InvalidCommand. A new definition is built on every call.
        /// </summary>
        private QuatezaCommandHandlerDefinition GetCommandHandler(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }

            switch (command.ToLower())
            {
                case "setduplicateprimary":
                    return new QuatezaCommandHandlerDefinition(SetDuplicatePrimary, 1);
                case "setprimaryoutput":
                    return new QuatezaCommandHandlerDefinition(SetPrimaryOutput, 1);
                case "setautoshow":
                    return new QuatezaCommandHandlerDefinition(SetAutoShow, 1);
                case "toggleautoshow":
                    return new QuatezaCommandHandlerDefinition(ToggleAutoShow, 0);
                // Overload resolution binds this to the private handler Shutdown(UserInstance,
                // List, List), which asks the system to power off, not to the public Shutdown()
                // that stops this processor.
                case "shutdown":
                    return new QuatezaCommandHandlerDefinition(Shutdown, 0);
                case "restart":
                    return new QuatezaCommandHandlerDefinition(Restart, 0);
                case "setautoacceptmeetingrequests":
                    return new QuatezaCommandHandlerDefinition(SetAutoAcceptMeetingRequests, 1);
                case "getsources":
                    return new QuatezaCommandHandlerDefinition(GetSources, 0);
                case "getsourcestatus":
                    return new QuatezaCommandHandlerDefinition(GetSourceStatus, 1);
                case "movesourcetopositionone":
                    return new QuatezaCommandHandlerDefinition(MoveSourceToPositionOne, 1);
                case "movesourcetopositiontwo":
                    return new QuatezaCommandHandlerDefinition(MoveSourceToPositionTwo, 1);
                case "swapsources":
                    return new QuatezaCommandHandlerDefinition(SwapSources, 2);
                case "movedvitopositionone":
                    return new QuatezaCommandHandlerDefinition(MoveDviToPositionOne, 1);
                case "movedvitopositiontwo":
                    return new QuatezaCommandHandlerDefinition(MoveDviToPositionTwo, 1);
                case "setsourcevisible":
                    return new QuatezaCommandHandlerDefinition(SetSourceVisible, 2);
                case "setsourceaudioon":
                    return new QuatezaCommandHandlerDefinition(SetSourceAudioOn, 2);
                case "togglesourcevisibility":
                    return new QuatezaCommandHandlerDefinition(ToggleSourceVisibility, 1);
                case "toggleaudio":
                    return new QuatezaCommandHandlerDefinition(ToggleAudio, 1);
                case "rotatesources":
                    return new QuatezaCommandHandlerDefinition(RotateSources, 0);
                case "disconnectsource":
                    return new QuatezaCommandHandlerDefinition(DisconnectSource, 1);
                case "startwhiteboard":
                    return new QuatezaCommandHandlerDefinition(StartWhiteboard, 0);
                case "endwhiteboard":
                    return new QuatezaCommandHandlerDefinition(EndWhiteboard, 0);
                case "clearwhiteboard":
                    return new QuatezaCommandHandlerDefinition(ClearWhiteboard, 0);
                case "startannotation":
                    return new QuatezaCommandHandlerDefinition(StartAnnotation, 0);
                case "endannotation":
                    return new QuatezaCommandHandlerDefinition(EndAnnotation, 0);
                case "startsecurity":
                    return new QuatezaCommandHandlerDefinition(StartSecurity, 2);
                case "startsecuresession":
                    return new QuatezaCommandHandlerDefinition(StartSecureSession, 0);
                case "endsecurity":
                    return new QuatezaCommandHandlerDefinition(EndSecurity, 0);
                case "startmeeting":
                    return new QuatezaCommandHandlerDefinition(StartMeeting, 1);
                case "endmeeting":
                    return new QuatezaCommandHandlerDefinition(EndMeeting, 0);
                case "getaddressbook":
                    return new QuatezaCommandHandlerDefinition(GetAddressBook, 0);
                case "acceptmeeting":
                    return new QuatezaCommandHandlerDefinition(AcceptMeeting, 1);
                case "startpresenting":
                    return new QuatezaCommandHandlerDefinition(StartPresenting, 0);
                case "acceptpresenter":
                    return new QuatezaCommandHandlerDefinition(AcceptPresenter, 1);
                case "ismultisitemeetinginprogress":
                    return new QuatezaCommandHandlerDefinition(IsMultisiteMeetingInProgress, 0);
                case "getmeetingstatus":
                    return new QuatezaCommandHandlerDefinition(GetMeetingStatus, 0);
                case "getpendingmeetingrequest":
                    return new QuatezaCommandHandlerDefinition(GetPendingMeetingRequest, 0);
                case "addmeetingguests":
                    return new QuatezaCommandHandlerDefinition(AddMeetingGuests, 1);
                case "removemeetingguests":
                    return new QuatezaCommandHandlerDefinition(RemoveMeetingGuests, 1);
                case "setinfovisibility":
                    return new QuatezaCommandHandlerDefinition(SetInfoVisibility, 1);
                // Changes a per-user flag that BuildResponseString reads when it formats every
                // later reply for that user.
                case "verbose":
                    return new QuatezaCommandHandlerDefinition(Verbose, 1);
                default:
                    return null;
            }
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case, but not "1" or "on". The full
        /// settings object is read and written back so the other settings keep their current
        /// values.
        /// </summary>
        private async Task<ExternalCommandResult> SetAutoAcceptMeetingRequests(UserInstance userInstance,
            List<string> args, List<object> responseParameters)
        {
            bool desiredAutoAcceptValue;
            if (!bool.TryParse(args[0], out desiredAutoAcceptValue))
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.GetNodeSettings()");
            var settingsResponse = userInstance.SystemClient.GetNodeSettings();
            var settings = settingsResponse.Response;
            // Writing only when the value differs makes the command idempotent; a request for the
            // value already set still returns Success.
            if (settings.AutoAcceptMeetingRequests != desiredAutoAcceptValue)
            {
                settings.AutoAcceptMeetingRequests = desiredAutoAcceptValue;
                Log.Trace("Calling client.SetNodeSettings() after changing AutoAcceptMeetingRequests to {0}",
                    desiredAutoAcceptValue);
                userInstance.SystemClient.SetNodeSettings(settings);
            }
            else
            {
                Log.Warn("No changes made, value is already set as desired.");
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// The parsed flag goes straight to SetSingleSource, and Success is returned without
        /// checking the call's response.
        /// </summary>
        private async Task<ExternalCommandResult> SetDuplicatePrimary(UserInstance userInstance,
            List<string> args, List<object> responseParameters)
        {
            bool setDuplicatePrimaryValue;
            if (!bool.TryParse(args[0], out setDuplicatePrimaryValue))
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.SetSingleSource({0})", setDuplicatePrimaryValue);
            userInstance.SystemClient.SetSingleSource(setDuplicatePrimaryValue);

            return ExternalCommandResult.Success;
        }

        private async Task<ExternalCommandResult> SetPrimaryOutput(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            // Only "a" or "b", in any case, is accepted. Anything else fails before the system is
            // contacted.
            var desiredPrimaryOutput = args[0].ToLower();
            if (desiredPrimaryOutput != "a" && desiredPrimaryOutput != "b")
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            if (desiredPrimaryOutput == "a")
            {
                Log.Trace("Calling client.SetPrimaryDisplayOutput(A)");
                userInstance.SystemClient.SetPrimaryDisplayOutput(PrimaryDisplay.A);
            }
            else
            {
                Log.Trace("Calling client.SetPrimaryDisplayOutput(B)");
                userInstance.SystemClient.SetPrimaryDisplayOutput(PrimaryDisplay.B);
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Reads the current IsForceManualDisplay value and toggles only when it differs from the
        /// requested value. Example: a request of true while IsForceManualDisplay is false calls
        /// ToggleForceDisplay once. If the two already match, nothing changes and the reply is
        /// still Success.
        /// </summary>
        private async Task<ExternalCommandResult> SetAutoShow(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            bool desiredAutoShowValue;
            if (!bool.TryParse(args[0], out desiredAutoShowValue))
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.GetApplicationStatus()");
            var appStatusResponse = userInstance.SystemClient.GetApplicationStatus();
            var appStatus = appStatusResponse.Response;
            if (appStatus.IsForceManualDisplay != desiredAutoShowValue)
            {
                Log.Trace("Calling client.ToggleForceDisplay.");
                userInstance.SystemClient.ToggleForceDisplay();
            }
            else
            {
                Log.Warn("No changes made, value is already set as desired.");
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Toggles unconditionally, so two calls return the display setting to where it started.
        /// </summary>
        private async Task<ExternalCommandResult> ToggleAutoShow(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.ToggleForceDisplay.");
            userInstance.SystemClient.ToggleForceDisplay();

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Success means only that the shutdown request was sent; the call's response is not
        /// checked.
        /// </summary>
        private async Task<ExternalCommandResult> Shutdown(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.RequestSystemRestart(shutdown)");
            userInstance.SystemClient.RequestSystemRestart(RestartMode.Shutdown);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// As with the shutdown handler, Success means only that the reboot request was sent.
        /// </summary>
        private async Task<ExternalCommandResult> Restart(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.RequestSystemRestart(reboot)");
            userInstance.SystemClient.RequestSystemRestart(RestartMode.Reboot);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Replies with the input count, then a 1-based position and a name for each input in
        /// LayerIndex order. Example: inputs A at layer 0 and B at layer 1 give 2, 1, A, 2, B. The
        /// positions are counted through the sorted list, not taken from LayerIndex. The list is
        /// copied before sorting so the server response itself is left untouched.
        /// </summary>
        private Task<ExternalCommandResult> GetSources(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.GetInputs().");
            var inputs = new List<QuatezaInputInfo>(userInstance.SystemClient.GetInputs().Response);
            inputs = inputs.OrderBy(x => x.LayerIndex).ToList();
            responseParameters.Add(inputs.Count);
            var layerIndex = 1;
            foreach (var input in inputs)
            {
                responseParameters.Add(layerIndex);
                responseParameters.Add(input.Name);
                layerIndex++;
            }

            return Task.FromResult(ExternalCommandResult.Success);
        }

        /// <summary>
        /// Resolves a 1-based position to an input ID, then replies with eight values in a fixed
        /// order: name, type, audio enabled, connected, visible, 1-based position, audio supported
        /// and forced disconnect supported.
        /// </summary>
        private async Task<ExternalCommandResult> GetSourceStatus(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Guid inputId;
            int layerIndex;
            if (!GetIndexNumberFromArgs(userInstance, args[0], out layerIndex, out inputId))
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            // Single throws if the ID is not in the list exactly once; ProcessCommandAsync turns
            // that into an Execution reply.
            var input = userInstance.SystemClient.GetInputs().Response.Single(x => x.InputID == inputId);
            responseParameters.Add(input.Name);
            responseParameters.Add(input.InputType.ToString());
            responseParameters.Add(input.IsAudioEnabled);
            responseParameters.Add(input.IsConnected);
            responseParameters.Add(input.IsVisible);
            // LayerIndex is zero-based, so adding one reports the same 1-based position the client
            // passes in.
            responseParameters.Add(input.LayerIndex + 1);
            responseParameters.Add(input.SupportsAudio);
            responseParameters.Add(input.SupportsForcedDisconnect);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Position one is layer 0. The optional second argument is handled by
        /// MoveSourceToPositionX.
        /// </summary>
        private async Task<ExternalCommandResult> MoveSourceToPositionOne(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            return MoveSourceToPositionX(0, userInstance, args);
        }

        /// <summary>
        /// Position two is layer 1.
        /// </summary>
        private async Task<ExternalCommandResult> MoveSourceToPositionTwo(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            return MoveSourceToPositionX(1, userInstance, args);
        }

        /// <summary>
        /// Moves the input at a 1-based position to the given zero-based layer, then applies the
        /// optional second argument. Example: "movesourcetopositiontwo 4 true" moves layer 3 to
        /// layer 1, then shows the inputs at layers 0–1 and hides the rest.
        /// </summary>
        private static ExternalCommandResult MoveSourceToPositionX(int newLayerPosition, UserInstance userInstance,
            List<string> args)
        {
            int layerIndex;
            if (!GetIndexNumberFromArgs(userInstance, args[0], out layerIndex))
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.SetLayerIndex({0},{1})", layerIndex, newLayerPosition);
            var result = userInstance.SystemClient.SetLayerIndex(layerIndex, newLayerPosition);
            // If the move fails, the visibility step is skipped.
            if (!result.Success)
            {
                return ExternalCommandResult.Execution;
            }

            // The inputs are read again after the move, so visibility is set against the new
            // order.
            return OnlyShowSourcesAtOrBelowIndex(newLayerPosition, userInstance, args);
        }

        /// <summary>
        /// Both positions are checked before anything is called, so one bad position leaves the
        /// layout unchanged.
        /// </summary>
        private static async Task<ExternalCommandResult> SwapSources(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            int layerIndexOne;
            if (!GetIndexNumberFromArgs(userInstance, args[0], out layerIndexOne))
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            int layerIndexTwo;
            if (!GetIndexNumberFromArgs(userInstance, args[1], out layerIndexTwo))
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.SwapLayers({0}, {1})", layerIndexOne, layerIndexTwo);
            var result = userInstance.SystemClient.SwapLayers(layerIndexOne, layerIndexTwo);
            if (!result.Success)
            {
                return ExternalCommandResult.Execution;
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Runs only when a second argument is present and parses as true. A missing, unparsable or
        /// false value still returns Success with no change. Visibility is toggled only for inputs
        /// in the wrong state. Example with index 0: a hidden input at layer 0 is toggled on, and a
        /// visible input at layer 2 is toggled off.
        /// </summary>
        private static ExternalCommandResult OnlyShowSourcesAtOrBelowIndex(int index, UserInstance userInstance,
            List<string> args)
        {
            bool parsedValue;
            if (args.Count <= 1 || !bool.TryParse(args[1], out parsedValue))
            {
                Log.Trace("Not hiding or shwoing any sources because parameter not passed in or failed to parse as bool.");
                return ExternalCommandResult.Success;
            }

            if (!parsedValue)
            {
                Log.Trace("Not hiding or showing any sources because parameter is false.");
                return ExternalCommandResult.Success;
            }

            Log.Trace("Only showing sources at or below index {0}", index);
            Log.Trace("Calling client.GetInputs()");
            var inputs = new List<QuatezaInputInfo>(userInstance.SystemClient.GetInputs().Response);
            // With no inputs this returns Execution, even though the layer move has already been
            // done.
            if (inputs.Count == 0)
            {
                Log.Error("Command failing because source count is zero.");
                return ExternalCommandResult.Execution;
            }

            foreach (var input in inputs)
            {
                if ((input.LayerIndex <= index && !input.IsVisible) ||
                    (input.LayerIndex > index && input.IsVisible))
                {
                    Log.Trace("Calling client.ToggleInputVisibility({0}).", input.InputID);
                    userInstance.SystemClient.ToggleInputVisibility(input.InputID);
                }
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Turns "a" or "b" into the 1-based position of the matching DVI input by rewriting
        /// args[0] in place, then runs the normal move. Any optional second argument passes through
        /// unchanged.
        /// </summary>
        private async Task<ExternalCommandResult> MoveDviToPositionOne(UserInstance userInstance,
            List<string> args, List<object> responseParameters)
        {
            var result = UpdateArgsFromDviNameToSourceIndex(userInstance, args);
            if (result != ExternalCommandResult.Success)
            {
                return result;
            }

            return await MoveSourceToPositionOne(userInstance, args, responseParameters);
        }

        private async Task<ExternalCommandResult> MoveDviToPositionTwo(UserInstance userInstance,
            List<string> args, List<object> responseParameters)
        {
            var result = UpdateArgsFromDviNameToSourceIndex(userInstance, args);
            if (result != ExternalCommandResult.Success)
            {
                return result;
            }

            return await MoveSourceToPositionTwo(userInstance, args, responseParameters);
        }

        private static ExternalCommandResult UpdateArgsFromDviNameToSourceIndex(UserInstance userInstance,
            List<string> args)
        {
            if (args[0].ToLower() != "a" && args[0].ToLower() != "b")
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.GetInputs()");
            var inputsResponse = userInstance.SystemClient.GetInputs();
            var inputs = new List<QuatezaInputInfo>(inputsResponse.Response);
            if (inputs.Count == 0)
            {
                Log.Error("Command failing because source count is zero.");
                return ExternalCommandResult.Execution;
            }

            // Matches a DVI input whose name, ignoring case, is "input a" or "input b". No match
            // gives null; more than one match makes SingleOrDefault throw, which
            // ProcessCommandAsync reports as Execution.
            var desiredDvi = inputs.SingleOrDefault(
                x => x.InputType == QuatezaInputType.DVI && x.Name.ToLower() == string.Format("input {0}", args[0].ToLower()));
            if (desiredDvi == null)
            {
                Log.Error("Command failing because source is null.");
                return ExternalCommandResult.Execution;
            }

            Log.Trace("Calling MoveSourceToPositionOne()");
            // Example: a DVI input named "Input B" at layer 2 rewrites args[0] to "3", which
            // GetIndexNumberFromArgs later turns back into layer 2. The invariant culture keeps
            // the digits plain.
            args[0] = (desiredDvi.LayerIndex + 1).ToString(CultureInfo.InvariantCulture);
            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// The visibility flag is checked before the position, and the toggle happens only when the
        /// state differs, so repeating the command does nothing more.
        /// </summary>
        private async Task<ExternalCommandResult> SetSourceVisible(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            bool desiredVisibility;
            if (!bool.TryParse(args[1], out desiredVisibility))
            {
                Log.Warn("Command failing because some argument is invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            var desiredInput = GetInputInfoFromLayerIndex(userInstance, args[0]);
            if (desiredInput == null)
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            if (desiredVisibility != desiredInput.IsVisible)
            {
                Log.Trace("Calling client.ToggleInputVisibility({0}).", desiredInput.InputID);
                userInstance.SystemClient.ToggleInputVisibility(desiredInput.InputID);
            }
            else
            {
                Log.Trace("Nothing to do, source visibility state is already as desired.");
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Works like SetSourceVisible but for audio: it toggles only when IsAudioEnabled differs
        /// from the requested state.
        /// </summary>
        private async Task<ExternalCommandResult> SetSourceAudioOn(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            bool desiredAudioState;
            if (!bool.TryParse(args[1], out desiredAudioState))
            {
                Log.Warn("Command failing because some argument is invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            var desiredInput = GetInputInfoFromLayerIndex(userInstance, args[0]);
            if (desiredInput == null)
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            if (desiredAudioState != desiredInput.IsAudioEnabled)
            {
                Log.Trace("Calling client.ToggleAudio({0}).", desiredInput.InputID);
                userInstance.SystemClient.ToggleAudio(desiredInput.InputID);
            }
            else
            {
                Log.Trace("Nothing to do, source audio is as desired.");
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Accepts positions 1–5, converts to zero-based, and toggles whatever the current
        /// visibility is, so the result depends on the current state.
        /// </summary>
        private async Task<ExternalCommandResult> ToggleSourceVisibility(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            int layerIndex;
            if (!int.TryParse(args[0], out layerIndex) || layerIndex < 1 || layerIndex > 5)
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.GetInputIDByIndex().");
            var inputId = userInstance.SystemClient.GetInputIDByIndex(layerIndex - 1).Response;
            Log.Trace("Calling client.ToggleInputVisibility({0}).", inputId);
            userInstance.SystemClient.ToggleInputVisibility(inputId);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Same 1–5 check and zero-based conversion as ToggleSourceVisibility, but toggles audio.
        /// </summary>
        private async Task<ExternalCommandResult> ToggleAudio(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            int layerIndex;
            if (!int.TryParse(args[0], out layerIndex) || layerIndex < 1 || layerIndex > 5)
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling client.GetInputIDByIndex().");
            var inputId = userInstance.SystemClient.GetInputIDByIndex(layerIndex - 1).Response;
            userInstance.SystemClient.ToggleAudio(inputId);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Rotation is left entirely to the system call, and Success is returned without checking
        /// its response.
        /// </summary>
        private async Task<ExternalCommandResult> RotateSources(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.RotateLayers().");
            userInstance.SystemClient.RotateLayers();

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// An input that cannot be force-disconnected gets Execution without any disconnect call
        /// being made.
        /// </summary>
        private async Task<ExternalCommandResult> DisconnectSource(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            var desiredInput = GetInputInfoFromLayerIndex(userInstance, args[0]);
            if (desiredInput == null)
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            if (!desiredInput.SupportsForcedDisconnect)
            {
                Log.Warn("Source does not support force disconnect.");
                return ExternalCommandResult.Execution;
            }

            Log.Trace("Calling client.ForceDisconnect({0}).", desiredInput.InputID);
            userInstance.SystemClient.ForceDisconnect(desiredInput.InputID);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Returns null for a position outside 1–5 or a layer with no input; callers report that as
        /// InvalidArgValue. Single throws if the resolved ID is not in the input list exactly once.
        /// </summary>
        private QuatezaInputInfo GetInputInfoFromLayerIndex(UserInstance userInstance, string layerIndexStr)
        {
            Guid inputId;
            int layerIndexInt;
            if (!GetIndexNumberFromArgs(userInstance, layerIndexStr, out layerIndexInt, out inputId))
            {
                return null;
            }

            Log.Trace("Calling client.GetInputs().");
            return userInstance.SystemClient.GetInputs().Response.Single(x => x.InputID == inputId);
        }

        /// <summary>
        /// The input ID is thrown away, but a position with no input behind it still fails, because
        /// the overload below rejects an empty ID.
        /// </summary>
        private static bool GetIndexNumberFromArgs(UserInstance userInstance, string layerIndexStr, out int layerIndexInt)
        {
            Guid temp;
            return GetIndexNumberFromArgs(userInstance, layerIndexStr, out layerIndexInt, out temp);
        }

        /// <summary>
        /// Converts a 1-based position "1"–"5" to zero-based 0–4 and asks the server for the input
        /// ID at that layer. Example: "5" becomes 4. "0" or "6" fails before the server is called.
        /// </summary>
        private static bool GetIndexNumberFromArgs(UserInstance userInstance, string layerIndexStr, out int layerIndexInt,
            out Guid inputId)
        {
            inputId = Guid.Empty;
            if (!int.TryParse(layerIndexStr, out layerIndexInt) || layerIndexInt < 1 || layerIndexInt > 5)
            {
                Log.Warn("Layer index is invalid.");
                return false;
            }

            layerIndexInt = layerIndexInt - 1;

            Log.Trace("Calling client.GetInputIDByIndex()");
            inputId = userInstance.SystemClient.GetInputIDByIndex(layerIndexInt).Response;
            // An empty ID from the server means no input sits at that layer, so the position
            // counts as invalid.
            if (inputId == Guid.Empty)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enabling a whiteboard that is already on is reported as Execution. This command is not
        /// idempotent.
        /// </summary>
        private async Task<ExternalCommandResult> StartWhiteboard(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            if (!userInstance.SystemClient.IsWhiteBoardEnabled().Response)
            {
                Log.Trace("Calling client.EnableWhiteboard().");
                userInstance.SystemClient.EnableWhiteboard();

                return ExternalCommandResult.Success;
            }

            Log.Warn("Command failing because whiteboard is already enabled.");
            return ExternalCommandResult.Execution;
        }

        /// <summary>
        /// Ending a whiteboard that is not on is likewise reported as Execution.
        /// </summary>
        private async Task<ExternalCommandResult> EndWhiteboard(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            if (userInstance.SystemClient.IsWhiteBoardEnabled().Response)
            {
                Log.Trace("Calling client.DisableWhiteboard().");
                userInstance.SystemClient.DisableWhiteboard();

                return ExternalCommandResult.Success;
            }

            Log.Warn("Command failing because whiteboard is not enabled.");
            return ExternalCommandResult.Execution;
        }

        /// <summary>
        /// Clearing goes through the whiteboard exchange instead of SystemClient, with a new GUID
        /// for each message, and does not check whether a whiteboard is open.
        /// </summary>
        private async Task<ExternalCommandResult> ClearWhiteboard(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Clearing whiteboard.");
            userInstance.WhiteBoardExchangeSender.SendMessage(new ClearWhiteBoardMessage(Guid.NewGuid()));

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Start and end each set one fixed AnnotationState value, and both return Success without
        /// checking the response.
        /// </summary>
        private async Task<ExternalCommandResult> StartAnnotation(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.SetAnnotationState(On)");
            userInstance.SystemClient.SetAnnotationState(AnnotationState.AllowNoStartOrStop);

            return ExternalCommandResult.Success;
        }

        private async Task<ExternalCommandResult> EndAnnotation(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.SetAnnotationState(Off)");
            userInstance.SystemClient.SetAnnotationState(AnnotationState.AllowStartOnly);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// args[0] is the password and args[1] a timeout in minutes from 1 to 1440; the server
        /// receives seconds. Example: 30 becomes 1800, and the maximum of 1440 becomes 86400. The
        /// timeout is checked before the password, and a blank password gives Execution rather than
        /// InvalidArgValue.
        /// </summary>
        private async Task<ExternalCommandResult> StartSecurity(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            var password = args[0];
            int timeout;
            if (!int.TryParse(args[1], out timeout) || timeout < 1 || timeout > 1440)
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                Log.Warn("Command failing because password is empty.");
                return ExternalCommandResult.Execution;
            }

            var result = userInstance.SystemClient.SetIxrinixPassword(password, timeout*60);

            return result.Response ? ExternalCommandResult.Success : ExternalCommandResult.Execution;
        }

        /// <summary>
        /// On success the session key is the only reply value.
        /// </summary>
        private async Task<ExternalCommandResult> StartSecureSession(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.StartSecureSession.");
            var sessionKey = userInstance.SystemClient.StartSecureSession();
            if (sessionKey.Success)
            {
                responseParameters.Add(sessionKey.Response);
                return ExternalCommandResult.Success;
            }

            return ExternalCommandResult.Execution;
        }

        /// <summary>
        /// The server's success flag alone decides the reply code.
        /// </summary>
        private async Task<ExternalCommandResult> EndSecurity(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.EndSecureSession.");
            var endResponse = userInstance.SystemClient.EndSecureSession();
            if (endResponse.Success)
            {
                return ExternalCommandResult.Success;
            }

            return ExternalCommandResult.Execution;
        }

        /// <summary>
        /// A meeting already in progress gives Execution with the reason "meeting_in_progress".
        /// Otherwise every argument is read as a remote site name.
        /// </summary>
        private async Task<ExternalCommandResult> StartMeeting(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            if (IsInMeeting(userInstance))
            {
                Log.Warn("Command failing because there is a meeting in progess.");
                responseParameters.Add("meeting_in_progress");
                return ExternalCommandResult.Execution;
            }

            return StartMeetingInternal(userInstance, args, responseParameters);
        }

        private static bool IsInMeeting(UserInstance userInstance)
        {
            return userInstance.SystemClient.IsMeetingInProgress().Response;
        }

        /// <summary>
        /// If any name cannot be resolved, no meeting is started and the lookup's reason and code
        /// are returned.
        /// </summary>
        private static ExternalCommandResult StartMeetingInternal(UserInstance userInstance, List<string> args, List<object> responseParameters)
        {
            List<RemoteSite> desiredSites;
            ExternalCommandResult externalCommandResult;
            if (GetRemoteSitesFromArgs(userInstance, args, responseParameters, out desiredSites, out externalCommandResult))
            {
                return externalCommandResult;
            }

            userInstance.SystemClient.StartMeeting(desiredSites);

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Returns true when the caller should stop, which is the reverse of the usual Try pattern.
        /// It stops at the first unknown name, adds "&lt;name&gt;_not_found" and sets
        /// InvalidArgValue. Example: with sites A and B, the arguments "A C" add "C_not_found". A
        /// name given twice is added twice.
        /// </summary>
        private static bool GetRemoteSitesFromArgs(UserInstance userInstance, List<string> args,
            List<object> responseParameters,
            out List<RemoteSite> desiredSites,
            out ExternalCommandResult externalCommandResult)
        {
            desiredSites = new List<RemoteSite>();
            externalCommandResult = ExternalCommandResult.Success;

            Log.Trace("Calling client.GetRemoteSites().");
            var allRemoteSites = userInstance.SystemClient.GetRemoteSites().Response;

            foreach (var givenSite in args)
            {
                // Names are matched exactly, with case; if two sites share a name, the first one
                // listed wins.
                var desiredSite = allRemoteSites.FirstOrDefault(rs => rs.Name.Equals(givenSite));
                if (desiredSite == null)
                {
                    responseParameters.Add(string.Format("{0}_not_found", givenSite));
                    externalCommandResult = ExternalCommandResult.InvalidArgValue;
                    return true;
                }

                desiredSites.Add(desiredSite);
            }

            return false;
        }

        /// <summary>
        /// Ends the meeting without checking the role or the call's response.
        /// </summary>
        private async Task<ExternalCommandResult> EndMeeting(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.EndMeeting().");
            userInstance.SystemClient.EndMeeting();

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// If the role cannot be read, the reply is "server_error". When not in a meeting, the
        /// named sites start a new one. Otherwise the user must be the host, and the sites' IDs are
        /// sent as additions with an empty removal list.
        /// </summary>
        private async Task<ExternalCommandResult> AddMeetingGuests(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            var meetingRoleResponse = userInstance.SystemClient.GetCurrentMeetingRole();
            if (!meetingRoleResponse.Success)
            {
                responseParameters.Add("server_error");
                return ExternalCommandResult.Execution;
            }

            var currentRole = meetingRoleResponse.Response;
            if (currentRole == MeetingRole.NotInMeeting)
            {
                return StartMeetingInternal(userInstance, args, responseParameters);
            }

            return ManageMeeting(userInstance, args, responseParameters, currentRole,
                desiredSites => userInstance.SystemClient.ManageMeeting(desiredSites.Select(s => s.ID).ToList(),
                    new List<Guid>()));
        }

        /// <summary>
        /// Unlike AddMeetingGuests there is no fallback to starting a meeting, so a user not in a
        /// meeting gets "not_host" from ManageMeeting.
        /// </summary>
        private async Task<ExternalCommandResult> RemoveMeetingGuests(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            var meetingRoleResponse = userInstance.SystemClient.GetCurrentMeetingRole();
            if (!meetingRoleResponse.Success)
            {
                responseParameters.Add("server_error");
                return ExternalCommandResult.Execution;
            }

            var currentRole = meetingRoleResponse.Response;

            return ManageMeeting(userInstance, args, responseParameters, currentRole,
                desiredSites => userInstance.SystemClient.ManageMeeting(new List<Guid>(),
                    desiredSites.Select(s => s.ID).ToList()));
        }

        /// <summary>
        /// Checks that the user is the host, resolves every site name, then runs the add or remove
        /// callback. A failed callback puts the server's response text into
        /// "server_error_managing_meeting_&lt;text&gt;".
        /// </summary>
        private static ExternalCommandResult ManageMeeting(UserInstance userInstance, List<string> args,
            List<object> responseParameters, MeetingRole role,
            Func<List<RemoteSite>, ServerResponse<string>> work)
        {
            if (role != MeetingRole.Host)
            {
                responseParameters.Add("not_host");
                return ExternalCommandResult.Execution;
            }

            List<RemoteSite> desiredSites;
            ExternalCommandResult externalCommandResult;
            if (GetRemoteSitesFromArgs(userInstance, args, responseParameters, out desiredSites,
                out externalCommandResult))
            {
                return externalCommandResult;
            }

            var manageResult = work(desiredSites);
            if (!manageResult.Success)
            {
                responseParameters.Add(string.Format("server_error_managing_meeting_{0}", manageResult.Response));
                return ExternalCommandResult.Execution;
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// A null site list is treated as empty, giving the single value 0. Otherwise the reply is
        /// the count followed by each name.
        /// </summary>
        private Task<ExternalCommandResult> GetAddressBook(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling client.GetRemoteSites().");
            var remoteSites = userInstance.SystemClient.GetRemoteSites().Response;
            if (remoteSites == null)
            {
                remoteSites = new List<RemoteSite>();
            }

            responseParameters.Add(remoteSites.Count);
            foreach (var remoteSite in remoteSites)
            {
                responseParameters.Add(remoteSite.Name);
            }

            return Task.FromResult(ExternalCommandResult.Success);
        }

        /// <summary>
        /// Answers the newest pending request through AnswerMeetingRequest.
        /// </summary>
        private async Task<ExternalCommandResult> AcceptMeeting(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            bool shouldAccept;
            if (!bool.TryParse(args[0], out shouldAccept))
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling AnswerMeetingRequest.");
            return await AnswerMeetingRequest(userInstance, shouldAccept);
        }

        /// <summary>
        /// A host cancels the current sharing; any other role asks the host to pull its content.
        /// The boolean from either call decides between Success and Execution.
        /// </summary>
        private async Task<ExternalCommandResult> StartPresenting(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            bool result = false;

            Log.Trace("Calling client.GetCurrentMeetingRole.");
            if (userInstance.SystemClient.GetCurrentMeetingRole().Response == MeetingRole.Host)
            {
                Log.Trace("Calling client.CancelSharing.");
                result = userInstance.SystemClient.CancelSharing().Response;
            }
            else
            {
                Log.Trace("Calling client.RequestHostPull.");
                result = userInstance.SystemClient.RequestHostPull().Response;
            }

            return result ? ExternalCommandResult.Success : ExternalCommandResult.Execution;
        }

        /// <summary>
        /// Follows the same AnswerMeetingRequest path as AcceptMeeting, so both commands answer the
        /// newest pending request whatever its type.
        /// </summary>
        private async Task<ExternalCommandResult> AcceptPresenter(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            bool shouldAccept;
            if (!bool.TryParse(args[0], out shouldAccept))
            {
                Log.Warn("Command failing because some arguments are invalid.");
                return ExternalCommandResult.InvalidArgValue;
            }

            Log.Trace("Calling AnswerMeetingRequest.");
            return await AnswerMeetingRequest(userInstance, shouldAccept);
        }


        /// <summary>
        /// No pending requests gives Execution. Otherwise the newest request is answered and
        /// Success is returned without checking the answer's response.
        /// </summary>
        private async Task<ExternalCommandResult> AnswerMeetingRequest(UserInstance userInstance, bool shouldAccept)
        {
            Log.Trace("Calling client.GetCurrentMeetingRequests()");
            var currentMeetingRequests = userInstance.SystemClient.GetCurrentMeetingRequests().Response;
            if (currentMeetingRequests.Count == 0)
            {
                return ExternalCommandResult.Execution;
            }

            var requestToAnswer = GetNewestMeetingRequest(currentMeetingRequests);
            userInstance.SystemClient.AnswerMeetingRequest(requestToAnswer.ID, shouldAccept);
            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Callers must pass a non-empty list, because First throws on an empty one.
        /// OrderByDescending is stable, so among requests with equal times the one listed first
        /// wins.
        /// </summary>
        private static MeetingRequest GetNewestMeetingRequest(List<MeetingRequest> pendingRequests)
        {
            return pendingRequests.OrderByDescending(x => x.RequestTime).First();
        }

        /// <summary>
        /// The bool becomes "True" or "False" when encoded in ProcessCommandAsync.
        /// </summary>
        private async Task<ExternalCommandResult> IsMultisiteMeetingInProgress(UserInstance userInstance,
            List<string> args, List<object> responseParameters)
        {
            Log.Trace("Calling client.IsMeetingInProgress()");
            var response = userInstance.SystemClient.IsMeetingInProgress();
            if (response.Success)
            {
                responseParameters.Add(response.Response);
                return ExternalCommandResult.Success;
            }

            return ExternalCommandResult.Execution;
        }

        /// <summary>
        /// Replies with this site's role string and the member count, then for each member its name
        /// followed by its role string, or by its request status if that status is not Success.
        /// Example: own role Host, member X presenting and member Y with a failed status give
        /// HostViewing, 2, X, Presenter, Y, Y's status.
        /// </summary>
        private async Task<ExternalCommandResult> GetMeetingStatus(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling userInstance.SystemClient.GetMeetingStatus()");
            var meetingRoleResponse = userInstance.SystemClient.GetCurrentMeetingRole();
            if (!meetingRoleResponse.Success)
            {
                return ExternalCommandResult.Execution;
            }

            Log.Trace("Calling userInstance.SystemClient.GetMeetingMembers()");
            var meetingMembersResponse = userInstance.SystemClient.GetMeetingMembers();
            if (!meetingMembersResponse.Success)
            {
                return ExternalCommandResult.Execution;
            }

            responseParameters.Add(GetRoleString(meetingRoleResponse.Response, meetingMembersResponse.Response));
            responseParameters.Add(meetingMembersResponse.Response.Count);
            foreach (ConejoMeetings.MeetingMember member in meetingMembersResponse.Response)
            {
                responseParameters.Add(member.Name);
                if (member.Status != MeetingRequestResponse.Success)
                {
                    responseParameters.Add(member.Status);
                }
                else
                {
                    responseParameters.Add(GetRoleString(member.CurrentMeetingRole, meetingMembersResponse.Response));
                }
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Roles other than Host use their enum name. A host becomes "HostViewing" if any member is
        /// currently Presenter, and "HostPresenting" otherwise. The same rule applies to a member
        /// whose role is Host.
        /// </summary>
        private static string GetRoleString(MeetingRole meetingRole, List<ConejoMeetings.MeetingMember> meetingMembers)
        {
            string roleString = meetingRole.ToString();
            if (meetingRole == MeetingRole.Host)
            {
                if (meetingMembers.Any(m => m.CurrentMeetingRole == MeetingRole.Presenter))
                {
                    roleString = "HostViewing";
                }
                else
                {
                    roleString = "HostPresenting";
                }
            }

            return roleString;
        }

        /// <summary>
        /// Replies "None" when nothing is pending, or else the type and name of the newest request.
        /// </summary>
        private async Task<ExternalCommandResult> GetPendingMeetingRequest(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            Log.Trace("Calling userInstance.SystemClient.GetCurrentMeetingRequests()");
            var currentMeetingResponse = userInstance.SystemClient.GetCurrentMeetingRequests();
            if (!currentMeetingResponse.Success)
            {
                return ExternalCommandResult.Execution;
            }

            if (currentMeetingResponse.Response.Count == 0)
            {
                responseParameters.Add("None");
            }
            else
            {
                var request = GetNewestMeetingRequest(currentMeetingResponse.Response);
                responseParameters.Add(request.RequestType);
                responseParameters.Add(request.Name);
            }

            return ExternalCommandResult.Success;
        }

        /// <summary>
        /// Enum.TryParse ignores case here and also accepts numeric strings, including numbers that
        /// match no named value. Both the call's success flag and its returned bool must be true
        /// for a Success reply.
        /// </summary>
        private async Task<ExternalCommandResult> SetInfoVisibility(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            IxrinixInfoVisibility visibility;
            if (!Enum.TryParse(args[0], true, out visibility))
            {
                return ExternalCommandResult.InvalidArgValue;
            }

            var infoVisibilityResponse = userInstance.SystemClient.SetInfoVisibility(visibility);
            if (infoVisibilityResponse.Success && infoVisibilityResponse.Response)
            {
                return ExternalCommandResult.Success;
            }

            return ExternalCommandResult.Execution;
        }

        private async Task<ExternalCommandResult> Verbose(UserInstance userInstance, List<string> args,
            List<object> responseParameters)
        {
            // "on"/"true" and "off"/"false" are accepted in any case. A reply formatted after this
            // handler returns already uses the new mode, because BuildResponseString reads the
            // flag when it formats.
            switch (args[0].ToLower())
            {
                case "on":
                case "true":
                    userInstance.UseVerboseMode = true;
                    break;
                case "off":
                case "false":
                    userInstance.UseVerboseMode = false;
                    break;
                default:
                    return ExternalCommandResult.InvalidArgValue;
            }

            return ExternalCommandResult.Success;
        }
    }
}
