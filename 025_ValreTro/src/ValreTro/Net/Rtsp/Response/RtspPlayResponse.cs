/*
 * Models the reply to a PLAY request: session, timeout, playback range and RTP-Info stream
 * details. Parse runs the base response parser, then rescans every line for Session, Range and
 * RTP-Info headers. Generate appends Session, an RTP-Info line when a URL is known, and a Range
 * line. It treats -1, 0 and TimeSpan.MaxValue as the markers for an absent sequence number, RTP
 * time and stop time.
 */
using System;
using System.IO;
using System.Text;

namespace ValreTro.Net.Rtsp.Response
{
    public class RtspPlayResponse : RtspResponse
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.PLAY; }
        }

        public string SessionId { get; set; }

        public TimeSpan StartTime { get; set; }

        public TimeSpan StopTime { get; set; }

        /// <summary>
        /// Timeout has no constructor default, so it stays 0 unless a Session header supplies one;
        /// Generate does not write it.
        /// </summary>
        public int Timeout { get; set; }


        #region RtpInfo

        public string RtpUrl { get; set; }

        public int SequenceNumber { get; set; }

        public long RtpTime { get; set; }

        #endregion


        #endregion

        #region Constructors

        public RtspPlayResponse()
            : base()
        {
            SessionId = null;


            this.RtpUrl = null;
            // -1 and 0 mark the RTP-Info fields as unset, and Generate relies on these exact
            // values to decide which fields to write.
            this.SequenceNumber = -1;
            this.RtpTime = 0;

            this.StartTime = TimeSpan.Zero;
            this.StopTime = TimeSpan.MaxValue;
        }
        #endregion

        #region Parsing

        public override void Parse(string responseString)
        {
            // call the base class
            base.Parse(responseString);

            // go line-by-line
            StringReader r = new StringReader(responseString);
            string line = r.ReadLine();
            while (line != null)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string lineType = line.Substring(0, colon);
                    string lineData = (line.Substring(colon + 1, (line.Length - (colon + 1)))).Trim();

                    switch (lineType.ToLower())
                    {
                        case "session":
                            try
                            {
                                string[] sessionInfo = lineData.Split(new char[] { ';' });
                                // As in the PAUSE reply, "abc;timeout=30" gives SessionId "abc"
                                // and Timeout 30 once "timeout=" is removed. Only a two-part value
                                // sets Timeout.
                                SessionId = sessionInfo[0].Trim();
                                if (sessionInfo.Length == 2)
                                    Timeout = int.Parse(sessionInfo[1].Trim().Remove(0, 8));
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid session value.", "Session", e);
                            }
                            break;
                        case "range":
                            try
                            {
                                if (lineData.StartsWith("npt"))
                                {
                                    string[] startStopTime = lineData.Remove(0, 4).Split(new char[] { '-' });
                                    // The start is split on ':' only to test for a colon.
                                    // "00:01:05" is parsed as a time span, while a bare "65" or
                                    // "65.5" is taken as seconds, so "npt=65-" starts at 65 s.
                                    string[] digits = startStopTime[0].Split(new char[] { ':' });
                                    if (digits.Length > 1)
                                        StartTime = TimeSpan.Parse(startStopTime[0]);
                                    else
                                        StartTime = TimeSpan.FromSeconds(double.Parse(digits[0]));
                           
                                    // The same rule applies to the stop time; with no stop part,
                                    // the range is open and StopTime becomes TimeSpan.MaxValue. A
                                    // missing '-' leaves one element and fails as an invalid
                                    // range.
                                    if (!String.IsNullOrEmpty(startStopTime[1]))
                                        StopTime = startStopTime[1].Contains(":") ? TimeSpan.Parse(startStopTime[1]) : TimeSpan.FromSeconds(double.Parse(startStopTime[1]));
                                    else
                                        StopTime = TimeSpan.MaxValue;
                                }
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid range value.", "Range", e);
                            }
                            break;
                        case "rtp-info":
                            try
                            {
                                // Remove(0, 9) cuts the nine characters of "RTP-Info:" from the
                                // raw line, then ';' and ',' split the rest.
                                // "url=x;seq=5;rtptime=1000" gives three parts, and the first must
                                // start with "url".
                                string[] rtpInfo = (line.Remove(0, 9)).Trim().Split(new char[] { ';', ',' });
                                if (rtpInfo[0].StartsWith("url"))
                                {
                                    // Remove(0, 4) drops "url=", so the URL keeps everything after
                                    // it, including its own colons.
                                    this.RtpUrl = rtpInfo[0].Remove(0, 4);
                                }
                                else
                                {
                                    throw new RtspParserException("Invalid url value.", "Rtp-Info");
                                }

                                // The loop scans every part, so with several streams separated by
                                // ',', the last seq and rtptime found overwrite earlier ones,
                                // while RtpUrl keeps only the first URL.
                                for (int i = 0; i < rtpInfo.Length; i++)
                                {
                                    if (rtpInfo[i].StartsWith("seq"))
                                    {
                                        // "seq=5" minus its four-character prefix gives 5;
                                        // "rtptime=1000" minus its eight-character prefix gives
                                        // 1000.
                                        this.SequenceNumber = int.Parse(rtpInfo[i].Remove(0, 4));
                                    }
                                    else if (rtpInfo[i].StartsWith("rtptime"))
                                    {
                                        this.RtpTime = long.Parse(rtpInfo[i].Remove(0, 8));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid transport value.", "Transport", e);
                            }
                            break;
                    }
                }

                // read the next line
                line = r.ReadLine();
            }
        }

        #endregion

        #region Generate

        public override string Generate()
        {

            // create the request string using the base class
            StringBuilder response = new StringBuilder(base.Generate());

            // add the extended info
            response.AppendFormat("Session: {0}" + Environment.NewLine, SessionId);

            // The three branches emit the url with both seq and rtptime, with seq only, or with
            // rtptime only. With neither, or with no URL, no RTP-Info line is written; an RtpTime
            // of 0 counts as unset.
            if ((this.RtpUrl != null) && (this.SequenceNumber != -1) && (this.RtpTime != 0))
            {
                response.AppendFormat("RTP-Info: url={0};seq={1};rtptime={2}" + Environment.NewLine, this.RtpUrl, this.SequenceNumber, this.RtpTime);
            }
            else if ((this.RtpUrl != null) && (this.SequenceNumber != -1))
            {
                response.AppendFormat("RTP-Info: url={0};seq={1}" + Environment.NewLine, this.RtpUrl, this.SequenceNumber);
            }
            else if ((this.RtpUrl != null) && (this.RtpTime != 0))
            {
                response.AppendFormat("RTP-Info: url={0};rtptime={1}" + Environment.NewLine, this.RtpUrl, this.RtpTime);
            }


            // The range output matches the PLAY request: the "c" format, with only the start
            // written when StopTime is TimeSpan.MaxValue.
            if (StopTime != TimeSpan.MaxValue)
                response.AppendFormat("Range: npt={0}-{1}" + Environment.NewLine, StartTime.ToString("c"), StopTime.ToString("c"));
            else
                response.AppendFormat("Range: npt={0}-" + Environment.NewLine, StartTime.ToString("c"));


            // all done
            return response.ToString();
        }

        #endregion

    }
}
