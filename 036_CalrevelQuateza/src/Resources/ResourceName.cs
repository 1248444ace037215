using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Calrevel.Quateza.Resources
{
    public static class ResourceName
    {
        /// <summary>
        /// Gets the name of the property.
        /// </summary>
        /// <param name="expression">The expression to get the property name from.</param>
        /// <returns> the name of the property</returns>
        public static string GetPropertyName(Expression<Func<object>> expression)
        {
            // Only a direct member access such as () => obj.Prop qualifies; a value-type property
            // is wrapped in a Convert node and returns null.
            MemberExpression body = expression.Body as MemberExpression;
            if (body == null)
            {
                return null;
            }
            // Fields and other members return null, so callers must handle null.
            PropertyInfo member = body.Member as PropertyInfo;
            if (member == null)
            {
                return null;
            }
            return member.Name;
        }
    }
}
