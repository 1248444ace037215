/*
 * Makes TouchStringResources available under this namespace without adding any members.
 */
using System.Resources;
using System.Windows;


namespace Calrevel.Quateza.Touch.Resources
{
    public class StringResources:TouchStringResources
    {
        public StringResources ()
        {

        }
    }
}
