/*
 * Opens audio files on macOS through AudioToolbox's ExtAudioFile API and feeds them to the PcmFile
 * base as interleaved stereo blocks. TryOpen reads the file's native format, asks the converter
 * for packed 32-bit float output with one or two channels, reads the frame count and passes rate
 * and length to Init. DecodeBlock then pulls up to 4096 frames per call into a pinned float buffer
 * and scales them into Block. The ExtAudioFile handle is shared by DecodeBlock, SeekFrame and
 * Dispose until Dispose clears it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MultiRoomPlayer.Server;

sealed class MacAudioFile : PcmFile
{
	const string AudioToolbox = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
	const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

	[DllImport( CoreFoundation )] static extern nint CFURLCreateFromFileSystemRepresentation( nint allocator, byte[] buffer, nint length, [MarshalAs( UnmanagedType.I1 )] bool isDirectory );
	[DllImport( CoreFoundation )] static extern void CFRelease( nint obj );
	[DllImport( AudioToolbox )] static extern int ExtAudioFileOpenURL( nint url, out nint file );
	[DllImport( AudioToolbox )] static extern int ExtAudioFileDispose( nint file );
	[DllImport( AudioToolbox )] static extern int ExtAudioFileGetProperty( nint file, uint id, ref uint size, out Asbd value );
	/// <summary>
	/// Binds the same native entry point with a 64-bit out value, so it can read the frame count
	/// property.
	/// </summary>
	[DllImport( AudioToolbox, EntryPoint = "ExtAudioFileGetProperty" )] static extern int ExtAudioFileGetPropertyLong( nint file, uint id, ref uint size, out long value );
	[DllImport( AudioToolbox )] static extern int ExtAudioFileSetProperty( nint file, uint id, uint size, ref Asbd value );
	[DllImport( AudioToolbox )] static extern int ExtAudioFileRead( nint file, ref uint frames, ref AudioBufferList data );
	[DllImport( AudioToolbox )] static extern int ExtAudioFileSeek( nint file, long frame );

	public static readonly string[] Extensions = { ".m4a", ".m4b", ".aac", ".caf", ".aif", ".aiff", ".aifc" };

	nint _file;
	readonly int _channels;
	/// <summary>
	/// Holds interleaved float frames from ExtAudioFileRead. 0x2000 floats fit 4096 stereo frames.
	/// </summary>
	float[] _buf = new float[ 0x2000 ];

	MacAudioFile( nint file, double fileRate, int channels, long frames )
	{
		_file = file;
		_channels = channels;
		Init( (int)Math.Round( fileRate ), frames );
	}

	public static MacAudioFile TryOpen( string path )
	{
		// The native libraries exist only on macOS, so other systems get null, as for an
		// unreadable file.
		if ( !OperatingSystem.IsMacOS() ) return null;

		var bytes = Encoding.UTF8.GetBytes( path );
		var url = CFURLCreateFromFileSystemRepresentation( 0, bytes, bytes.Length, false );

		if ( url == 0 ) return null;

		nint file = IntPtr.Zero;

		try
		{
			if ( ExtAudioFileOpenURL( url, out file ) != 0 || file == IntPtr.Zero ) return null;

			uint descSize = (uint)Marshal.SizeOf<Asbd>();

			// Reads the file's own data format. A rate of zero or less is rejected so that Init
			// never gets an unusable rate.
			if ( ExtAudioFileGetProperty( file, FourCC( "ffmt" ), ref descSize, out var desc ) != 0 || desc.SampleRate <= 0 )
			{
				ExtAudioFileDispose( file );
				return null;
			}

			// Files with more than two channels are requested as stereo, and mono stays mono.
			int channels = desc.ChannelsPerFrame >= 2 ? 2 : 1;

			var client = new Asbd
			{
				SampleRate = desc.SampleRate,
				FormatID = FourCC( "lpcm" ),
				FormatFlags = 1u << 0 | 1u << 3,
				BytesPerPacket = (uint)( 4 * channels ),
				FramesPerPacket = 1,
				BytesPerFrame = (uint)( 4 * channels ),
				ChannelsPerFrame = (uint)channels,
				BitsPerChannel = 32
			};

			if ( ExtAudioFileSetProperty( file, FourCC( "cfmt" ), (uint)Marshal.SizeOf<Asbd>(), ref client ) != 0 )
			{
				ExtAudioFileDispose( file );
				return null;
			}

			uint frmSize = 8;
			ExtAudioFileGetPropertyLong( file, FourCC( "#frm" ), ref frmSize, out long frames );

			// A negative frame count is clamped to zero.
			return new MacAudioFile( file, desc.SampleRate, channels, Math.Max( 0, frames ) );
		}
		catch ( Exception ex ) when ( ex is DllNotFoundException or EntryPointNotFoundException )
		{
			return null;
		}
		finally
		{
			// Runs on every path out of the try, including the early null returns, so the URL
			// object is always released.
			CFRelease( url );
		}
	}

	protected override unsafe int DecodeBlock()
	{
		if ( _buf.Length < 0x1000 * _channels ) _buf = new float[ 0x1000 * _channels ];

		uint frames = 0x1000;

		fixed ( float* p = _buf )
		{
			var list = new AudioBufferList
			{
				NumberBuffers = 1,
				Buffer = new AudioBuffer
				{
					NumberChannels = (uint)_channels,
					DataByteSize = (uint)( 0x1000 * _channels * sizeof( float ) ),
					Data = (nint)p
				}
			};

			// ExtAudioFileRead sets frames to the number actually read. A failed read or zero
			// frames makes the method return 0.
			if ( ExtAudioFileRead( _file, ref frames, ref list ) != 0 ) return 0;
		}

		if ( frames == 0 ) return 0;

		EnsureBlock( (int)frames );

		if ( _channels == 2 )
		{
			// The scale of 32768 maps float samples in -1..1 onto the 16-bit sample range.
			for ( int i = 0; i < frames * 2; i++ ) Block[i] = _buf[i] * 32768f;
		}
		else
		{
			// Mono samples are written to both the left and right slots.
			for ( int i = 0; i < (int)frames; i++ ) Block[2 * i] = Block[2 * i + 1] = _buf[i] * 32768f;
		}

		return (int)frames;
	}

	/// <summary>
	/// Returns the requested frame on success and 0 if the seek fails.
	/// </summary>
	protected override long SeekFrame( long frame ) => ExtAudioFileSeek( _file, frame ) == 0 ? frame : 0;

	public override void Dispose()
	{
		if ( _file != IntPtr.Zero )
		{
			ExtAudioFileDispose( _file );
			// Clearing the handle makes a second Dispose do nothing.
			_file = IntPtr.Zero;
		}
	}

	/// <summary>
	/// Packs four characters big-endian, with the first character in the top byte.
	/// </summary>
	static uint FourCC( string s ) => ( (uint)s[0] << 24 ) | ( (uint)s[1] << 16 ) | ( (uint)s[2] << 8 ) | s[3];

	struct Asbd
	{
		public double SampleRate;
		public uint FormatID;
		public uint FormatFlags;
		public uint BytesPerPacket;
		public uint FramesPerPacket;
		public uint BytesPerFrame;
		public uint ChannelsPerFrame;
		public uint BitsPerChannel;
		public uint Reserved;
	}

	struct AudioBuffer
	{
		public uint NumberChannels;
		public uint DataByteSize;
		public nint Data;
	}

	struct AudioBufferList
	{
		public uint NumberBuffers;
		public AudioBuffer Buffer;
	}
}
