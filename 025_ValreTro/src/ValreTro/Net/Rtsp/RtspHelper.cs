namespace ValreTro.Net.Rtsp
{
    /// <summary>
    /// Converts the RTSP enums to and from the strings written in RTSP messages, and gives the
    /// reason phrase of a status code (RFC 2326, 7.1.1). The parsers return null for an unknown
    /// string and ignore case.
    /// </summary>
    public static class RtspHelper
    {
        #region RtspAction

        public static string GetStringFromRtspAction(RtspAction action)
        {
            switch (action)
            {
                case RtspAction.OPTIONS: return "OPTIONS";
                case RtspAction.DESCRIBE: return "DESCRIBE";
                case RtspAction.SETUP: return "SETUP";
                case RtspAction.PLAY: return "PLAY";
                case RtspAction.PAUSE: return "PAUSE";
                case RtspAction.TEARDOWN: return "TEARDOWN";
                case RtspAction.GET_PARAMETER: return "GET_PARAMETER";
                case RtspAction.SET_PARAMETER: return "SET_PARAMETER";
                default: return null;
            }
        }

        public static RtspAction? GetRtspActionFromString(string action)
        {
            switch ((action ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "OPTIONS": return RtspAction.OPTIONS;
                case "DESCRIBE": return RtspAction.DESCRIBE;
                case "SETUP": return RtspAction.SETUP;
                case "PLAY": return RtspAction.PLAY;
                case "PAUSE": return RtspAction.PAUSE;
                case "TEARDOWN": return RtspAction.TEARDOWN;
                case "GET_PARAMETER": return RtspAction.GET_PARAMETER;
                case "SET_PARAMETER": return RtspAction.SET_PARAMETER;
                default: return null;
            }
        }

        #endregion

        #region Transport header parts

        public static string GetStringFromCommunicationType(CommunicationType communicationType)
        {
            return communicationType == CommunicationType.Multicast ? "multicast" : "unicast";
        }

        public static CommunicationType? GetCommunicationTypeFromString(string communicationType)
        {
            switch ((communicationType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "unicast": return CommunicationType.Unicast;
                case "multicast": return CommunicationType.Multicast;
                default: return null;
            }
        }

        public static string GetStringFromLowerTransport(LowerTransport lowerTransport)
        {
            return lowerTransport == LowerTransport.TCP ? "TCP" : "UDP";
        }

        public static LowerTransport? GetLowerTransportFromString(string lowerTransport)
        {
            switch ((lowerTransport ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "UDP": return LowerTransport.UDP;
                case "TCP": return LowerTransport.TCP;
                default: return null;
            }
        }

        public static string GetStringFromSetupTransport(SetupTransport setupTransport)
        {
            return setupTransport == SetupTransport.RTP_SAVP ? "RTP/SAVP" : "RTP/AVP";
        }

        public static SetupTransport? GetSetupTransportFromString(string setupTransport)
        {
            switch ((setupTransport ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "RTP/AVP": return SetupTransport.RTP_AVP;
                case "RTP/SAVP": return SetupTransport.RTP_SAVP;
                default: return null;
            }
        }

        #endregion

        #region Status codes

        public static string GetStatusCodeMessage(int statusCode)
        {
            switch (statusCode)
            {
                case 100: return "Continue";
                case 200: return "OK";
                case 201: return "Created";
                case 250: return "Low on Storage Space";
                case 300: return "Multiple Choices";
                case 301: return "Moved Permanently";
                case 302: return "Moved Temporarily";
                case 303: return "See Other";
                case 304: return "Not Modified";
                case 305: return "Use Proxy";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 402: return "Payment Required";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 406: return "Not Acceptable";
                case 407: return "Proxy Authentication Required";
                case 408: return "Request Time-out";
                case 410: return "Gone";
                case 411: return "Length Required";
                case 412: return "Precondition Failed";
                case 413: return "Request Entity Too Large";
                case 414: return "Request-URI Too Large";
                case 415: return "Unsupported Media Type";
                case 451: return "Parameter Not Understood";
                case 452: return "Conference Not Found";
                case 453: return "Not Enough Bandwidth";
                case 454: return "Session Not Found";
                case 455: return "Method Not Valid in This State";
                case 456: return "Header Field Not Valid for Resource";
                case 457: return "Invalid Range";
                case 458: return "Parameter Is Read-Only";
                case 459: return "Aggregate operation not allowed";
                case 460: return "Only aggregate operation allowed";
                case 461: return "Unsupported transport";
                case 462: return "Destination unreachable";
                case 500: return "Internal Server Error";
                case 501: return "Not Implemented";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                case 504: return "Gateway Time-out";
                case 505: return "RTSP Version not supported";
                case 551: return "Option not supported";
                default: return string.Empty;
            }
        }

        #endregion
    }
}
