/*
 * Frames a chunk in a binary stream as a two-byte code, a four-byte length and a body, where the
 * length counts all three parts. Writing puts down the code and a zero placeholder, lets a
 * subclass append its body, then seeks back to patch the length, so the stream must be seekable.
 * Reading expects the caller to have consumed the code already. It reads the length and, after the
 * body, seeks to the chunk's end, skipping whatever the body left unread.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters.Binary;


namespace LanlaNor.FileManager
{
    [System.Serializable ]
    public class ChunkUnit
    {
        /// <summary>
        /// Set just after the two-byte code, so the chunk ends at readerStartPos - 2 + chungLength.
        /// </summary>
        protected long readerStartPos;
        protected int chungLength;
        protected long writerStartPos;

        protected virtual ushort chunkCode
        {
            get { return 0; }
        }
        
        public virtual void Write ( System.IO.BinaryWriter writer )
        {
            this.WriteChunkHead (writer)  ;
            
            this.FinshChunkWriting (writer) ;
        }
        
        protected void WriteChunkHead ( System.IO.BinaryWriter writer )
        {
            writerStartPos = writer.BaseStream.Position;
            
            writer.Write (chunkCode);
            writer.Write (0);
        }
        
        protected void FinshChunkWriting ( BinaryWriter writer  )
        {
            long old_pos = writer.BaseStream.Position;
            
            // Example: a chunk started at 100 with a 10-byte body ends at 116, so length is 16,
            // code and length field included.
            int length = (int)(old_pos - this.writerStartPos);
            
            writer.BaseStream.Position = writerStartPos + 2;
            writer.Write (length);
            
            writer.BaseStream.Position = old_pos; 
        }
        
        
        public virtual void Read ( System.IO.Stream fs )
        {
            this.ReadChunkHead (fs) ;
            
            this.FinishChunkReading (fs) ;
        }
        
        protected void ReadChunkHead  ( System.IO.Stream fs   )
        {
            
            readerStartPos =fs.Position ;
            
            chungLength = FileUtil.ReadInt (fs) ;
            
            
        }
        
        
        protected void FinishChunkReading ( Stream fs )
        {
         
            // This throws only when the body read past the end.
            if ( fs.Position  > readerStartPos - 2 + chungLength )
                throw new Exception ();
            
            fs.Position = readerStartPos - 2  + chungLength;
        }
    }
}
