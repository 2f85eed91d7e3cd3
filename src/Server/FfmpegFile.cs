/*
 * Decodes a local audio file through an ffmpeg child process into raw 16-bit little-endian PCM at
 * 44.1 kHz stereo, read from the process's stdout. The constructor probes length and channel
 * count, then starts decoding at zero. Seek does not skip within the stream; it stops the current
 * process and starts a new one at the target time. Read hands out only whole 4-byte frames and
 * counts them, so Position is the last start time plus the bytes delivered since then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MultiRoomPlayer.Server {
    /// <summary>FLAC, MP3, Ogg Vorbis, Opus, AAC/M4A, WAV oder Ogg Opus — die gelieferten 44,1-kHz-Stereo-Samples.</summary>
    sealed class FfmpegFile : IAudioFile, IDisposable {
        readonly string _path; readonly bool _mono;
        /// <summary>
        /// _bytes counts PCM bytes delivered since the last Start and is reset there, while
        /// _reported is never reset, so a failure is reported at most once per instance.
        /// </summary>
        Process _proc; Stream _out; long _bytes; TimeSpan _start; volatile string _error; bool _reported;

        public FfmpegFile(string path) {
            if (!File.Exists(path)) throw new FileNotFoundException("Datei nicht gefunden", path);
            _path = path;
            var (duration, channels) = AudioFiles.Probe(path);
            Length = duration; _mono = channels == 1;
            Start(TimeSpan.Zero);
        }
        /// <summary>
        /// Each stereo frame is 4 bytes, so after a seek to 10 s, 176400 delivered bytes give 10 s
        /// + 176400 / 4 / 44100 = 11 s.
        /// </summary>
        public TimeSpan Position => _start + TimeSpan.FromSeconds(_bytes / 4.0 / 44100.0);
        public TimeSpan Length { get; }
        public void Seek(TimeSpan position) => Start(position < TimeSpan.Zero ? TimeSpan.Zero : position);

        void Start(TimeSpan position) {
            Stop();
            var args = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "error" };
            // Invariant culture keeps a decimal point in the seconds value whatever the system
            // locale is.
            if (position > TimeSpan.Zero) args.AddRange(new[] { "-ss", position.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) });
            args.AddRange(new[] { "-i", _path, "-vn", "-sn", "-dn", "-f", "s16le", "-ar", "44100" });
            // A mono source is copied onto both output channels by the pan filter; any other
            // source is mixed to two channels with -ac 2.
            args.AddRange(_mono ? new[] { "-af", "pan=stereo|c0=c0|c1=c0" } : new[] { "-ac", "2" });
            args.Add("pipe:1");
            var proc = Process.Start(AudioFiles.FfmpegStart(args)) ?? throw new IOException("ffmpeg startet nicht");
            // Fehlertext mitlesen: die Meldung zur Ursache (kaputter Stream, falsches Datum, ...) geht sonst verloren
            proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _error = e.Data; };
            proc.BeginErrorReadLine();
            _proc = proc; _out = proc.StandardOutput.BaseStream; _start = position; _bytes = 0;
        }

        public int Read(byte[] buffer) {
            if (_out == null) return 0;
            // need is rounded down to a multiple of 4, so a 4099-byte buffer asks for 4096 bytes;
            // the loop stops early only at end of stream.
            int need = buffer.Length & ~3, got = 0;
            while (got < need) { int n = _out.Read(buffer, got, need - got); if (n <= 0) break; got += n; }
            // Trimming to a multiple of 4 means only whole frames are returned and added to
            // _bytes.
            got &= ~3;
            // This reports only when nothing at all was decoded since the last start, waiting up
            // to two seconds for ffmpeg to exit and printing the last stderr line or the exit
            // code.
            if (got == 0 && _bytes == 0 && !_reported) {
                _reported = true;                                     // Ursache nur einmal melden
                _proc?.WaitForExit(2000);
                if (_proc is { HasExited: true } p && p.ExitCode != 0)
                    Console.Error.WriteLine($"ffmpeg: {Path.GetFileName(_path)}: {_error ?? "Exit-Code " + _proc.ExitCode}");
            }
            _bytes += got;
            return got;
        }

        void Stop() {
            // The fields are cleared first so that Read returns 0 from now on, even if killing the
            // process fails.
            var proc = _proc; _proc = null; _out = null;
            if (proc == null) return;
            // Kill(true) ends the whole process tree; the exception is swallowed because the
            // process may exit between the check and the kill.
            try { if (!proc.HasExited) proc.Kill(true); } catch { }
            try { proc.Dispose(); } catch { }
        }
        public void Dispose() => Stop();
    }
}
