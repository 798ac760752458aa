/*
 * Builds the bytes of a file of server records. Records and plain structs are each turned by
 * DatBlock into a zero-filled block of their fixed Size, and the blocks are appended in order to
 * an OutBuf, whose ToArray gives the file. A text record writes its one string as UTF-16 and is
 * cut so that the block ends in at least one zero character. Server, Access and AccessEx have no
 * code of their own; they only group the records that belong together.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace norvitia.mt5.Struct
{
    /// <summary>Collects the bytes of a file in order.</summary>
    public class OutBuf
    {
        private readonly MemoryStream data = new MemoryStream();

        public void Add(byte[] bytes) => data.Write(bytes, 0, bytes.Length);

        /// <summary>Four bytes, little-endian.</summary>
        public void Add(int value)
        {
            byte[] bytes = new byte[4];
            // The value is written low byte first, whatever the machine's own byte order.
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            Add(bytes);
        }

        public byte[] ToArray() => data.ToArray();
    }

    /// <summary>A record that writes its one text as UTF-16, cut to leave a closing zero.</summary>
    public abstract class DatRecord
    {
        internal abstract string Text { get; }

        internal void Write(byte[] record)
        {
            string text = Text ?? "";
            // Half the block's length is its room in characters, minus one for the closing zero.
            // For example, a 64-byte AccessRec holds 31 characters, so a 40-character name is cut
            // to 31 and the last two bytes stay zero. A null text writes nothing.
            Encoding.Unicode.GetBytes(text, 0, Math.Min(text.Length, record.Length / 2 - 1), record, 0);
        }
    }

    internal static class DatBlock
    {
        /// <summary>The bytes of a plain struct, in a block of size bytes.</summary>
        internal static byte[] FromStruct<T>(T value, int size) where T : struct
        {
            byte[] block = new byte[size];
            // The block must be at least as large as T or Write throws; any bytes past the struct
            // stay zero.
            MemoryMarshal.Write(block, in value);
            return block;
        }

        /// <summary>A record written into a block of size bytes.</summary>
        internal static byte[] FromRecord<T>(T record, int size) where T : DatRecord
        {
            byte[] block = new byte[size];
            record.Write(block);
            return block;
        }
    }

    /// <summary>Starts the file; its Id selects the layout of the servers that follow.</summary>
    public struct DatHeader
    {
        public const int Size = 4;
        public uint Id;
    }

    public class Server
    {
        public ServerInfoEx ServerInfoEx;
        public ServerInfo ServerInfo;
        public Access[] Accesses;
        public AccessEx[] AccessesEx;
    }

    public class Access
    {
        public AccessRec AccessRec;
        public AddressRec[] Addresses;
    }

    public class AccessEx
    {
        public AccessRecEx AccessRec;
        public AddressRecEx[] Addresses;
    }

    public class ServerInfo : DatRecord
    {
        public const int Size = 128;
        public string ServerName;
        internal override string Text => ServerName;
    }

    public class ServerInfoEx : DatRecord
    {
        /// <summary>
        /// Twice ServerInfo's size, so a name of up to 127 characters fits instead of 63.
        /// </summary>
        public const int Size = 256;
        public string ServerName;
        internal override string Text => ServerName;
    }

    public class AccessRec : DatRecord
    {
        public const int Size = 64;
        public string Name;
        internal override string Text => Name;
    }

    public class AccessRecEx : DatRecord
    {
        public const int Size = 128;
        public string Name;
        internal override string Text => Name;
    }

    public class AddressRec : DatRecord
    {
        public const int Size = 64;
        public string Address;
        internal override string Text => Address;
    }

    public class AddressRecEx : DatRecord
    {
        public const int Size = 128;
        public string Address;
        internal override string Text => Address;
    }
}
