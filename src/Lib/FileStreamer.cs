/*
 * A write-only file stream with a length limit, used by TraceListener for the size-limited log
 * file. It goes on from the end of what the file holds. When a write would take the file past the
 * limit, the file is kept as fileName.1 (older ones move up to .2 and so on), a new empty file is
 * started, and no more than maxFileCount files are kept in all. With CanSplitData on, the part of
 * a write that fits fills the current file and the rest goes on into the next one; with it off,
 * the write goes whole into the next file.
 */
using System;
using System.IO;

namespace Rentania.XMLengine.Lib
{
	/// <summary>
	/// size-limited file stream that rolls over into numbered files
	/// </summary>
	internal class FileStreamer : Stream
	{
		protected string m_fileName = string.Empty;
		protected long m_maxFileLength = 0;
		protected int m_maxFileCount = 0;
		protected bool m_canSplitData = false;
		protected FileStream m_stream = null;

		public FileStreamer(string fileName, long maxFileLength, int maxFileCount, FileMode mode)
		{
			m_fileName = fileName;
			m_maxFileLength = maxFileLength;
			m_maxFileCount = maxFileCount;
			m_stream = new FileStream(fileName, mode, FileAccess.Write, FileShare.ReadWrite);
			m_stream.Seek(0, SeekOrigin.End);
		}
		/// <summary>
		/// whether a write that does not fit is cut between the current file and the next
		/// </summary>
		public bool CanSplitData
		{
			get
			{
				return m_canSplitData;
			}
			set
			{
				m_canSplitData = value;
			}
		}
		public override bool CanRead
		{
			get { return false; }
		}
		public override bool CanSeek
		{
			get { return false; }
		}
		public override bool CanWrite
		{
			get { return true; }
		}
		public override long Length
		{
			get { return m_stream.Length; }
		}
		public override long Position
		{
			get { return m_stream.Position; }
			set { throw new NotSupportedException(); }
		}
		public override void Write(byte[] buffer, int offset, int count)
		{
			while(count > 0)
			{
				long room = m_maxFileLength - m_stream.Length;
				if(count <= room)
				{
					m_stream.Write(buffer, offset, count);
					return;
				}
				if(m_canSplitData && room > 0)
				{
					m_stream.Write(buffer, offset, (int)room);
					offset += (int)room;
					count -= (int)room;
				}
				else if(!m_canSplitData && m_stream.Length == 0)
				{
					// a write larger than a whole file goes whole into the empty file
					m_stream.Write(buffer, offset, count);
					return;
				}
				rollOver();
			}
		}
		/// <summary>
		/// keep the full file as fileName.1, move the older ones up and drop the oldest
		/// </summary>
		protected void rollOver()
		{
			m_stream.Close();
			File.Delete(getFileName(m_maxFileCount - 1));
			for(int i = m_maxFileCount - 1; i > 0; i--)
			{
				if(File.Exists(getFileName(i - 1)))
				{
					File.Move(getFileName(i - 1), getFileName(i));
				}
			}
			m_stream = new FileStream(m_fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
		}
		protected string getFileName(int index)
		{
			return (index == 0) ? m_fileName : m_fileName + "." + index;
		}
		public override void Flush()
		{
			m_stream.Flush();
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				m_stream.Close();
			}
			base.Dispose(disposing);
		}
		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}
		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
