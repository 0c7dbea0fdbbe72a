/*
 * Serves a fixed, in-memory catalogue of IEC elementary types through ask messages. The
 * constructor binds each query message to a handler, and the handlers only read the shared
 * dictionary, never change it. Lookups by name ignore case. Every answer builds fresh VariableType
 * objects from the stored snapshots, so callers never share an instance.
 */
using AgentModel;
using AgentModel.Contract;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages.VariableTypeRepository;

namespace StEditor.DAL;

internal sealed class VariableTypeRepository : ReadOnlyRepositoryAgent<VariableType, string>
{
    /// <summary>
    /// Keys ignore case, so "dint" and "DINT" both match. Each snapshot holds name, type group, bit
    /// size, CLR type, minimum, maximum and default; for example, INT spans -32768 to 32767 with
    /// default 0.
    /// </summary>
    private readonly Dictionary<string, VariableTypeSnapshot> _types = new(StringComparer.OrdinalIgnoreCase)
    {
        { "BOOL", new VariableTypeSnapshot("BOOL", "ANY_BIT", 8, typeof(bool), false, true, false) },

        { "BYTE", new VariableTypeSnapshot("BYTE", "ANY_BIT", 8, typeof(byte), byte.MinValue, byte.MaxValue, 0) },
        { "WORD", new VariableTypeSnapshot("WORD", "ANY_BIT", 16, typeof(ushort), ushort.MinValue, ushort.MaxValue, 0) },
        { "DWORD", new VariableTypeSnapshot("DWORD", "ANY_BIT", 32, typeof(uint), uint.MinValue, uint.MaxValue, 0) },
        { "LWORD", new VariableTypeSnapshot("LWORD", "LWORD", 64, typeof(ulong), ulong.MinValue, ulong.MaxValue, 0) },

        { "REAL", new VariableTypeSnapshot("REAL", "ANY_REAL", 32, typeof(double), -3.402823e+38, 3.402823e+38, 0) },
        { "LREAL", new VariableTypeSnapshot("LREAL", "ANY_REAL", 64, typeof(double), double.MinValue, double.MaxValue, 0) },

        { "USINT", new VariableTypeSnapshot("USINT", "ANY_INT", 8, typeof(byte), byte.MinValue, byte.MaxValue, 0) },
        { "UINT", new VariableTypeSnapshot("UINT", "ANY_INT", 16, typeof(ushort), ushort.MinValue, ushort.MaxValue, 0) },
        { "UDINT", new VariableTypeSnapshot("UDINT", "ANY_INT", 32, typeof(uint), uint.MinValue, uint.MaxValue, 0) },
        { "ULINT", new VariableTypeSnapshot("ULINT", "ANY_INT", 64, typeof(ulong), ulong.MinValue, ulong.MaxValue, 0) },
        { "SINT", new VariableTypeSnapshot("SINT", "ANY_INT", 8, typeof(sbyte), sbyte.MinValue, sbyte.MaxValue, 0) },
        { "INT", new VariableTypeSnapshot("INT", "ANY_INT", 16, typeof(short), short.MinValue, short.MaxValue, 0) },
        { "DINT", new VariableTypeSnapshot("DINT", "ANY_INT", 32, typeof(int), int.MinValue, int.MaxValue, 0) },
        { "LINT", new VariableTypeSnapshot("LINT", "ANY_INT", 64, typeof(long), long.MinValue, long.MaxValue, 0) },
    };

    /// <summary>
    /// Each query message type is bound here to its handler and reply type, so these registrations
    /// must exist before any message is handled.
    /// </summary>
    public VariableTypeRepository(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent = null)
        : base(errorHandler, logAgent)
    {
        RegisterAskHandler<LoadVariableTypeByName, VariableType>(HandleLoadVariableTypeByName);
        RegisterAskHandler<LoadAllVariableTypes, VariableType[]>(HandleLoadAllVariableTypes);
        RegisterAskHandler<LoadAllVariableTypeNames, string[]>(Handle);
    }

    /// <summary>
    /// An unknown name yields null instead of an error, so callers must check the result; "lint"
    /// still resolves to LINT.
    /// </summary>
    private VariableType? HandleLoadVariableTypeByName(LoadVariableTypeByName command)
    {
        if (!_types.TryGetValue(command.Name, out var type))
        {
            return null;
        }

        return new VariableType(type);
    }

    /// <summary>
    /// Builds one new VariableType per catalogue entry, fifteen in all.
    /// </summary>
    private VariableType[] HandleLoadAllVariableTypes(LoadAllVariableTypes command)
    {
        return _types.Values
            .Select(snapshot => new VariableType(snapshot))
            .ToArray();
    }

    /// <summary>
    /// Returns the names held in the snapshots, which match the upper-case keys.
    /// </summary>
    private string[] Handle(LoadAllVariableTypeNames command)
    {
        return _types.Values
            .Select(type => type.Name)
            .ToArray();
    }
}
