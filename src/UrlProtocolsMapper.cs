/*
 * Wraps each URL scheme name as a UrlProtocol for the package; the result is lazy and builds new
 * objects on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using Gridmetric.LibV;
using Gridmetric.LibV.IntegrationSubsystems;

namespace AppV5Builder
{
    public static class UrlProtocolsMapper
    {
        public static IEnumerable<UrlProtocol> ConnvertToListOfAppVUrlProtocols(IEnumerable<string> urls, AppVPackage package)
        {
            return urls.Select(name => new UrlProtocol(package) { Name = name });
        }
    }
}
