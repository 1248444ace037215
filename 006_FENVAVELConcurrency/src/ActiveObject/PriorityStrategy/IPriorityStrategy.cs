using FENVAVEL.Logging;

namespace FENVAVEL.Concurrency.ActiveObject.PriorityStrategy
{
}
