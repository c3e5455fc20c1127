/*
 * Stores a ModelInfo as a chunk whose body is one bool telling whether modelMiscInfo was set; Read
 * expects the ushort chunk code 0x4100 ahead of the chunk head.
 */
using System;
using System.IO;

namespace LanlaNor.FileManagerTwoPointOne
{
    /// <summary>
    /// The model information a CharacterSourceFile keeps as bytes (modelInfoFile), written and
    /// read as a chunk.
    /// </summary>
    [Serializable]
    public class ModelInfo : LanlaNor.FileManager.ChunkUnit
    {
        protected override ushort chunkCode
        {
            get { return 0x4100; }
        }

        public ModelMiscInfo modelMiscInfo;

        public override void Write(BinaryWriter writer)
        {
            WriteChunkHead(writer);
            writer.Write(modelMiscInfo != null);
            FinshChunkWriting(writer);
        }

        public override void Read(Stream fs)
        {
            if (LanlaNor.FileManager.FileUtil.ReadUShort(fs) != chunkCode)
                throw new Exception();
            ReadChunkHead(fs);
            // Only a false flag changes the field; ModelMiscInfo has no fields, so nothing more is
            // stored.
            if (!LanlaNor.FileManager.FileUtil.ReadBoolean(fs))
                modelMiscInfo = null;
            FinishChunkReading(fs);
        }
    }

    [Serializable]
    public class ModelMiscInfo
    {
    }
}
