/*
 * Answers three ask messages from a fixed in-memory table of elementary types: lookup by name, all
 * types and all names. The constructor registers each handler with the base read-only agent. The
 * handlers wrap the table's snapshots in new VariableType objects. The table is never changed
 * after construction.
 */
using AgentModel;
using AgentModel.Contract;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;

namespace StEditor.DAL;
internal sealed class VariableTypeRepository : ReadOnlyRepositoryAgent<VariableType, string>
{
    /// <summary>
    /// Keys compare case-insensitively, so "int", "Int" and "INT" all find the INT entry. Each
    /// entry gives the name, a group name, a bit width, a CLR type and three further values.
    /// </summary>
    private readonly Dictionary<string, VariableTypeSnapshot> _types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BOOL"] = new("BOOL", "ANY_BIT", 8, typeof(bool), false, true, false),
        ["BYTE"] = new("BYTE", "ANY_BIT", 8, typeof(byte), byte.MinValue, byte.MaxValue, 0),
        ["WORD"] = new("WORD", "ANY_BIT", 16, typeof(ushort), ushort.MinValue, ushort.MaxValue, 0),
        ["DWORD"] = new("DWORD", "ANY_BIT", 32, typeof(uint), uint.MinValue, uint.MaxValue, 0),
        ["LWORD"] = new("LWORD", "LWORD", 64, typeof(ulong), ulong.MinValue, ulong.MaxValue, 0),

        ["REAL"] = new("REAL", "ANY_REAL", 32, typeof(double), float.MinValue, float.MaxValue, 0),
        ["LREAL"] = new("LREAL", "ANY_REAL", 64, typeof(double), double.MinValue, double.MaxValue, 0),

        ["USINT"] = new("USINT", "ANY_INT", 8, typeof(byte), byte.MinValue, byte.MaxValue, 0),
        ["UINT"] = new("UINT", "ANY_INT", 16, typeof(ushort), ushort.MinValue, ushort.MaxValue, 0),
        ["UDINT"] = new("UDINT", "ANY_INT", 32, typeof(uint), uint.MinValue, uint.MaxValue, 0),
        ["ULINT"] = new("ULINT", "ANY_INT", 64, typeof(ulong), ulong.MinValue, ulong.MaxValue, 0),

        ["SINT"] = new("SINT", "ANY_INT", 8, typeof(sbyte), sbyte.MinValue, sbyte.MaxValue, 0),
        ["INT"] = new("INT", "ANY_INT", 16, typeof(short), short.MinValue, short.MaxValue, 0),
        ["DINT"] = new("DINT", "ANY_INT", 32, typeof(int), int.MinValue, int.MaxValue, 0),
        ["LINT"] = new("LINT", "ANY_INT", 64, typeof(long), long.MinValue, long.MaxValue, 0),
    };

    public VariableTypeRepository(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent = null) : base(errorHandler, logAgent)
    {
        // A handler must be registered here before the agent can answer that message type.
        RegisterAskHandler<LoadVariableTypeByName, VariableType?>(HandleLoadVariableTypeByName);
        RegisterAskHandler<LoadAllVariableTypes, VariableType[]>(HandleLoadAllVariableTypes);
        RegisterAskHandler<LoadAllVariableTypeNames, string[]>(Handle);
    }

    private VariableType? HandleLoadVariableTypeByName(LoadVariableTypeByName command)
    {
        // An unknown name gives null rather than an error, so the asker must handle a missing
        // type.
        if (!_types.TryGetValue(command.Name, out var snapshot))
        {
            return null;
        }

        return new VariableType(snapshot);
    }

    private VariableType[] HandleLoadAllVariableTypes(LoadAllVariableTypes command)
    {
        // Each call builds new VariableType objects, one per table entry.
        return _types.Values.Select(snapshot =>
            {
                return new VariableType(snapshot);
            }
        ).ToArray();
    }

    private string[] Handle(LoadAllVariableTypeNames command)
    {
        // Names are taken from the snapshots, not the dictionary keys. Their order follows the
        // dictionary's enumeration.
        return _types.Values.Select(type => type.Name).ToArray();
    }
}
