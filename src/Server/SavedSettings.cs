/*
 * Describes the persisted application settings: global playback options, known devices, folder
 * lists, the global queue, radio favorites and zones. Volumes start at 40, and every list property
 * starts empty rather than null. Each zone keeps its own volume, shuffle, repeat, queue and play
 * history, stored as file paths.
 */
using System.Collections.Generic;

namespace MultiRoomPlayer.Server {
    sealed class SavedSettings {
        public string UpdateDismissed { get; set; }
        public string MusicDir { get; set; }
        public string Folder { get; set; }
        public bool Shuffle { get; set; }
        public bool Repeat { get; set; }
        public int Crossfade { get; set; }
        public bool CrossfadeAlbum { get; set; }
        public bool AirPlay2Input { get; set; }
        /// <summary>
        /// The global default volume of 40 matches the default for a new zone.
        /// </summary>
        public int Volume { get; set; } = 40;
        public List<DeviceState> Devices { get; set; } = new();
        public List<string> ExcludedFolders { get; set; } = new();
        public List<string> M3uFolders { get; set; } = new();
        public List<string> Queue { get; set; } = new();
        public List<RadioStation> Favorites { get; set; } = new();
        public List<SavedZone> Zones { get; set; } = new();
    }

    /// <summary>Eine Zone in den Einstellungen; Warteschlange und Verlauf als Pfade, damit sie einen neuen Scan überstehen.</summary>
    sealed class SavedZone {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Volume { get; set; } = 40;
        public bool Shuffle { get; set; }
        public bool Repeat { get; set; }
        /// <summary>
        /// The queue holds file paths, not track ids, so it can be matched against the collection
        /// again after a new scan.
        /// </summary>
        public List<string> Queue { get; set; } = new();
        /// <summary>
        /// Each history entry pairs a file path with the time it was played.
        /// </summary>
        public List<SavedPlay> History { get; set; } = new();
    }

    sealed class SavedPlay {
        public string Path { get; set; }
        public System.DateTime At { get; set; }
    }
}
