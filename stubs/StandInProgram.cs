// Stand-in start for a machine without COM: once this assembly's stand-in OPC classes are loaded,
// it runs the bridge's own Main in this process with the same arguments, so the bridge finds them
// where it would find registered classes.
using System;
using OpcDaBridge;

namespace OpcDaStandIn;

internal static class StandInProgram
{
    private static int Main(string[] args)
        => AppDomain.CurrentDomain.ExecuteAssembly(typeof(Bridge).Assembly.Location, args);
}
