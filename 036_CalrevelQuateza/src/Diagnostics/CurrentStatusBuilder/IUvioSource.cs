/*
 * Reports whether a UVIO board is present, along with its firmware and CPLD versions, its
 * temperatures in Fahrenheit and two input descriptions.
 */
namespace Calrevel.Quateza.Diagnostics.CurrentStatusBuilder
{
    public interface IUvioSource
    {
        bool HasUvioBoard();
        string GetFirmwareVersion();
        string GetCpldVersion();
        int GetFpgaTempInF();
        int GetUvioBoardTempInF();
        string GetInput1Info();
        string GetInput2Info();
    }
}
