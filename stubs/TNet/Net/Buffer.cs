// Stand-in for the networking library's Buffer: a pooled memory stream packets are written to and read from.

using System.IO;

namespace TNet
{
	/// <summary>
	/// Pooled byte buffer. A packet is written as a 4-byte length followed by the packet type byte and its data.
	/// </summary>

	public class Buffer
	{
		static System.Collections.Generic.Stack<Buffer> mPool = new System.Collections.Generic.Stack<Buffer>();

		MemoryStream mStream;
		BinaryWriter mWriter;
		BinaryReader mReader;
		int mSize = 0;
		bool mWriting = false;

		Buffer ()
		{
			mStream = new MemoryStream();
			mWriter = new BinaryWriter(mStream);
			mReader = new BinaryReader(mStream);
		}

		/// <summary>
		/// Get an empty buffer from the pool, or a new one.
		/// </summary>

		static public Buffer Create ()
		{
			lock (mPool)
			{
				Buffer b = (mPool.Count != 0) ? mPool.Pop() : new Buffer();
				b.Clear();
				return b;
			}
		}

		/// <summary>
		/// Return the buffer to the pool. With 'clear' off its content is kept until it is handed out again.
		/// </summary>

		public void Recycle (bool clear = true)
		{
			if (clear) Clear();
			lock (mPool) mPool.Push(this);
		}

		void Clear ()
		{
			mSize = 0;
			mWriting = false;
			mStream.Position = 0;
		}

		/// <summary>
		/// Underlying byte array. It can be longer than the data it holds.
		/// </summary>

		public byte[] buffer { get { return mStream.GetBuffer(); } }

		/// <summary>
		/// Bytes written so far while writing; bytes left to read from the current position while reading.
		/// </summary>

		public int size { get { return mWriting ? (int)mStream.Position : mSize - (int)mStream.Position; } }

		/// <summary>
		/// Current read or write offset in the buffer.
		/// </summary>

		public int position { get { return (int)mStream.Position; } }

		/// <summary>
		/// Start writing, either over the content or after it.
		/// </summary>

		public BinaryWriter BeginWriting (bool append)
		{
			if (!append) mSize = 0;
			mStream.Position = mSize;
			mWriting = true;
			return mWriter;
		}

		/// <summary>
		/// Finish writing; the buffer is then read from its start.
		/// </summary>

		public void EndWriting ()
		{
			if (mWriting)
			{
				mWriter.Flush();
				if (mStream.Position > mSize) mSize = (int)mStream.Position;
				mWriting = false;
				mStream.Position = 0;
			}
		}

		/// <summary>
		/// Start reading from the current position.
		/// </summary>

		public BinaryReader BeginReading ()
		{
			EndWriting();
			return mReader;
		}

		/// <summary>
		/// Start a new packet: a length placeholder followed by the packet type.
		/// </summary>

		public BinaryWriter BeginPacket (Packet packet)
		{
			BinaryWriter w = BeginWriting(false);
			w.Write(0);
			w.Write((byte)packet);
			return w;
		}

		/// <summary>
		/// Fill in the packet's length and finish writing. Returns the number of bytes of the whole packet.
		/// </summary>

		public int EndPacket ()
		{
			mWriter.Flush();
			int total = (int)mStream.Position;
			mStream.Position = 0;
			mWriter.Write(total - 4);
			mStream.Position = total;
			EndWriting();
			return total;
		}

		/// <summary>
		/// Read the 4-byte integer at the given offset without moving the position.
		/// </summary>

		public int PeekInt (int offset) { return System.BitConverter.ToInt32(buffer, offset); }
	}
}
