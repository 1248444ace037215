// Stand-in for the native globals of 035 ValreTro.Crypto.TalreDor (the C++/CLI <Module> functions
// Module1 holds): the destructor of the SRTP cipher AESCM128HMACSHA80ContextImpl.
// @new, delete and the other wrappers' functions are in Module1.cs.
public static unsafe partial class Module1
{
    /// <summary>
    /// AESCM128HMACSHA80ContextImpl::~AESCM128HMACSHA80ContextImpl(); the memory itself is freed by
    /// delete.
    /// </summary>
    public static void anf(AESCM128HMACSHA80ContextImpl* impl)
    {
        impl->Release();
    }
}
