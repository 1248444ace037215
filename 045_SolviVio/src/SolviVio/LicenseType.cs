/*
 * Lists the two license kinds, numbered zero and one.
 */
namespace SolviVio
{
	public enum LicenseType
	{
		Spyder = 0,
		Ixrinix = 1,
	}
}
