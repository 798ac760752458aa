/*
 * Writes a server catalog as bytes: a fixed-size header, then each server's info record and access
 * lists, with each list prefixed by its count. The header id chooses the layout. Save runs
 * Serialize and writes the whole array to the file in one call, creating or overwriting it.
 */
using System;
using System.IO;
using norvitia.mt5.Struct;

namespace norvitia.mt5
{
    /// <summary>Serialize and write a server catalog to a <c>.dat</c> file.</summary>
    public class ServersDatSaver
    {
        /// <summary>Serialize <paramref name="servers"/> with <paramref name="header"/> and write it to <paramref name="fileName"/>.</summary>
        public void Save(string fileName, Server[] servers, DatHeader header)
        {
            byte[] data = Serialize(servers, header);
            File.WriteAllBytes(fileName, data);
        }

        /// <summary>Serialize the header followed by every server as a fixed-layout blob.</summary>
        internal byte[] Serialize(Server[] servers, DatHeader header)
        {
            OutBuf buf = new OutBuf();
            buf.Add(DatBlock.FromStruct<DatHeader>(header, DatHeader.Size));
            foreach (Server server in servers)
            {
                // The id is checked per server, so an empty servers array serializes to the header
                // alone for any id without throwing.
                if (header.Id == 505u || header.Id == 506u)
                {
                    // Ids 505 and 506 use the extended info record and add a second list of
                    // extended accesses after the plain accesses.
                    buf.Add(DatBlock.FromRecord<ServerInfoEx>(server.ServerInfoEx, ServerInfoEx.Size));
                    buf.Add(server.Accesses.Length);
                    foreach (Access access in server.Accesses)
                    {
                        buf.Add(DatBlock.FromRecord<AccessRec>(access.AccessRec, AccessRec.Size));
                        AddArray<AddressRec>(buf, access.Addresses, AddressRec.Size);
                    }
                    buf.Add(server.AccessesEx.Length);
                    foreach (AccessEx accessEx in server.AccessesEx)
                    {
                        buf.Add(DatBlock.FromRecord<AccessRecEx>(accessEx.AccessRec, AccessRecEx.Size));
                        AddArray<AddressRecEx>(buf, accessEx.Addresses, AddressRecEx.Size);
                    }
                }
                else if (header.Id == 503u || header.Id == 504u)
                {
                    // Ids 503 and 504 write the plain info record and the plain access list only;
                    // AccessesEx is not written.
                    buf.Add(DatBlock.FromRecord<ServerInfo>(server.ServerInfo, ServerInfo.Size));
                    buf.Add(server.Accesses.Length);
                    foreach (Access access in server.Accesses)
                    {
                        buf.Add(DatBlock.FromRecord<AccessRec>(access.AccessRec, AccessRec.Size));
                        AddArray<AddressRec>(buf, access.Addresses, AddressRec.Size);
                    }
                }
                else
                {
                    throw new NotImplementedException(my.fdu(45876) + header.Id.ToString(my.fdu(48023)));
                }
            }
            return buf.ToArray();
        }

        /// <summary>Write a count followed by each entry at a fixed stride.</summary>
        private void AddArray<T>(OutBuf buf, T[] items, int size) where T : DatRecord, new()
        {
            // The count goes before the entries so a reader knows how many fixed-size records
            // follow. An empty array writes just the count.
            buf.Add(items.Length);
            foreach (T item in items)
            {
                buf.Add(DatBlock.FromRecord<T>(item, size));
            }
        }
    }
}
