namespace Calrevel.IO.PCIe.Updater
{
    /// <summary>
    /// Which part of the board a flash map block programs, taken from the block's name
    /// (FlashMapListing.ParseType). MainFlash is the default.
    /// </summary>
    public enum FlashMapListingType
    {
        MainFlash,
        BackupFlash,
        CPLD,
        USB,
        LogoImage,
        Network,
        OptionBits,
    }
}
