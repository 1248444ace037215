/*
 * Enums for the output resolutions the SDK can be set to and the error codes it reports.
 */
namespace FENVAVEL.Inputs.Airplay.Server.Mirroring360
{ 
    public enum M360Resolution { 
        RES_1080P, 
        RES_720P, 
        RES_IPHONE6P, 
        RES_IPHONE6, 
        RES_IPHONE5, 
        RES_IPHONE4, 
        RES_IPAD,

        RES_PROJECT_1600, 
        RES_PROJECT_1024, 

        /// <summary>
        /// MAX_VALID_RESOLUTION has the value 9, the number of real resolutions above it, and marks
        /// the end of the valid range.
        /// </summary>
        MAX_VALID_RESOLUTION
    }
    public enum M360Error { 
        M360_E_SUCCESS = 0, 
        /// <summary>
        /// Error codes rise by one from 0x10001; zero alone means success.
        /// </summary>
        M360_E_INVALID_PARAMETER = 0x10001, 
        M360_E_BONJOUR_NOT_INSTALLED = 0x10002, 
        M360_E_BONJOUR_NOT_RUNNING = 0x10003, 
        M360_E_NOTINITIALIZED = 0x10004,
        M360_E_TCP_PORT_OCCUPIED = 0x10005 
    }  
}
