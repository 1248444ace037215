using System.Diagnostics.CodeAnalysis;

namespace Calrevel.Quateza
{
    /// <summary>
    /// interface for a validator returning a result
    /// </summary>
    /// <typeparam name="T">the type of the objekt to check</typeparam>
    public interface IValidator<[SuppressMessage("Microsoft.Naming", "CA1715:IdentifiersShouldHaveCorrectPrefix",
        Justification = "<Pending>")] T>
    {
        /// <summary>
        /// checks if an object is valid
        /// </summary>
        /// <param name="obj">objekt to check</param>
        /// <returns>the result</returns>
        ValidationResult IsValid(T obj);
    }
}

namespace Calrevel.Quateza.Common
{
    /// <summary>
    /// specifies an algorithm used to calculate intermediate values
    /// </summary>
    public enum CalcType
    {
        /// <summary>
        /// linear interpolation
        /// </summary>
        Linear = 0,
        /// <summary>
        /// velocity
        /// </summary>
        Velocity,
        /// <summary>
        /// bezier-spline
        /// </summary>
        Bezier,
        /// <summary>
        /// hermite
        /// </summary>
        Hermite
    }
}
