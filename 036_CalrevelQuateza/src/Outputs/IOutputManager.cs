/*
 * Describes control of the display outputs. It reports output counts, output A's resolution,
 * refresh rate and bit depth, and the physical size of outputs A and B in millimetres. It takes
 * write-only settings for the meeting and normal resolutions, the desired number of outputs and
 * the hardware interface. It switches between normal and meeting resolution and lists the
 * supported resolutions.
 */
using System;
using System.Collections.Generic;

namespace Calrevel.Quateza.Outputs
{
    public enum FirstTouchScreenAssociatedOptions
    {
        //0 = None; 1 = A; 2 = B;
        None,
        A,
        B
    }

   
     

    /// <summary>
    /// Extends IDisposable, so whoever owns an output manager is expected to dispose it.
    /// </summary>
    public interface IOutputManager : IDisposable
    {
        event EventHandler OutputConfigurationChanged;

        int NumberOfOutputs { get; }

        /// <summary>
        /// Kept separate from NumberOfOutputs, so the count shown in diagnostics can differ from
        /// the working count.
        /// </summary>
        int NumberOfOutputsForDiagnostics { get; }

        int OutputAResolutionWidth { get; }

        int OutputAResolutionHeight { get; }

        float OutputARefreshRate { get; }

        ulong OutputAResolutionBitsPerPixel  { get; }
         
        ushort OutputAPhysicalWidthMm  { get; }
         
        ushort OutputAPhysicalHeightMm  { get; }
         
        ushort OutputBPhysicalWidthMm  { get; }
         
        ushort OutputBPhysicalHeightMm  { get; }

        int MaxMeetingResolutionWidth { set; }
          

        int MaxMeetingResolutionHeight { set; }
          

        string NormalResolutionString { set; }
          

        int NumberOfOutputsDesired { set; }
          

        /// <summary>
        /// Write-only and typed as object, so nothing in this interface limits what may be
        /// assigned.
        /// </summary>
        object HardwareInterface { set; }
          

        bool Initialize();

        void StartNormalResolution();

        void StartMeetingResolution();

        List<MonResolution> GetSupportedResolutions();
    }
}
