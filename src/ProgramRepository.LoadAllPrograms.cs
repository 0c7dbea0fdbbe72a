/*
 * Answers LoadAllPrograms with an array of every program snapshot held in the _programCodes
 * dictionary.
 */
using System.Linq;
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages.ProgramCodeRepository;

namespace StEditor.DAL {

    internal partial class ProgramRepository {

        private ProgramSnapshot[] Handle(LoadAllPrograms c) {
            return _programCodes.Select(prg => prg.Value).ToArray();
        }
    }
}
