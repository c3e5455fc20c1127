/*
 * Reads and writes the fields of the chunk files one value at a time, with each reader pulling an
 * exact byte count through ReadExactly. Each Write helper pairs with a Read helper, and the reads
 * must run in the order the writes did, since nothing in the stream marks where one field ends.
 * ReferenceMatrix and ReferenceVector3 are serializable float holders for values that may be
 * absent.
 */
using System;
using System.IO;

namespace LanlaNor.FileManager
{
    /// <summary>
    /// Little-endian readers for the chunk files, and the writers for the fields a BinaryWriter
    /// cannot write alone. A string, byte array, matrix or vector may be null: an int length
    /// (-1 for null) or a bool presence flag goes before it.
    /// </summary>
    public class FileUtil
    {
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops; a return of 0 means the
        /// stream has ended and throws EndOfStreamException instead of handing back a part-filled
        /// buffer. A count of 0 returns an empty array without reading.
        /// </summary>
        private static byte[] ReadExactly(Stream fs, int count)
        {
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = fs.Read(buf, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buf;
        }

        public static int ReadInt(Stream fs)
        {
            return BitConverter.ToInt32(ReadExactly(fs, 4), 0);
        }

        public static ushort ReadUShort(Stream fs)
        {
            return BitConverter.ToUInt16(ReadExactly(fs, 2), 0);
        }

        public static float ReadFloat(Stream fs)
        {
            return BitConverter.ToSingle(ReadExactly(fs, 4), 0);
        }

        public static bool ReadBoolean(Stream fs)
        {
            // Any nonzero byte reads as true; BinaryWriter writes a bool as one byte, 1 or 0.
            return ReadExactly(fs, 1)[0] != 0;
        }

        public static void WriteBytes(byte[] value, BinaryWriter writer)
        {
            // Length -1 marks null; an empty array writes length 0 and reads back as empty, not
            // null.
            if (value == null)
            {
                writer.Write(-1);
                return;
            }
            writer.Write(value.Length);
            writer.Write(value);
        }

        public static byte[] ReadBytes(Stream fs)
        {
            int length = ReadInt(fs);
            // Any negative length is read as null.
            return length < 0 ? null : ReadExactly(fs, length);
        }

        public static void WriteString(string value, BinaryWriter writer)
        {
            // The length written counts UTF-8 bytes, not characters: "é" is stored as length 2
            // followed by two bytes.
            WriteBytes(value == null ? null : System.Text.Encoding.UTF8.GetBytes(value), writer);
        }

        public static string ReadString(Stream fs)
        {
            byte[] bytes = ReadBytes(fs);
            return bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static void WriteReferenceMatrix(ReferenceMatrix value, BinaryWriter writer)
        {
            // A present matrix takes 65 bytes: the flag, then 16 floats row by row; null takes
            // only the flag byte.
            writer.Write(value != null);
            if (value == null)
                return;
            foreach (float f in new float[] { value.M11, value.M12, value.M13, value.M14, value.M21, value.M22, value.M23, value.M24,
                value.M31, value.M32, value.M33, value.M34, value.M41, value.M42, value.M43, value.M44 })
                writer.Write(f);
        }

        public static ReferenceMatrix ReadReferenceMatrix(Stream fs)
        {
            if (!ReadBoolean(fs))
                return null;
            ReferenceMatrix m = new ReferenceMatrix();
            m.M11 = ReadFloat(fs); m.M12 = ReadFloat(fs); m.M13 = ReadFloat(fs); m.M14 = ReadFloat(fs);
            m.M21 = ReadFloat(fs); m.M22 = ReadFloat(fs); m.M23 = ReadFloat(fs); m.M24 = ReadFloat(fs);
            m.M31 = ReadFloat(fs); m.M32 = ReadFloat(fs); m.M33 = ReadFloat(fs); m.M34 = ReadFloat(fs);
            m.M41 = ReadFloat(fs); m.M42 = ReadFloat(fs); m.M43 = ReadFloat(fs); m.M44 = ReadFloat(fs);
            return m;
        }

        public static void WriteReferenceVector3(ReferenceVector3 value, BinaryWriter writer)
        {
            // A present vector takes 13 bytes: the flag, then X, Y and Z.
            writer.Write(value != null);
            if (value == null)
                return;
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }

        public static ReferenceVector3 ReadReferenceVecto3(Stream fs)
        {
            if (!ReadBoolean(fs))
                return null;
            // C# evaluates arguments left to right, so X, Y and Z are read in the order they were
            // written.
            return new ReferenceVector3(ReadFloat(fs), ReadFloat(fs), ReadFloat(fs));
        }
    }

    [Serializable]
    public class ReferenceMatrix
    {
        public float M11;
        public float M12;
        public float M13;
        public float M14;

        public float M21;
        public float M22;
        public float M23;
        public float M24;

        public float M31;
        public float M32;
        public float M33;
        public float M34;

        public float M41;
        public float M42;
        public float M43;
        public float M44;
    }

    [Serializable]
    public class ReferenceVector3
    {
        public float X;
        public float Y;
        public float Z;

        public ReferenceVector3(float X, float Y, float Z)
        {
            this.X = X;
            this.Y = Y;
            this.Z = Z;
        }
    }
}
