/*
 * Holds shared constants for the sirene types: the data contract namespace they all use, a fixed
 * node id, and a trace source factory.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using static FendaVia.Em2s.TraceSourceExtensions;

namespace FendaVia.Influx.Sirenes;

[ExcludeFromCodeCoverage]
static class Consts
{
    public const string DataContractNamespace = "http://schemas.fendavia.com/influx/sirenes/1.0.0";   

    public static readonly Guid SireneDataNodeId = new Guid("DFA3350F-AE05-4EAA-9893-33F72599BF07");

    public static TraceSource CreateTraceSource()
    {        
        // The trace source takes its name from this class's namespace.
        return Create(typeof(Consts).Namespace!);
    }    
}
