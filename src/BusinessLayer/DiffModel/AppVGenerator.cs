/*
 * Package settings carried with a capture: names, description, root directory, target format,
 * ProgId and URL names, and switches the builder inverts into isolation settings or copies into
 * streaming. Both lists start empty and can be filled but not replaced.
 */
using System.Collections.Generic;

namespace BusinessLayer.DiffModel
{
    public class AppVGenerator
    {
        public string Appv5PackageName { get; set; }
        public string PackageDescription { get; set; }
        public string PrimaryVirtualAppDir { get; set; }
        public AppVFormatVersion AppVFormatVersion { get; set; }
        public List<string> ProgIds { get; } = new List<string>();
        public List<string> Urls { get; } = new List<string>();
        public bool AllowComInteraction { get; set; }
        public bool AllowNamedObjectsInteraction { get; set; }
        public bool FullLoad { get; set; }
    }
}
