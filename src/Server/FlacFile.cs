/*
 * Decodes a FLAC file into interleaved stereo float blocks for the base class. The constructor
 * parses the metadata blocks, and each DecodeBlock call then decodes one frame. All frame access
 * goes through TryDecode. It loads a byte window with Window, checks the header with ParseHeader,
 * and reads each channel's subframe through a bit reader whose state is shared in _bp, _cache and
 * _bits; it then undoes inter-channel coding and checks the CRC-16. FindFrame scans for sync bytes
 * and confirms candidates with TryDecode, which lets DecodeBlock resync after damage and lets
 * SeekFrame and Bisect land on frames. The byte window and the per-channel sample arrays are
 * shared, so every decode, probe or scan overwrites them.
 */
namespace MultiRoomPlayer.Server;

// FLAC. Own decoder for 4 to 24 bit, with seek table and bisection for seeking; a leading
// ID3 tag is skipped. Other bit depths are declined with NotSupportedException.

using System.Buffers.Binary;
using System.Numerics;

internal sealed class FlacFile : PcmFile
{
	/// <summary>
	/// Upper bound for _need while TryDecode keeps doubling it after overruns; once it is reached,
	/// a frame that still overruns is rejected.
	/// </summary>
	private const int MaxNeed = 1 << 24;

	private readonly FileStream _fs;
	private readonly long _fileLen, _firstFrame, _total;
	private readonly int _minBlock, _maxBlock, _rate, _channels, _bps;
	/// <summary>
	/// Per-channel left/right gains, used only when the file has more than two channels.
	/// </summary>
	private readonly (float L, float R)[] _mix;
	/// <summary>
	/// Factor 2^(16 - bps) applied to every sample: 24-bit gives 2^-8, 16-bit gives 1 and 8-bit
	/// gives 256.
	/// </summary>
	private readonly float _scale;
	/// <summary>
	/// One array of _maxBlock samples per channel, overwritten by every TryDecode, including scan
	/// and seek probes.
	/// </summary>
	private readonly int[][] _ch;

	/// <summary>
	/// Holds _bufLen valid file bytes starting at file offset _bufFile; Window refills it.
	/// </summary>
	private byte[] _buf;
	private long _bufFile;
	/// <summary>
	/// _need is how many bytes the window must hold from a frame start before TryDecode tries it;
	/// it only grows.
	/// </summary>
	private int _bufLen, _need;

	/// <summary>
	/// Bit reader state: _bp is the next byte index in _buf, and the low _bits bits of _cache are
	/// the unread ones.
	/// </summary>
	private int _bp;
	private ulong _cache;
	private int _bits;

	/// <summary>
	/// _next is the file offset of the frame DecodeBlock decodes next; _expected is the sample
	/// number that frame should start at, used to size gaps after a resync.
	/// </summary>
	private long _next, _expected;
	/// <summary>
	/// Seek points as (sample, byte offset relative to the first frame), sorted by sample and then
	/// offset.
	/// </summary>
	private readonly List<(long Sample, long Offset)> _seekTable = [];
	/// <summary>
	/// LPC coefficients for one subframe, up to order 32.
	/// </summary>
	private readonly int[] _coef = new int[32];

