namespace MultiRoomPlayer.Server {
    // --- Daten ------------------------------------------------------------
    sealed record TrackView(int Id, string Title, string Artist, string Album, string Folder, double Duration);
}
