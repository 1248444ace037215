// Stands in for msclr::interop::marshal_context, the C++/CLI support library's string marshalling context
// that 011's driver holds and disposes. It converts nothing here; disposing it frees nothing.
using System;

namespace msclr.interop
{
	public class marshal_context : IDisposable
	{
		public void Dispose()
		{
		}
	}
}
