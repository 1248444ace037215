using System.Linq;
using System.Runtime.Serialization;

namespace ValreTro.Common
{
    [DataContract]
    public class CursorAction : CursorState
    {
        [DataMember]
        public MousePositionType PositionType { get; set; }

        /// <summary>
        /// A positive value indicates that the wheel was rotated forward, away from the user; 
        /// a negative value indicates that the wheel was rotated backward, toward the user.
        /// </summary>
        [DataMember]
        public double WheelDelta { get; set; }

        public CursorAction() { }

        public CursorAction(CursorState copyFrom) 
        {
            CopyFrom(copyFrom);
        }


        /// <summary>
        /// The base state is always copied. PositionType and WheelDelta are copied only from
        /// another CursorAction; otherwise they keep their current values.
        /// </summary>
        public override void CopyFrom(CursorState copyFrom)
        {
            base.CopyFrom(copyFrom);
            CursorAction copyFromAsAction = copyFrom as CursorAction;
            if (copyFromAsAction != null)
            {
                this.PositionType = copyFromAsAction.PositionType;
                this.WheelDelta = copyFromAsAction.WheelDelta;
            }
        }
    }
}
