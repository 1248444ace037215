// Namespaces that files here import but from which they use nothing; declared empty here so those
// using lines resolve.
namespace FENVAVEL.Lang { }
namespace Calrevel.Logging { }
namespace Calrevel.Updater.Logging { }
namespace Calrevel.Core.Extensions { }
