/*
 * Decodes a live radio stream with ffmpeg into 16-bit PCM at 44.1 kHz stereo. A background thread
 * copies the caller's input stream into ffmpeg's stdin, and Read pulls the decoded frames from its
 * stdout. Error reports an input read failure first, then the last ffmpeg error line. Dispose sets
 * the closed flag before killing ffmpeg, so failures caused by shutting down are not reported as
 * input errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MultiRoomPlayer.Server {
    /// <summary>Radiostream per ffmpeg auf 16-Bit-PCM 44,1 kHz Stereo dekodieren.</summary>
    sealed class FfmpegStreamDecoder : IDisposable {
        readonly Process _proc; readonly Stream _out; readonly Stream _input;
        volatile bool _closed;
        volatile string _error;
        volatile string _inputError;
        /// <summary>Grund, weshalb der Stream endete (ffmpeg oder Eingabe), sonst <c>null</c>.</summary>
        public string Error => _inputError ?? _error;
        /// <summary>
        /// A non-null format is passed as -f before the input, so ffmpeg uses it instead of
        /// guessing the container from stdin.
        /// </summary>
        public FfmpegStreamDecoder(Stream input, string format = null) {
            _input = input;
            var args = new List<string> { "-hide_banner", "-loglevel", "error" };
            if (format != null) args.AddRange(new[] { "-f", format });
            args.AddRange(new[] { "-i", "pipe:0", "-vn", "-f", "s16le", "-ac", "2", "-ar", "44100", "pipe:1" });
            var psi = AudioFiles.FfmpegStart(args);
            psi.RedirectStandardInput = true;
            _proc = Process.Start(psi) ?? throw new IOException("ffmpeg startet nicht");
            // Fehlertext mitlesen: die Meldung zur Ursache (kaputter Stream, falsches Datum, ...) geht sonst verloren
            _proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _error = e.Data; };
            _proc.BeginErrorReadLine();
            _out = _proc.StandardOutput.BaseStream;
            // The pump thread is a background thread, so it does not keep the application alive.
            new Thread(Pump) { IsBackground = true, Name = "Radio-ffmpeg" }.Start();
        }
        void Pump() {
            var buf = new byte[16384]; Stream inp = null;
            // Closing stdin in the finally block tells ffmpeg the input has ended, so it can flush
            // its output and finish.
            try {
                inp = _proc.StandardInput.BaseStream;
                while (!_closed) {
                    // A read failure is recorded only while the decoder is still open.
                    int n; try { n = _input.Read(buf, 0, buf.Length); } catch (Exception ex) { if (!_closed) _inputError = ex.GetBaseException().Message; break; }
                    // Each chunk is flushed so ffmpeg receives live data without waiting for the
                    // pipe buffer to fill.
                    if (n <= 0) break; inp.Write(buf, 0, n); inp.Flush();
                }
            } catch { }
            finally { try { inp?.Close(); } catch { } }
        }
        public int Read(byte[] buffer) {
            // As with file decoding, only whole 4-byte stereo frames are returned; stdout ending
            // simply gives a shorter or zero result.
            int need = buffer.Length & ~3, got = 0;
            while (got < need) { int n = _out.Read(buffer, got, need - got); if (n <= 0) break; got += n; }
            return got & ~3;
        }
        public void Dispose() {
            // The flag is set before the kill, so the pump loop stops and ignores the errors the
            // kill causes.
            _closed = true;
            try { if (!_proc.HasExited) _proc.Kill(true); } catch { }
            try { _proc.Dispose(); } catch { }
        }
    }
}
