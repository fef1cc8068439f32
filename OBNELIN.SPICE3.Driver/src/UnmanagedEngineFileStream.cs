/*
 * Buffers 32-bit command words per engine in unmanaged memory and writes each engine's batch to
 * one stream as a packet with an 8-byte header. WriteBuffered appends a word to one engine's
 * packet and flushes every packet once that packet is full. Flush writes each non-empty packet,
 * engine 0 last, then flushes the stream. Any failure in either method discards all buffered words
 * before rethrowing.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OBNELIN.SPICE3.Driver {
	internal class UnmanagedEngineFileStream : IDisposable {

		protected const int BufferSize = 3096;

		private readonly NativeFileStream				_Device;
		private readonly UnmanagedPacket[]				_Packets;

		public	UnmanagedEngineFileStream( string path, int numberOfEngines ) {
			// If the path lies under the working directory and does not exist, its directory and
			// an empty file are created so the stream below can open it.
			if ( path.StartsWith( Directory.GetCurrentDirectory() ) && !File.Exists( path ) ) {
				var dir = new DirectoryInfo( Path.GetDirectoryName( path )! );
				if ( !dir.Exists )
					dir.Create();

				using ( _ = File.Create( path ) ) { }
			}

			_Device = new NativeFileStream( path, FileAccess.Write, 8192, false );
			_Packets = new UnmanagedPacket[numberOfEngines];

			for ( var i = 0; i < numberOfEngines; i++ )
				_Packets[i] = new UnmanagedPacket( i );
		}

		public virtual void	Dispose() {
			foreach ( var packet in _Packets )
				packet.Dispose();

			// The empty using block disposes the device after all packets are freed.
			using ( _Device ) { }
		}

		public void Clear() {
			foreach ( var packet in _Packets )
				packet.Clear();

			_Device.Clear();
		}


		public void Flush() {
			try {
				UnmanagedPacket packet;

				// Engines 1 and up are written first, and engine 0 after them. Each write is the
				// header plus Count bytes; for example, 3 words give 8 + 12 = 20 bytes.
				for ( var i = 1; i < _Packets.Length; i++ ) {
					packet = _Packets[i];

					if ( !packet.IsEmpty ) {
						_Device.Write( packet.GetBuffer(), 0, packet.Count + 8 );
						packet.Clear();
					}
				}

				packet = _Packets[0];
				if ( !packet.IsEmpty ) {
					_Device.Write( packet.GetBuffer(), 0, packet.Count + 8 );
					packet.Clear();
				}

				_Device.Flush();
			}
			catch ( Exception ) {
				Clear();
				throw;
			}
		}


		public void WriteBuffered( int engine, uint value ) {
			try {
				var packet = _Packets[engine];
				packet.WriteBuffered( value );
				// A full packet flushes all engines, which keeps each packet at or below 772
				// words. An engine index outside the array throws here and also clears everything.
				if ( packet.IsFull )
					Flush();
			}
			catch ( Exception ) {
				Clear();
				throw;
			}
		}

		/// <summary>
		/// Owns one unmanaged buffer. Int 0 holds the engine index, set once; int 1 holds the word
		/// count, stamped by GetBuffer; the payload starts at byte 8.
		/// </summary>
		private class UnmanagedPacket : IDisposable {
			public const int HeaderLength = 8;
			/// <summary>
			/// (3096 - 8) / 4 = 772 words, which fill bytes 8 to 3095.
			/// </summary>
			private const int _PayloadSize = ( BufferSize - HeaderLength ) / 4;

			private int	_count;

			/// <summary>
			/// Counts bytes, not words: four per word.
			/// </summary>
			public	int		Count						=> this._count << 2;

			internal bool	IsEmpty						=> this.Count <= 0;

			internal bool	IsFull						=> this._count >= _PayloadSize;

			unsafe private readonly uint*				_Payload;

			private IntPtr								_Buffer = IntPtr.Zero;
			unsafe private int*							_buffer = null;

			unsafe internal UnmanagedPacket( int engine ) {
				// BufferSize + 4 bytes are allocated. The memory-pressure hint is undone by
				// RemoveMemoryPressure in close.
				this._Buffer = Marshal.AllocHGlobal( BufferSize + 4 );
				GC.AddMemoryPressure( BufferSize + 4 );
				this._buffer = (int*) this._Buffer.ToPointer();
				this._Payload = (uint *) ( this._Buffer + HeaderLength ).ToPointer();

				*this._buffer = engine;
				// Clear resets only the count, so the engine index in the header survives every
				// reuse.
				this.Clear();
			}

			~UnmanagedPacket() { this.close(); }

			internal void	Clear() {
				this._count = 0;
			}

			unsafe internal IntPtr GetBuffer() {
				// The count is written just before the buffer is handed out, so the header matches
				// the payload at write time.
				this._buffer[1] = this._count;

				return this._Buffer;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			unsafe internal void	WriteBuffered( uint value ) {
				// There is no bounds check here. The outer WriteBuffered flushes once IsFull is
				// reached.
				this._Payload[this._count++] = value;
			}

			unsafe private void		close() {
				// The pointer is freed only when it is non-zero and is then zeroed, so Dispose and
				// the finalizer cannot free it twice.
				if ( this._Buffer != IntPtr.Zero ) {
					Marshal.FreeHGlobal( this._Buffer );
					GC.RemoveMemoryPressure( BufferSize + 4 );
					this._Buffer = IntPtr.Zero;
				}

				this._buffer = null;
			}

			public void Dispose() {
				close();
				GC.SuppressFinalize( this );
			}
		}
	}
}
