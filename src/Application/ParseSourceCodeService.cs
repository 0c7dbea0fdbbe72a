using System.Text.RegularExpressions;
using StEditor.Application.BoundaryObjects;

namespace StEditor.Application.BoundaryObjects
{
    /// <summary>
    /// What parsing a source file tells of the unit it declares.
    /// </summary>
    public sealed record ComponentData(string InstanceName);
}

namespace StEditor.Application
{
    public interface IParseSourceCodeService
    {
        ComponentData ParseProgram(string sourceCode);

        ComponentData ParseFunction(string sourceCode);

        ComponentData ParseFunctionBlock(string sourceCode);
    }

    /// <summary>
    /// Reads the name a Structured Text source declares after its PROGRAM, FUNCTION or
    /// FUNCTION_BLOCK keyword; keywords are matched in any case and comments are passed over.
    /// </summary>
    public sealed class ParseSourceCodeService : IParseSourceCodeService
    {
        private static readonly Regex Comments = new(@"\(\*.*?\*\)|//[^\n]*", RegexOptions.Singleline);

        public ComponentData ParseProgram(string sourceCode) => Parse(sourceCode, "PROGRAM");

        public ComponentData ParseFunction(string sourceCode) => Parse(sourceCode, "FUNCTION");

        public ComponentData ParseFunctionBlock(string sourceCode) => Parse(sourceCode, "FUNCTION_BLOCK");

        private static ComponentData Parse(string sourceCode, string keyword)
        {
            var declaration = Regex.Match(
                Comments.Replace(sourceCode, " "),
                $@"(?<![\w]){keyword}\s+([A-Za-z_]\w*)",
                RegexOptions.IgnoreCase);

            return declaration.Success
                ? new ComponentData(declaration.Groups[1].Value)
                : throw new FormatException($"The source declares no {keyword}.");
        }
    }
}
