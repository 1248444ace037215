using System.Collections.Generic;

namespace Calrevel.Updater
{
    /// <summary>
    /// Queries and controls the disk write filter. The bool results report whether each call
    /// succeeded.
    /// </summary>
    public interface IWriteFilter
    {
        //System state checks
        bool AreTherePendingChanges();
        bool IsWriteFilterEnabled();
        bool IsCDriveProcted();

        //Managing exclusion files
        IEnumerable<string> GetCurrentExclusions();
        bool AddExclusion(string filename); //adds an exclusion for a file that exists
        bool RemoveExclusion(string filename);

        //Enabling, Disabling
        bool EnableWriteFilter();
        bool DisableWriteFilter();
    }
}
