/*
 * Stores an action as a set of typed tables and moves it to and from a file as one chunk with code
 * 0x4010. WriteToFile wraps a file in a UTF-16 BinaryWriter. Write then emits the chunk head, a
 * marker, an int and each non-null table in a fixed order before patching the length. ReadFromFile
 * hands the stream to Read, which checks the outer code and skips the marker and int. It then
 * loops, reading a ushort tag and dispatching to the matching table's Read until the chunk's end,
 * so nested entries may come in any order and fill the existing table objects in place.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters.Binary;

using LanlaNor.FileManager ;


namespace LanlaNor.FileManagerTwoPointOne
{
    [System.Serializable ]
    public class ActionDataSet : ChunkUnit 
    {
        /// <summary>
        /// Every table starts non-null so Read can call into it without checks. Write still skips
        /// any field set to null, leaving that table out of the file, so a later Read leaves its
        /// table as freshly constructed.
        /// </summary>
        public ActionDataSetMiscInfo  miscInfo = new ActionDataSetMiscInfo ();
        public MainTextureAnimationTable  mainTextureAnimationTable = new MainTextureAnimationTable ();

        public SubTextureAnimationTable subTextureAnimationTable = new SubTextureAnimationTable ();
        
        public SoundTimeMarkTable soundTimeMarkTable = new SoundTimeMarkTable ();
        public SoundEffectTable soundEffectTable = new SoundEffectTable ();
	
	
        public FrameScaleTable  frameScaleTable = new FrameScaleTable ();

        public EmbededFrameTable embededFrameTable = new EmbededFrameTable ();
        
        public FreeFallGroupTable freeFallGroupTable = new FreeFallGroupTable () ;
	
        public ActionStepTable actionStepTable = new ActionStepTable () ;
	
        public AttachFrameCombineMatrixTable attachFrameCombineMatrixTable = new AttachFrameCombineMatrixTable () ;
        public PinFrameStepTable pinFrameStepTable = new PinFrameStepTable () ;
	
	
        public FrameActionTable frameActionTable = new FrameActionTable () ;
	
        public FrameStepTable frameStepTable = new FrameStepTable() ;
	
	public GlowStepTable glowStepTable = new GlowStepTable() ;
        
        
        
        
        
        
        
        /// <summary>
        /// Read rejects a stream whose first two bytes differ from this. The nested main-texture
        /// table uses the same value inside the loop, which stays unambiguous because the outer
        /// code is consumed before the loop starts.
        /// </summary>
        protected override ushort chunkCode
        {
            get { return 0x4010; }
        }

        

        
        /// <summary>
        /// Read reads a ushort tag before dispatching to a table, so each table's Write has to
        /// begin its output with the tag Read maps to that table.
        /// </summary>
        public override void Write ( BinaryWriter writer )
        {
            this.WriteChunkHead (writer) ;
       
            
            // The writer is built with UnicodeEncoding, so these four chars take 8 bytes. Read
            // takes those 8 bytes as the marker and then reads the next 4 as the int.
            writer.Write (new char [] {'V','O','I','D'});
            writer.Write ((Int32)(2));
            //miscInfo
            miscInfo.Write (writer);

            //mainTexture
            if ( this.mainTextureAnimationTable != null )
                this.mainTextureAnimationTable.Write (writer);


            //subTexture
            if ( this.subTextureAnimationTable != null )
                this.subTextureAnimationTable.Write (writer);

            
            //SoundTimeMarkTable
            if ( this.soundTimeMarkTable != null )
            soundTimeMarkTable.Write (writer);

            
            //SoundEffectTable
            if ( this.soundEffectTable != null )
            soundEffectTable.Write (writer);
	
	
            //Frame Scale table
            if ( this.frameScaleTable != null )
            frameScaleTable.Write (writer);

            
            //embededFrameTable
            if ( this.embededFrameTable != null )
            embededFrameTable.Write (writer);
            
            //freeFallGroup
            if ( this.freeFallGroupTable != null )
            freeFallGroupTable.Write (writer);
            
            //actionStepTable
            if ( this.actionStepTable != null )
            actionStepTable.Write (writer);
            
            
            //attach frame from combine matrix matrix list table
            if ( this.attachFrameCombineMatrixTable != null)
            attachFrameCombineMatrixTable.Write (writer);
            
            //pin frame from step
            if ( this.pinFrameStepTable != null )
            pinFrameStepTable.Write (writer);
            
            //frame action
            if ( this.frameActionTable != null)
            frameActionTable.Write (writer);
            
            //step table
            if ( this.frameStepTable != null )
             frameStepTable.Write (writer);
            
            
             if ( this.glowStepTable != null )
             glowStepTable.Write (writer);
                
            

            // The length field has held the zero placeholder since WriteChunkHead; only now, with
            // every table written, is the full size known.
            this.FinshChunkWriting (writer);
        }
        
        
        


        
        /// <summary>
        /// Unlike ChunkUnit.Read, this consumes the two-byte code itself before ReadChunkHead, so
        /// readerStartPos lands after the code as the base's end arithmetic requires.
        /// </summary>
        public override void Read ( Stream  fs )
        {
            
            ushort tag =  FileUtil.ReadUShort (fs);
            
            // A mismatch throws before the length is read, leaving the stream two bytes further
            // on.
            if ( tag!= chunkCode)
                throw new Exception ();
            
            this.ReadChunkHead (fs);
            
            
          
            
            
            byte [] buf = new byte [8] ;
            
            fs.Read (buf, 0, 8);
            
            
            // Each pair of bytes becomes one UTF-16 char. actionSeq is built from them but not used.
            char v1 = BitConverter.ToChar (buf, 0);
            char v2 = BitConverter.ToChar (buf, 2);
            char v3 = BitConverter.ToChar (buf, 4);
            char v4 = BitConverter.ToChar (buf, 6);
            
            int seq = (int) FileUtil.ReadInt (fs);
            
            string actionSeq = string.Empty;
            
            actionSeq += v1;
            actionSeq += v2;
            actionSeq += v3;
            actionSeq += v4;
            
            
            // The do-while reads at least one tag even if the chunk has no body. Each pass relies
            // on the table's Read leaving the stream at the next tag. Example: with readerStartPos
            // 102 and chungLength 16, the loop stops once the position reaches 116.
            do 
            {
                tag =   FileUtil.ReadUShort (fs) ;
                
                switch ((ushort)tag)
                {
                    case (ushort) 0x40F0:
                        
                        this.miscInfo.Read (fs);
                        break;
                        
                        
                    case (ushort) 0x4010:
                        this.mainTextureAnimationTable.Read (fs);
                        break;
                    
                        
                    case (ushort) 0x4020:
                        this.subTextureAnimationTable.Read (fs);
                        break;


                    case (ushort) 0x4030:
                        this.soundTimeMarkTable.Read (fs);
                        break;
                    
                    case (ushort) 0x4040:
                        
                        //soundEffect table
                        this.soundEffectTable.Read (fs);
                        break;
                    
                    case (ushort) 0x4050:
                        
                        //frameScale table
                        this.frameScaleTable.Read (fs);
                        break;
                    
                    case (ushort) 0x4060:
                        //embededFrameTable read;
                        this.embededFrameTable.Read (fs);
                        break;
                    
                    case (ushort) 0x4070:
                        
                        //freeFallGroupTable
                        this.freeFallGroupTable.Read (fs);
                        break;
                        
                    case (ushort) 0x4080:
                        
                        //action Step Table
                        this.actionStepTable.Read (fs);
                        
                        break;
                        
                    case (ushort) 0x4090:
                        
                        //attach Frame Combine Matrix Table
                        this.attachFrameCombineMatrixTable.Read (fs);
                        break;

                    case (ushort) 0x40A0:
                        
                        this.pinFrameStepTable.Read (fs);
                        break;

                    case (ushort) 0x40B0 :
                        
                        this.frameActionTable.Read (fs);
                        break;
                        
                    case (ushort) 0x40C0:
                        
                        //step table
                        this.frameStepTable.Read (fs);
                        break;
                        
                    case (ushort) 0x40D0:
                        
                        //glow step table
                        this.glowStepTable.Read (fs);
                        break;
                        
                    // An unknown tag consumes only its two bytes, so the next pass reads the
                    // following two bytes as a tag rather than skipping the unknown entry's body.
                    default:
                        break;
                        
                }
            
                
                
            } while (fs.Position < readerStartPos - 2 + this.chungLength);
            
            
            // Throws if the last nested read ran past the chunk's end; otherwise moves exactly to
            // that end.
            this.FinishChunkReading (fs);
            
        }
        
        /// <summary>
        /// Parses the whole file from byte 0 as a single ActionDataSet chunk, so a file whose first
        /// two bytes are not 0x4010 ends in the Exception from Read.
        /// </summary>
        public void ReadFromFile ( string path )
        {
            FileStream fs = new FileStream ( path , FileMode.Open , FileAccess.Read  );
            fs.Position = 0;
            
            this.Read (fs);
        
            fs.Close ();
        }
        
        
        
        
        /// <summary>
        /// FileMode.Create replaces any existing file. The length patch in FinshChunkWriting needs
        /// a seekable stream, which this FileStream provides.
        /// </summary>
        public void WriteToFile ( string path )
        {
            FileStream fs = new FileStream ( path, FileMode.Create, FileAccess.Write  );
            fs.Position = 0;
            
            // UnicodeEncoding makes char writes UTF-16, which gives the marker the 8-byte size
            // that Read depends on.
            BinaryWriter writer = new BinaryWriter ( fs , new UnicodeEncoding()  );
            
            this.Write (writer);
            
            writer.Close (); 
            
            fs.Close ();
        
        }
    }
}
