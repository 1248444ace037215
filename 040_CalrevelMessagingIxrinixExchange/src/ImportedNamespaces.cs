// Namespaces that message files import but from which they use nothing; declared empty here so
// those using lines resolve.
namespace Fix.Network.Wcf.Common.Common { }
namespace Calrevel.Configuration { }
