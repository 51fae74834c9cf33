/*
 * Wraps each ProgId name as a ProgrammaticIdentifier for the package; Select is lazy, so each
 * enumeration builds new objects.
 */
using System.Collections.Generic;
using System.Linq;
using Gridmetric.LibV;
using Gridmetric.LibV.Data;

namespace AppV5Builder
{
    public static class ProgIDMapper
    {
        public static IEnumerable<ProgrammaticIdentifier> ConnvertToListOfAppVProgID(IEnumerable<string> progIds, AppVPackage package)
        {
            return progIds.Select(name => new ProgrammaticIdentifier(package) { Name = name });
        }
    }
}
