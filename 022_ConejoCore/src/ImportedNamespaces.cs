// Namespaces that files here import but from which they use nothing; declared empty here so those
// using lines resolve.
namespace FENVAVEL.Messages.RabbitMQ { }
namespace Fix.JalveraMessages { }
namespace Fix.Jalvera.Quateza.Annotations { }
namespace Fix.Jalvera.Quateza.Interfaces { }
