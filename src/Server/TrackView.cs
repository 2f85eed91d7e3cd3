namespace MultiRoomPlayer.Server {
    // --- Daten ------------------------------------------------------------
    sealed record TrackView(int Id, string Title, string Artist, string Album, string Folder, double Duration);

    /// <summary>Eine Datei der Sammlung: Id, Pfad, Titel aus dem Dateinamen, Ordner relativ zum Musikordner.</summary>
    sealed record TrackInfo(int Id, string Path, string Title, string Folder);

    /// <summary>Ein Eintrag des Verlaufs: Track-Id und Unix-Zeit in Sekunden.</summary>
    sealed record PlayView(int Id, long At);

    /// <summary>Der Zustand einer Zone, wie ihn /api/state zeigt.</summary>
    sealed record ZoneView(string Id, string Name, bool Playing, bool Paused, object Radio, object System,
        object Current, double Position, double Duration, int Volume, bool Shuffle, bool Repeat, string Status,
        List<int> Queue, List<string> Devices, int? Sleep, List<PlayView> History);
}
