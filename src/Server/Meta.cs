namespace MultiRoomPlayer.Server {
    /// <summary>
    /// Size and Modified are stored next to the tags to tell when a file changed and
    /// its tags must be read again.
    /// </summary>
    sealed class TrackMeta {
        public long Size { get; set; }
        public long Modified { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public double Duration { get; set; }
        public bool Picture { get; set; }
    }

    /// <summary>
    /// Per-device state that is saved; Volume starts at 100 while the overall setting defaults to
    /// 40.
    /// </summary>
    sealed class DeviceState {
        public string Host { get; set; } = "";
        public string Name { get; set; } = "";
        public double Volume { get; set; } = 100;
        public bool Selected { get; set; }
        public string Zone { get; set; }
        public int Gain { get; set; }
        public int[] Eq { get; set; }
    }

    /// <summary>Running audio application as the mixer knows it.</summary>
    record AudioAppInfo(string Exe, string Name, string Title, bool Active);
}
