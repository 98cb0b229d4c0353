using System;

namespace FSSYSTEM
{
	/// <summary>
	/// Writes bytes into a buffer of the given size, advancing Position.
	/// </summary>
	public class DataWriter : IDisposable
	{
		public int		Position	= 0;

		private byte[]	buffer;
		private UInt16	size;

		public DataWriter( byte[] buffer, UInt16 size )
		{
			this.buffer = buffer;
			this.size = size;
		}

		public void WriteBytes( byte[] data )
		{
			int count = Math.Min( data.Length, size - Position );
			Array.Copy( data, 0, buffer, Position, count );
			Position += count;
		}

		public void Dispose()
		{
			buffer = null;
		}
	}
}
