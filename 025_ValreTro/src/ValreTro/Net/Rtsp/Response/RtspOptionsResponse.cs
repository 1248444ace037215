/*
 * Models the reply to an OPTIONS request, listing the supported methods from its Public header.
 * Parse runs the base response parser, then turns each comma-separated Public entry into an
 * RtspAction through RtspHelper. Generate writes the list back in the same order, using the same
 * helper's names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValreTro.Net.Rtsp.Response
{
    public class RtspOptionsResponse : RtspResponse
    {

        #region Properties

        public override RtspAction Action
        {
            get { return RtspAction.OPTIONS; }
        }

        // this is from the "Public" header
        public List<RtspAction> Actions { get; set; }
        
        #endregion

        #region Constructors

        public RtspOptionsResponse()
            : base()
        {
            // The list starts empty so Generate always has a list to walk; an empty list yields a
            // bare "Public: " line.
            Actions = new List<RtspAction>();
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
                        case "public":
                            try
                            {
                                // For example, "DESCRIBE, SETUP, PLAY" splits into three entries,
                                // and each is trimmed before lookup.
                                string[] actions = lineData.Split(new char[]{ ',' });
                                // A fresh list per header means a second Public header replaces
                                // the first rather than extending it.
                                Actions = new List<RtspAction>();
                                for (int i = 0; i < actions.Length; i++)
                                {
                                    // An unknown name throws at once. The catch below wraps that
                                    // error again, so the caller sees "Invalid public value." with
                                    // the action error as its inner exception.
                                    RtspAction? action = RtspHelper.GetRtspActionFromString(actions[i].Trim());
                                    if (action.HasValue)
                                        Actions.Add(action.Value);
                                    else
                                        throw new RtspParserException("Invalid action value.", "Public");
                                }                                
                            }
                            catch (Exception e)
                            {
                                throw new RtspParserException("Invalid public value.", "Public", e);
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
            response.Append("Public: ");
            // Every entry but the last is followed by ", ", so three actions give "A, B, C" with
            // no trailing separator.
            for (int i = 0; i < Actions.Count; i++)            
                if (i < Actions.Count - 1)
                    response.AppendFormat("{0}, ", RtspHelper.GetStringFromRtspAction(Actions[i]));
                else
                    response.AppendFormat("{0}", RtspHelper.GetStringFromRtspAction(Actions[i]));

            // AppendLine ends the header with Environment.NewLine, matching the other headers.
            response.AppendLine();
            
            // all done
            return response.ToString();
        }

        #endregion
    }
}
