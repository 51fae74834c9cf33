/*
 * A captured installation: package settings, architecture, registry tree, files and shortcuts.
 * Every collection and the generator exist from construction and cannot be replaced. Is64Bit is
 * true only for x64.
 */
using System.Collections.Generic;
using BusinessLayer.TreeProcessing.ImportExport;

namespace BusinessLayer.DiffModel
{
    public class DiffFile
    {
        public AppVGenerator AppVGenerator { get; } = new AppVGenerator();
        public MachineArchitecture Architecture { get; set; }
        public TRegistry Registry { get; } = new TRegistry();
        public List<FileEntry> Files { get; } = new List<FileEntry>();
        public List<ShortcutEntry> Shortcuts { get; } = new List<ShortcutEntry>();

        public bool Is64Bit { get { return Architecture == MachineArchitecture.x64; } }
    }
}
