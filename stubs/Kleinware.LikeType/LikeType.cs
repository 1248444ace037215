// STAND-IN: Kleinware.LikeType.LikeType<TSelf, TValue> from the Kleinware.LikeType library, which is not
// served here. It keeps what 008-011 use: the constructor, Value, the implicit conversion to the value,
// and equality by value (==, !=, Equals, GetHashCode), which the mirroring connection manager matches
// devices by; ToString gives the value for logging.
using System.Collections.Generic;

namespace Kleinware.LikeType
{
    /// <summary>
    /// Gives a simple value its own type: two instances of one type are equal when their values are.
    /// </summary>
    public abstract class LikeType<TSelf, TValue>
        where TSelf : LikeType<TSelf, TValue>
    {
        public TValue Value { get; private set; }

        protected LikeType(TValue value)
        {
            Value = value;
        }

        public static implicit operator TValue(LikeType<TSelf, TValue> likeType)
        {
            return ReferenceEquals(likeType, null) ? default(TValue) : likeType.Value;
        }

        public static bool operator ==(LikeType<TSelf, TValue> left, LikeType<TSelf, TValue> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }
            return left.Equals(right);
        }

        public static bool operator !=(LikeType<TSelf, TValue> left, LikeType<TSelf, TValue> right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            var other = obj as LikeType<TSelf, TValue>;
            return !ReferenceEquals(other, null)
                && other.GetType() == GetType()
                && EqualityComparer<TValue>.Default.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<TValue>.Default.GetHashCode(Value);
        }

        public override string ToString()
        {
            return ReferenceEquals(Value, null) ? string.Empty : Value.ToString();
        }
    }
}
