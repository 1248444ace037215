namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Settings the firmware updater asks for: where the firmware files are, whether the CPLD may
    /// be reprogrammed, and the poll timing (delay before the first poll and between polls, in ms,
    /// and the poll count) of each kind of DataIO exchange.
    /// </summary>
    public interface IFirmwareUpdateInfoProvider
    {
        int FlashReadDelayBeforePoll { get; }
        int FlashReadDelayBetweenPolls { get; }
        int FlashReadPollCount { get; }

        int FlashProgramDelayBeforePoll { get; }
        int FlashProgramDelayBetweenPolls { get; }
        int FlashProgramPollCount { get; }

        int FlashEraseDelayBeforePoll { get; }
        int FlashEraseDelayBetweenPolls { get; }
        int FlashErasePollCount { get; }

        int CpldWriteDelayBeforePoll { get; }
        int CpldWriteDelayBetweenPolls { get; }
        int CpldWritePollCount { get; }

        int UsbWriteDelayBeforePoll { get; }
        int UsbWriteDelayBetweenPolls { get; }
        int UsbWritePollCount { get; }

        bool IsFirmwareCPLDUpdateAllowed { get; }

        /// <summary>
        /// Folder holding Versions.xml and the firmware image it names.
        /// </summary>
        string GetFirmwareBinaryPath();
    }
}
