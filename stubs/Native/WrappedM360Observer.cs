// Stands in for the native observer of the screen-mirroring receiver SDK (WrappedM360Observer, the C++ class
// that 011's WrappedM360ObserverDriver feeds). The real one is registered with the native SDK and hands each
// callback on to the managed observer; neither the SDK nor that bridge is here, so this observer is bound to
// nothing and the Module1.on* functions in Module1.Airplay.cs end the callbacks.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct WrappedM360Observer
{
}
