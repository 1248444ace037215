/*
 * Handles one OWIN request context asynchronously for the diagnostics web code.
 */
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Calrevel.Quateza.Diagnostics.Web
{
    internal interface IController
    {
        Task Handle(IOwinContext request);
    }
}
