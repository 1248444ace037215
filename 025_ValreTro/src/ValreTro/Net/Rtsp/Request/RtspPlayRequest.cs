/*
 * Models a PLAY request with a session and an optional playback range. Parse lets the base request
 * read the common fields, then rescans all lines for Session and Range headers; Range values in
 * npt form fill StartTime and StopTime. Generate reverses this, always writing a Session header
 * and a Range header. An open end is marked by StopTime being equal to TimeSpan.MaxValue.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ValreTro.Net.Rtsp.Request
{
    public class RtspPlayRequest : RtspRequest
    {
        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.PLAY; }
        }
        public string SessionId { get; set; }

        // these are from the "Range" header
        public TimeSpan StartTime { get; set; }
        public TimeSpan StopTime { get; set; }

        #endregion

        #region Constructors

        public RtspPlayRequest()
            : base()
        {
            SessionId = null;
            StartTime = TimeSpan.Zero;
            // TimeSpan.MaxValue stands for an open-ended range; Generate checks for this exact
            // value to drop the stop time.
            StopTime = TimeSpan.MaxValue;
        }

        #endregion

        #region Parsing

        public override void Parse(string requestString)
        {
            // call the base class
            base.Parse(requestString);

            // go line-by-line
            StringReader r = new StringReader(requestString);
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
                                SessionId = lineData;
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid session ID value.", "Session", e);
                            }
                            break;
                        case "range":
                            try
                            {
                                // Ranges in any other unit are ignored, so the previous start and
                                // stop times stay in place.
                                if (lineData.StartsWith("npt"))
                                {
                                    // Remove(0, 4) drops "npt=", then the rest splits on '-':
                                    // "npt=12.5-30" gives "12.5" and "30", so StartTime becomes
                                    // 12.5 s and StopTime 30 s. A value with no '-' yields a
                                    // single element; reading the stop part then fails and is
                                    // reported as an invalid range.
                                    string[] startStopTime = lineData.Remove(0, 4).Split(new char[]{ '-' });

                                    // A dot without a colon marks plain seconds, e.g. "12.5"; otherwise the value
                                    // is parsed as a time span, so a bare "12" is read as 12 days.
                                    if (startStopTime[0].Contains('.') && !startStopTime[0].Contains(':'))
                                        StartTime = TimeSpan.FromSeconds(double.Parse(startStopTime[0]));
                                    else
                                        StartTime = TimeSpan.Parse(startStopTime[0]);

                                    // An empty stop part, as in "npt=0-", leaves the range open. A
                                    // stop value with a colon is parsed as a time span; otherwise
                                    // it is read as seconds.
                                    if (!String.IsNullOrEmpty(startStopTime[1]))
                                        StopTime = startStopTime[1].Contains(':') ? TimeSpan.Parse(startStopTime[1]) : TimeSpan.FromSeconds(double.Parse(startStopTime[1]));
                                    else
                                        StopTime = TimeSpan.MaxValue;
                                }
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid range value.", "Range", e);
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
            StringBuilder request = new StringBuilder(base.Generate());
                        
            // add the extended info
            request.AppendFormat("Session: {0}" + Environment.NewLine, SessionId);
            
            // The "c" format writes 12.5 s as "00:00:12.5000000". That text holds a colon, so
            // Parse reads it back as a time span. With an open range, only the start and a
            // trailing '-' are written.
            if (StopTime != TimeSpan.MaxValue)
                request.AppendFormat("Range: npt={0}-{1}" + Environment.NewLine, StartTime.ToString("c"), StopTime.ToString("c"));
            else
                request.AppendFormat("Range: npt={0}-" + Environment.NewLine, StartTime.ToString("c"));         
                
            // all done
            return request.ToString();
        }

        #endregion
    }
}
