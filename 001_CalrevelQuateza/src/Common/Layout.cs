/*
 * Holds one named screen layout: an ID, the key frames that place its layers, how many outputs it
 * needs and whether it may be offered in whiteboard mode.
 */
using System;
using System.Collections.Generic;
using ValreTro.Common;

namespace Calrevel.Quateza.Common
{
    [Serializable]
    public class Layout
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public List<LayoutKeyFrame> KeyFrames { get; set; }

        public int RequiredOutputs { get; set; }

        public bool SupportsWhiteBoard { get; set; }

        /// <summary>
        /// Equals the key frame count, one layer per frame, and is 0 if KeyFrames has been set to
        /// null.
        /// </summary>
        public int MinimumRequiredLayers
        {
            get
            {
                if (KeyFrames == null)
                    return 0;

                return KeyFrames.Count;
            }
        }

        public Layout()
        {
            KeyFrames = new List<LayoutKeyFrame>();
        }

        /// <summary>
        /// A null or empty keyFrames array leaves KeyFrames as an empty list that is not null.
        /// </summary>
        public Layout(int id, string name, bool supportsWhiteBoard, int requiredOutputs, params LayoutKeyFrame[] keyFrames)
        {
            KeyFrames = new List<LayoutKeyFrame>();
            ID = id;
            Name = name;
            SupportsWhiteBoard = supportsWhiteBoard;
            RequiredOutputs = requiredOutputs;

            if (keyFrames != null && keyFrames.Length > 0)
            {
                this.KeyFrames.AddRange(keyFrames);
            }
        }

        /// <summary>
        /// For example "3 - Three Layers".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1}", ID, Name);
        }
    }
}
