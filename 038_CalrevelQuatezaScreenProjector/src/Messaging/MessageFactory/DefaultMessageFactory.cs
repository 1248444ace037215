namespace Calrevel.Quateza.ScreenProjector.Messaging.MessageFactory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using FENVAVEL.Logging;

    using Messages;

    /// <summary>
    /// The wire form of the admission protocol. The code names no wire form besides the reply the
    /// legacy listener sends ("ConnectionResponse,A,IncompatibleVersion,"), so every message takes
    /// that form: UTF-8 text of comma-separated fields, each followed by a comma, starting with the
    /// message name (a MessageIds name) and the SourceId, then the message's own fields:
    /// <list type="bullet">
    /// <item>ConnectionRequest,id,EncryptedPassword,Version,Source,IncludesAudio,Name,</item>
    /// <item>ConnectionResponse,id,Status,StreamPort,Protocol,BitRate,Name,</item>
    /// <item>VolumeUpdate,id,Volume,</item>
    /// <item>any other message: Name,id,</item>
    /// </list>
    /// Enums and booleans go by name. A name is the last field and may hold commas.
    /// </summary>
    public class DefaultMessageFactory : IMessageFactory
    {
        private static readonly TraceQueue Log = new TraceQueue(typeof(DefaultMessageFactory));

        private const char Separator = ',';

        public IMessage MakeMessage(byte[] data)
        {
            var text = Encoding.UTF8.GetString(data);
            var fields = text.Split(Separator).ToList();
            // The comma that ends the last field leaves one empty field behind.
            if (text.EndsWith(Separator.ToString()))
            {
                fields.RemoveAt(fields.Count - 1);
            }

            MessageIds id;
            if (fields.Count < 2 || !Enum.TryParse(fields[0], false, out id) || !Enum.IsDefined(typeof(MessageIds), id))
            {
                Log.Warn("Unknown message '{0}'", text);
                return null;
            }

            try
            {
                var message = MakeMessage(id, fields.Skip(2).ToList());
                message.SourceId = fields[1];
                return message;
            }
            catch (Exception e)
            {
                Log.Warn(e, "Malformed message '{0}'", text);
                return null;
            }
        }

        private static IMessage MakeMessage(MessageIds id, List<string> fields)
        {
            switch (id)
            {
                case MessageIds.ConnectionRequest:
                    return new ConnectionRequestMessage
                               {
                                   EncryptedPassword = fields[0],
                                   Version = fields[1],
                                   Source = ParseEnum<MediaSource>(fields[2]),
                                   IncludesAudio = bool.Parse(fields[3]),
                                   Name = Rest(fields, 4)
                               };
                case MessageIds.ConnectionResponse:
                    return new ConnectionResponseMessage
                               {
                                   Status = ParseEnum<MessageStatus>(fields[0]),
                                   StreamPort = int.Parse(fields[1]),
                                   Protocol = ParseEnum<Protocol>(fields[2]),
                                   BitRate = int.Parse(fields[3]),
                                   Name = Rest(fields, 4)
                               };
                case MessageIds.ConnectionAlive:
                    return new ConnectionAliveMessage();
                case MessageIds.ConnectionTerminated:
                    return new ConnectionTerminatedMessage();
                case MessageIds.VolumeUpdate:
                    return new VolumeUpdateMessage { Volume = ushort.Parse(fields[0]) };
                default:
                    return new Message(id);
            }
        }

        private static T ParseEnum<T>(string field) where T : struct
        {
            var value = (T)Enum.Parse(typeof(T), field, false);
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new FormatException(string.Format("'{0}' is no {1}", field, typeof(T).Name));
            }
            return value;
        }

        private static string Rest(List<string> fields, int index)
        {
            return string.Join(Separator.ToString(), fields.Skip(index).ToArray());
        }

        public byte[] MakeData(IMessage message)
        {
            var fields = new List<object> { message.Id, message.SourceId };

            var request = message as ConnectionRequestMessage;
            if (request != null)
            {
                fields.AddRange(new object[] { request.EncryptedPassword, request.Version, request.Source, request.IncludesAudio, request.Name });
            }

            var response = message as ConnectionResponseMessage;
            if (response != null)
            {
                fields.AddRange(new object[] { response.Status, response.StreamPort, response.Protocol, response.BitRate, response.Name });
            }

            var volume = message as VolumeUpdateMessage;
            if (volume != null)
            {
                fields.Add(volume.Volume);
            }

            var text = new StringBuilder();
            foreach (var field in fields)
            {
                text.Append(field).Append(Separator);
            }
            return Encoding.UTF8.GetBytes(text.ToString());
        }
    }
}