	public FlacFile(string path)
	{
		// A buffer size of 1 turns off FileStream's own buffering; reads go through the _buf
		// window instead.
		_fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess);
		try
		{
			_fileLen = _fs.Length;
			byte[] hdr = new byte[34];
			long pos = 0;
			// The ID3v2 size is four 7-bit bytes, and flag 0x10 adds a 10-byte footer. For
			// example, size bytes 00 00 02 01 give 2<<7|1 = 257, so fLaC is expected at 10+257 =
			// 267.
			ReadAt(0, hdr, 10);
			if (hdr.AsSpan(0, 3).SequenceEqual("ID3"u8))
				pos = 10 + (hdr[6] << 21 | hdr[7] << 14 | hdr[8] << 7 | hdr[9]) + ((hdr[5] & 0x10) != 0 ? 10 : 0);
			ReadAt(pos, hdr, 4);
			if (!hdr.AsSpan(0, 4).SequenceEqual("fLaC"u8))
				throw new InvalidDataException("Keine FLAC-Datei");
			pos += 4;

			bool last = false, haveInfo = false;
			int maxFrame = 0;
			long total = 0;
			while (!last)
			{
				// Each metadata block starts with one byte holding the last-block flag in bit 7
				// and the type in bits 0-6, followed by a 24-bit big-endian length.
				ReadAt(pos, hdr, 4);
				last = (hdr[0] & 0x80) != 0;
				int type = hdr[0] & 0x7F;
				int len = hdr[1] << 16 | hdr[2] << 8 | hdr[3];
				pos += 4;
				if (pos + len > _fileLen) throw new InvalidDataException("FLAC: Metadaten abgeschnitten");
				if (type == 0 && len >= 34)
				{
					ReadAt(pos, hdr, 34);
					// Bytes 0-1 hold the minimum block size, bytes 2-3 the maximum and bytes 7-9
					// the maximum frame size. The 64-bit word at byte 10 packs a 20-bit rate, 3
					// bits of channels-1, 5 bits of bps-1 and a 36-bit total sample count.
					_minBlock = BinaryPrimitives.ReadUInt16BigEndian(hdr);
					_maxBlock = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2));
					maxFrame = hdr[7] << 16 | hdr[8] << 8 | hdr[9];
					ulong info = BinaryPrimitives.ReadUInt64BigEndian(hdr.AsSpan(10));
					_rate = (int)(info >> 44);
					_channels = (int)(info >> 41 & 7) + 1;
					_bps = (int)(info >> 36 & 31) + 1;
					total = (long)(info & 0xF_FFFF_FFFF);
					haveInfo = true;
				}
				else if (type == 3)
				{
					byte[] table = new byte[len];
					ReadAt(pos, table, len);
					// Points are 18 bytes: an 8-byte sample number, an 8-byte offset and two bytes
					// that are not read. All-ones sample numbers are placeholders and are dropped,
					// and a tail shorter than one point is ignored.
					for (int o = 0; o + 18 <= len; o += 18)
					{
						ulong sample = BinaryPrimitives.ReadUInt64BigEndian(table.AsSpan(o));
						if (sample != ulong.MaxValue)
							_seekTable.Add(((long)sample, (long)BinaryPrimitives.ReadUInt64BigEndian(table.AsSpan(o + 8))));
					}
					_seekTable.Sort();
				}
				else if (type == 127)
					throw new InvalidDataException("FLAC: ungültiger Metadatenblock");
				pos += len;
			}

			if (!haveInfo) throw new InvalidDataException("FLAC: STREAMINFO fehlt");
			if (_rate <= 0) throw new InvalidDataException("FLAC: ungültige Abtastrate");
			// Frames whose header names another bit depth are turned away later in ParseHeader, so
			// every frame decodes at _bps.
			if (_bps < 4 || _bps > 24) throw new NotSupportedException($"FLAC mit {_bps} Bit wird nicht unterstützt");

			// pos now points past the last metadata block; seek table offsets are relative to it.
			_firstFrame = pos;
			// A maximum block size under 16 is treated as unknown and widened to 65535, so _ch can
			// hold any frame.
			if (_maxBlock < 16) _maxBlock = 65535;
			// A known maximum frame size plus 64 bytes, otherwise a raw-size estimate. For
			// example, 4096-sample stereo 16-bit gives 4096*2*17/8+1024 = 18432. The floor is
			// 4096.
			_need = maxFrame > 0 ? maxFrame + 64 : _maxBlock * _channels * (_bps + 1) / 8 + 1024;
			_need = Math.Max(_need, 4096);
			_buf = new byte[Math.Max(1 << 18, _need * 2)];
			_ch = new int[_channels][];
			for (int c = 0; c < _channels; c++) _ch[c] = new int[_maxBlock];
			_mix = Downmix.Wav(_channels);
			_scale = MathF.Pow(2, 16 - _bps);

			if (total == 0)
			{
				// No length in STREAMINFO: count up to the last frame.
				long at = FindFrame(Math.Max(_firstFrame, _fileLen - Math.Max(4L * _need, 1 << 20)), long.MaxValue, out Frame f);
				// Each frame found moves total to its end sample, so the last valid frame before
				// the end of the file decides the length; if none is found, total stays 0.
				while (at >= 0)
				{
					total = f.Sample + f.Size;
					at = FindFrame(f.End, long.MaxValue, out f);
				}
			}
			_total = total;
			_next = _firstFrame;

			Init(_rate, _total);
		}
		catch
		{
			// The object never reaches the caller on failure, so the stream is closed here before
			// rethrowing.
			_fs.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Reads exactly count bytes at pos, throwing InvalidDataException rather than reading past the
	/// length taken at open.
	/// </summary>
	private void ReadAt(long pos, byte[] buf, int count)
	{
		if (pos + count > _fileLen) throw new InvalidDataException("FLAC: Datei abgeschnitten");
		_fs.Position = pos;
		_fs.ReadExactly(buf, 0, count);
	}

	/// <summary>
	/// Decodes the frame at _next. If that fails, it scans forward from the next byte for any valid
	/// frame and marks a resync. Returns the number of stereo sample pairs written to Block, or 0
	/// at the end of the file.
	/// </summary>
	protected override int DecodeBlock()
	{
		if (_next >= _fileLen) return 0;
		bool resync = false;
		if (!TryDecode(_next, false, out Frame f))
		{
			if (FindFrame(_next + 1, long.MaxValue, out f) < 0)
			{
				_next = _fileLen;
				return 0;
			}
			resync = true;
		}
		_next = f.End;

		// Samples lost to a damaged stretch become silence.
		int gap = resync && f.Sample > _expected && f.Sample - _expected <= 10L * _rate ? (int)(f.Sample - _expected) : 0;
		// After a resync the found frame's start replaces the expectation, so a backward skip
		// never yields a negative gap.
		_expected = (resync ? f.Sample : _expected) + f.Size;
		int n = f.Size;
		EnsureBlock(gap + n);
		// Block is interleaved stereo, so the gap takes 2*gap floats.
		Array.Clear(Block, 0, 2 * gap);

		float scale = _scale;
		int[] left = _ch[0];
		// Mono is copied to both sides.
		if (_channels == 1)
		{
			for (int i = 0, o = 2 * gap; i < n; i++, o += 2)
				Block[o] = Block[o + 1] = left[i] * scale;
		}
		else if (_channels == 2)
		{
			int[] right = _ch[1];
			for (int i = 0, o = 2 * gap; i < n; i++, o += 2)
			{
				Block[o] = left[i] * scale;
				Block[o + 1] = right[i] * scale;
			}
		}
		else
		{
			// More than two channels are mixed down with the per-channel gains in _mix.
			for (int i = 0, o = 2 * gap; i < n; i++, o += 2)
			{
				float l = 0, r = 0;
				for (int c = 0; c < _channels; c++)
				{
					float s = _ch[c][i];
					l += s * _mix[c].L;
					r += s * _mix[c].R;
				}
				Block[o] = l * scale;
				Block[o + 1] = r * scale;
			}
		}
		return gap + n;
	}

	/// <summary>
	/// Positions the decoder on the frame that contains target and returns that frame's first
	/// sample, which can be below target.
	/// </summary>
	protected override long SeekFrame(long target)
	{
		if (target <= 0)
		{
			_next = _firstFrame;
			_expected = 0;
			return 0;
		}

		long pos = _firstFrame, sample = 0;
		// Only the last seek point at or before target is tried. It is used only if a CRC-checked
		// frame at its offset really starts at that sample; otherwise the search starts at the
		// first frame.
		for (int i = _seekTable.Count - 1; i >= 0; i--)
		{
			var (pointSample, offset) = _seekTable[i];
			if (pointSample > target) continue;
			if (TryDecode(_firstFrame + offset, true, out Frame check) && check.Sample == pointSample)
			{
				pos = _firstFrame + offset;
				sample = pointSample;
			}
			break;
		}
		// Bisection runs only when target lies more than four maximum blocks past the start point;
		// shorter distances are walked frame by frame.
		if (target - sample > 4L * _maxBlock)
			(pos, sample) = Bisect(target, pos, sample);

		long at = pos;
		while (true)
		{
			// An unreadable frame is skipped by scanning ahead. If no frame remains, the decoder
			// sits at the end of the file and reports target itself.
			if (!TryDecode(at, true, out Frame f))
			{
				at = FindFrame(at + 1, long.MaxValue, out f);
				if (at < 0)
				{
					_next = _fileLen;
					_expected = target;
					return target;
				}
			}
			if (f.Sample + f.Size > target)
			{
				_next = at;
				_expected = f.Sample;
				return f.Sample;
			}
			at = f.End;
		}
	}

	/// <summary>
	/// Interpolation search: it guesses a byte offset proportional to where target lies between the
	/// low and high sample numbers, backs off by _need/2, and narrows the range around the frame
	/// found there. For example, with low at byte 1000 (sample 0), high at byte 5001000 (sample
	/// 1000000) and target 250000, the guess is 1251000 - _need/2. It stops after 40 steps or when
	/// the span is small, returning the low frame.
	/// </summary>
	private (long Pos, long Sample) Bisect(long target, long loPos, long loSample)
	{
		long hiPos = _fileLen;
		// An unknown or too small total is replaced by target+1, so the fraction stays below 1.
		long hiSample = Math.Max(_total, target + 1);
		int minSpan = Math.Max(4 * _need, 1 << 16);
		for (int step = 0; step < 40 && hiPos - loPos > minSpan; step++)
		{
			double frac = (double)(target - loSample) / Math.Max(1L, hiSample - loSample);
			long guess = loPos + (long)(frac * (hiPos - loPos)) - _need / 2;
			guess = Math.Clamp(guess, loPos + 1, hiPos - 1);
			long at = FindFrame(guess, hiPos, out Frame f);
			// No frame lies between guess and hiPos, so the upper bound drops to guess while
			// hiSample stays.
			if (at < 0)
				hiPos = guess;
			else if (f.Sample > target)
			{
				hiPos = guess;
				hiSample = f.Sample;
			}
			else if (f.Sample + f.Size > target)
				return (at, f.Sample);
			else
			{
				loPos = at;
				loSample = f.Sample;
			}
		}
		return (loPos, loSample);
	}

	/// <summary>
	/// Scans from 'from' up to limit or the end of the file for a 0xFF byte followed by 0xF8 or
	/// 0xF9. Returns the first such position where a CRC-checked TryDecode succeeds, with its frame
	/// in f, or -1.
	/// </summary>
	private long FindFrame(long from, long limit, out Frame f)
	{
		f = default;
		long end = Math.Min(limit, _fileLen);
		long at = from;
		while (at + 1 < end)
		{
			int avail = Window(at, 4096);
			if (avail < 2) break;
			int start = (int)(at - _bufFile);
			// stop leaves out the last byte of the window, because a candidate needs the byte
			// after it.
			int stop = start + (int)Math.Min(avail, end - at) - 1;
			int i = start;
			for (; i < stop; i++)
			{
				int hit = _buf.AsSpan(i, stop - i).IndexOf((byte)0xFF);
				if (hit < 0)
				{
					i = stop;
					break;
				}
				i += hit;
				if ((_buf[i + 1] & 0xFE) == 0xF8) break;
			}
			if (i >= stop)
				at = _bufFile + stop;
			else
			{
				long candidate = _bufFile + i;
				// TryDecode can move the window, so the position is kept as a file offset rather
				// than a buffer index.
				if (TryDecode(candidate, true, out f)) return candidate;
				at = candidate + 1;
			}
		}
		return -1;
	}

	/// <summary>
	/// Makes _buf hold 'need' bytes from file offset pos, or everything up to the end of the file,
	/// and returns how many bytes are available from pos. A hit in the current window returns at
	/// once; otherwise any overlapping tail is moved to the front and the rest is refilled.
	/// </summary>
	private int Window(long pos, int need)
	{
		long end = _bufFile + _bufLen;
		if (pos >= _bufFile && pos <= end && (pos + need <= end || end >= _fileLen))
			return (int)(end - pos);

		// After growing, the old contents are dropped and the whole window is read again.
		if (_buf.Length < need)
		{
			_buf = new byte[need];
			_bufLen = 0;
			end = _bufFile;
		}
		int len = 0;
		if (pos >= _bufFile && pos < end)
		{
			len = (int)(end - pos);
			Buffer.BlockCopy(_buf, (int)(pos - _bufFile), _buf, 0, len);
			_fs.Position = end;
		}
		else
			_fs.Position = Math.Min(pos, _fileLen);
		while (len < _buf.Length)
		{
			int read = _fs.Read(_buf, len, _buf.Length - len);
			// Read may return fewer bytes than asked, so it loops until the buffer is full or the
			// file ends.
			if (read <= 0) break;
			len += read;
		}
		_bufFile = pos;
		_bufLen = len;
		return len;
	}

	/// <summary>
	/// Decodes the frame at pos into _ch and fills f; f.End is the offset just past its CRC-16.
	/// With verifyCrc16 false, a CRC mismatch still succeeds but the samples are zeroed, which
	/// plays as silence; scans and seeks pass true and reject the frame. Reading past the window
	/// throws Overrun, which doubles _need and retries until the end of the file or MaxNeed.
	/// </summary>
	private bool TryDecode(long pos, bool verifyCrc16, out Frame f)
	{
		while (true)
		{
			int avail = Window(pos, _need);
			f = default;
			if (avail < 6) return false;
			int start = (int)(pos - _bufFile);
			if (!ParseHeader(start, avail, out f)) return false;
			f.Pos = pos;
			try
			{
				_bp = start + f.HeaderLen;
				_bits = 0;
				_cache = 0;
				for (int c = 0; c < _channels; c++)
				{
					// The side channel carries one extra bit: channel 1 in left/side and mid/side,
					// channel 0 in side/right.
					bool side = (f.Assign == 8 && c == 1) || (f.Assign == 9 && c == 0) || (f.Assign == 10 && c == 1);
					Subframe(_ch[c], f.Size, side ? _bps + 1 : _bps);
				}
				Decorrelate(f.Assign, f.Size);
				// Drops the bits of a partial byte, then subtracts the whole bytes still in the
				// cache to get the buffer index just past the frame data.
				_bits -= _bits & 7;
				int end = _bp - (_bits >> 3);
				int crc = (int)ReadBits(16);
				f.End = _bufFile + end + 2;
				// The CRC-16 covers the frame from the header start up to, but not including, its
				// own two bytes.
				if (Crc16(start, end - start) != crc)
				{
					if (verifyCrc16) return false;
					for (int c = 0; c < _channels; c++) Array.Clear(_ch[c], 0, f.Size);
				}
				return true;
			}
			catch (Overrun)
			{
				if (_bufFile + _bufLen >= _fileLen || _need >= MaxNeed) return false;
				_need *= 2;
			}
			catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Parses the frame header at buffer index i and checks its CRC-8. It rejects reserved codes
	/// and any frame whose channel count, bit depth, rate or size disagrees with STREAMINFO, which
	/// filters out false sync matches.
	/// </summary>
	private bool ParseHeader(int i, int avail, out Frame f)
	{
		f = default;
		byte[] b = _buf;
		if (b[i] != 0xFF || (b[i + 1] & 0xFE) != 0xF8) return false;
		bool variable = (b[i + 1] & 1) != 0;
		int sizeCode = b[i + 2] >> 4;
		int rateCode = b[i + 2] & 15;
		int assign = b[i + 3] >> 4;
		int bpsCode = b[i + 3] >> 1 & 7;
		if (sizeCode == 0 || rateCode == 15 || assign > 10 || bpsCode == 3 || (b[i + 3] & 1) != 0) return false;

		int limit = i + Math.Min(avail, 16);
		int k = i + 4;
		// Frame or sample number in a UTF-8-like form: the lead byte's prefix gives the count of
		// continuation bytes, each adding 6 bits. For example, C3 85 gives 3<<6|5 = 197.
		int lead = b[k++];
		int extra;
		long number;
		if (lead < 0x80) { number = lead; extra = 0; }
		else if ((lead & 0xE0) == 0xC0) { number = lead & 0x1F; extra = 1; }
		else if ((lead & 0xF0) == 0xE0) { number = lead & 0x0F; extra = 2; }
		else if ((lead & 0xF8) == 0xF0) { number = lead & 0x07; extra = 3; }
		else if ((lead & 0xFC) == 0xF8) { number = lead & 0x03; extra = 4; }
		else if ((lead & 0xFE) == 0xFC) { number = lead & 0x01; extra = 5; }
		else if (lead == 0xFE && variable) { number = 0; extra = 6; }
		else return false;
		if (k + extra > limit) return false;
		for (int r = 0; r < extra; r++)
		{
			int x = b[k++];
			if ((x & 0xC0) != 0x80) return false;
			number = number << 6 | (long)(x & 0x3F);
		}

		int size;
		// Code 1 is 192; codes 2-5 are 576..4608; codes 6 and 7 read an 8- or 16-bit value plus
		// one; codes 8-15 are 256..32768.
		if (sizeCode == 1) size = 192;
		else if (sizeCode <= 5) size = 576 << (sizeCode - 2);
		else if (sizeCode == 6)
		{
			if (k + 1 > limit) return false;
			size = b[k++] + 1;
		}
		else if (sizeCode == 7)
		{
			if (k + 2 > limit) return false;
			size = (b[k] << 8 | b[k + 1]) + 1;
			k += 2;
		}
		else size = 256 << (sizeCode - 8);

		int rate;
		switch (rateCode)
		{
			case 0:
				rate = _rate;
				break;
			case 12:
				if (k + 1 > limit) return false;
				rate = b[k++] * 1000;
				break;
			case 13:
				if (k + 2 > limit) return false;
				rate = b[k] << 8 | b[k + 1];
				k += 2;
				break;
			case 14:
				if (k + 2 > limit) return false;
				rate = (b[k] << 8 | b[k + 1]) * 10;
				k += 2;
				break;
			default:
				rate = Rates[rateCode];
				break;
		}

		if (k >= limit) return false;
		if (Crc8(i, k - i) != b[k]) return false;

		// Code 7 maps to 32, which can never equal _bps, so such frames are rejected.
		int bps = bpsCode switch { 0 => _bps, 1 => 8, 2 => 12, 4 => 16, 5 => 20, 6 => 24, _ => 32 };
		// Assignments 0-7 mean 1 to 8 independent channels, and 8-10 are two-channel decorrelation
		// modes.
		if ((assign < 8 ? assign + 1 : 2) != _channels || bps != _bps || rate != _rate || size > _maxBlock) return false;

		f.Size = size;
		f.Assign = assign;
		f.HeaderLen = k + 1 - i;
		// Fixed-block streams store a frame number. For example, frame 10 with 4096-sample blocks
		// starts at sample 40960.
		f.Sample = variable ? number : number * (_minBlock == _maxBlock ? _maxBlock : size);
		return true;
	}

	/// <summary>
	/// Decodes one subframe of n samples at bps bits into s: constant, verbatim, fixed predictor of
	/// order 0-4, or LPC of order 1-32. Wasted bits are taken off the width first and shifted back
	/// in at the end.
	/// </summary>
	private void Subframe(int[] s, int n, int bps)
	{
		if (ReadBits(1) != 0) throw new InvalidDataException("FLAC: Füllbit im Unterrahmen gesetzt");
		int type = (int)ReadBits(6);
		int wasted = 0;
		if (ReadBits(1) != 0)
		{
			wasted = ReadUnary() + 1;
			if (wasted >= bps) throw new InvalidDataException("FLAC: zu viele wasted bits");
			bps -= wasted;
		}

		if (type == 0)
			s.AsSpan(0, n).Fill(ReadSigned(bps));
		else if (type == 1)
		{
			for (int i = 0; i < n; i++) s[i] = ReadSigned(bps);
		}
		else if (type >= 8 && type <= 12)
		{
			int order = type - 8;
			if (order > n) throw new InvalidDataException("FLAC: Ordnung größer als Block");
			for (int i = 0; i < order; i++) s[i] = ReadSigned(bps);
			Residual(s, n, order);
			RestoreFixed(s, n, order);
		}
		else if (type >= 32)
		{
			int order = type - 31;
			if (order > n) throw new InvalidDataException("FLAC: Ordnung größer als Block");
			for (int i = 0; i < order; i++) s[i] = ReadSigned(bps);
			int precision = (int)ReadBits(4) + 1;
			if (precision == 16) throw new InvalidDataException("FLAC: ungültige Koeffizienten-Genauigkeit");
			int shift = ReadSigned(5);
			if (shift < 0) throw new InvalidDataException("FLAC: negativer Shift");
			for (int i = 0; i < order; i++) _coef[i] = ReadSigned(precision);
			Residual(s, n, order);
			RestoreLpc(s, n, order, shift);
		}
		else
			throw new InvalidDataException("FLAC: reservierter Unterrahmen-Typ");

		if (wasted > 0)
			for (int i = 0; i < n; i++) s[i] <<= wasted;
	}

	/// <summary>
	/// Reads Rice-coded residuals into s from index order onward, split into 2^partitionOrder equal
	/// partitions. The warm-up samples occupy the start of the first partition. Method 0 uses 4-bit
	/// parameters and method 1 uses 5-bit ones; the all-ones parameter means plain signed values of
	/// a given width, where width 0 means zeros.
	/// </summary>
	private void Residual(int[] s, int n, int order)
	{
		uint method = ReadBits(2);
		if (method > 1) throw new InvalidDataException("FLAC: unbekannte Restwert-Kodierung");
		int paramBits = method == 0 ? 4 : 5;
		int escape = method == 0 ? 15 : 31;
		int partitionOrder = (int)ReadBits(4);
		int perPartition = n >> partitionOrder;
		if (perPartition << partitionOrder != n || perPartition < order)
			throw new InvalidDataException("FLAC: ungültige Partitionen");

		int j = order;
		for (int p = 0, partitions = 1 << partitionOrder; p < partitions; p++)
		{
			int end = (p + 1) * perPartition;
			int param = (int)ReadBits(paramBits);
			if (param == escape)
			{
				int bits = (int)ReadBits(5);
				for (; j < end; j++) s[j] = bits == 0 ? 0 : ReadSigned(bits);
			}
			else
			{
				for (; j < end; j++)
				{
					uint u = (uint)(ReadUnary() << param) | ReadBits(param);
					// Folds the unsigned value back to signed: 0, 1, 2, 3 become 0, -1, 1, -2.
					s[j] = (int)(u >> 1) ^ -(int)(u & 1);
				}
			}
		}
	}

	/// <summary>
	/// Adds the fixed polynomial prediction to each residual in place; order 0 needs nothing,
	/// because the residual is already the sample.
	/// </summary>
	private static void RestoreFixed(int[] s, int n, int order)
	{
		switch (order)
		{
			case 1:
				for (int i = 1; i < n; i++) s[i] += s[i - 1];
				break;
			case 2:
				for (int i = 2; i < n; i++) s[i] += 2 * s[i - 1] - s[i - 2];
				break;
			case 3:
				for (int i = 3; i < n; i++) s[i] += 3 * (s[i - 1] - s[i - 2]) + s[i - 3];
				break;
			case 4:
				for (int i = 4; i < n; i++) s[i] += 4 * (s[i - 1] + s[i - 3]) - 6 * s[i - 2] - s[i - 4];
				break;
		}
	}

	private void RestoreLpc(int[] s, int n, int order, int shift)
	{
		int[] coef = _coef;
		for (int i = order; i < n; i++)
		{
			long sum = 0;
			// The sum is taken in long, so coefficient products do not overflow before the shift.
			for (int j = 0; j < order; j++) sum += (long)coef[j] * s[i - 1 - j];
			s[i] += (int)(sum >> shift);
		}
	}

	private void Decorrelate(int assign, int n)
	{
		if (assign < 8) return;
		int[] a = _ch[0];
		int[] b = _ch[1];
		switch (assign)
		{
			case 8: // left/side
				for (int i = 0; i < n; i++) b[i] = a[i] - b[i];
				break;
			case 9: // side/right
				for (int i = 0; i < n; i++) a[i] += b[i];
				break;
			case 10: // mid/side
				for (int i = 0; i < n; i++)
				{
					int side = b[i];
					// Mid was stored halved, and the side's low bit restores the lost bit. For mid
					// 5 and side 3, mid becomes 11, left (11+3)>>1 = 7 and right (11-3)>>1 = 4.
					int mid = a[i] << 1 | side & 1;
					a[i] = mid + side >> 1;
					b[i] = mid - side >> 1;
				}
				break;
		}
	}

	/// <summary>
	/// Returns n bits, MSB first, refilling the cache one byte at a time; bits above _bits are
	/// stale and masked off.
	/// </summary>
	private uint ReadBits(int n)
	{
		if (n == 0) return 0;
		while (_bits < n)
		{
			_cache = _cache << 8 | NextByte();
			_bits += 8;
		}
		_bits -= n;
		return (uint)((_cache >> _bits) & ((1UL << n) - 1));
	}

	/// <summary>
	/// Sign-extends n bits: 5 bits 11110 give -2.
	/// </summary>
	private int ReadSigned(int n)
	{
		int shift = 32 - n;
		return (int)ReadBits(n) << shift >> shift;
	}

	/// <summary>
	/// Counts zero bits up to the next 1 bit and consumes that bit too. Empty cached bits are
	/// counted in one step, then the leading-zero count of what remains locates the 1.
	/// </summary>
	private int ReadUnary()
	{
		int count = 0;
		ulong rest;
		while (true)
		{
			if (_bits == 0)
			{
				_cache = NextByte();
				_bits = 8;
			}
			rest = _cache & ((1UL << _bits) - 1);
			if (rest != 0) break;
			count += _bits;
			_bits = 0;
		}
		// LeadingZeroCount works on 64 bits, so the 64-_bits unused upper bits are subtracted.
		int zeros = BitOperations.LeadingZeroCount(rest) - (64 - _bits);
		_bits -= zeros + 1;
		return count + zeros;
	}

	private byte NextByte()
	{
		// Reading past the loaded window throws the shared Overrun, which TryDecode answers by
		// widening the window and retrying.
		if (_bp >= _bufLen) throw Overrun.Instance;
		return _buf[_bp++];
	}

	/// <summary>
	/// Byte lookup table for an MSB-first CRC-8 with no reflection.
	/// </summary>
	private static byte[] BuildCrc8()
	{
		byte[] table = new byte[256];
		for (int i = 0; i < 256; i++)
		{
			int c = i;
			for (int k = 0; k < 8; k++) c = (c & 0x80) != 0 ? c << 1 ^ 0x07 : c << 1;
			table[i] = (byte)c;
		}
		return table;
	}

	/// <summary>
	/// Byte lookup table for an MSB-first 16-bit CRC, used by Crc16 below.
	/// </summary>
	private static ushort[] BuildCrc16()
	{
		ushort[] table = new ushort[256];
		for (int i = 0; i < 256; i++)
		{
			int c = i << 8;
			for (int k = 0; k < 8; k++) c = (c & 0x8000) != 0 ? c << 1 ^ 0x8005 : c << 1;
			table[i] = (ushort)c;
		}
		return table;
	}

	private byte Crc8(int start, int count)
	{
		byte crc = 0;
		for (int i = start; i < start + count; i++) crc = Crc8Table[crc ^ _buf[i]];
		return crc;
	}

	private int Crc16(int start, int count)
	{
		int crc = 0;
		for (int i = start; i < start + count; i++) crc = (crc << 8 ^ Crc16Table[crc >> 8 ^ _buf[i]]) & 0xFFFF;
		return crc;
	}

	public override void Dispose() => _fs.Dispose();

	private static readonly int[] Rates = [0, 88200, 176400, 192000, 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000];
	private static readonly byte[] Crc8Table = BuildCrc8();
	private static readonly ushort[] Crc16Table = BuildCrc16();

	/// <summary>
	/// A single preallocated instance, thrown only to leave the bit reader from inside TryDecode.
	/// </summary>
	private sealed class Overrun : Exception
	{
		public static readonly Overrun Instance = new();
	}

	/// <summary>
	/// Pos and End are file offsets, Sample is the first sample number, Size is samples per
	/// channel, Assign is the channel assignment code and HeaderLen counts header bytes including
	/// the CRC-8.
	/// </summary>
	private struct Frame
	{
		public long Pos;
		public long End;
		public long Sample;
		public int Size;
		public int Assign;
		public int HeaderLen;
	}
}
