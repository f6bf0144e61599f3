/*
 * Holds one fixed-layout record: a member token, a uint returned by TypeHash, an object id
 * returned by Flags, and five int counters. It can be read from two sources and written back with
 * BinaryWriter in the same field order both readers use, with the object id included.
 */
using System.IO;

namespace Metadata
{
    internal struct FileHeaderRecord
    {
        MemberToken m_refKey;
        uint m_timestamp;

        uint m_objectId;

        int m_allocationCount;
        int m_deallocationCount;
        int m_gen0ReclaimCount;
        int m_gen1ReclaimCount;
        int m_gen2ReclaimCount;

        internal FileHeaderRecord(StreamReader reader, ReportContext originThread)
        {
            m_refKey = new MemberToken(reader.q());
            // Only this path passes the timestamp through originThread.W before storing it; the
            // ReportReader path keeps the value as read.
            m_timestamp = originThread.W(reader.q());
            m_objectId = reader.q();

            m_allocationCount = reader.R();
            m_deallocationCount = reader.R();
            m_gen0ReclaimCount = reader.R();
            m_gen1ReclaimCount = reader.R();
            m_gen2ReclaimCount = reader.R();
        }

        internal FileHeaderRecord(ReportReader reader, int version)
        {
            m_refKey = new MemberToken(reader.B());
            m_timestamp = reader.B();

            // Object ids are read only from version 800 on. For example, version 799 reads no id
            // and stores 0, so the next value read becomes the allocation count.
            if (version >= 800)
                m_objectId = reader.B();
            else
                m_objectId = 0;

            m_allocationCount = reader.J();
            m_deallocationCount = reader.J();
            m_gen0ReclaimCount = reader.J();
            m_gen1ReclaimCount = reader.J();
            m_gen2ReclaimCount = reader.J();
        }

        internal void Write(BinaryWriter writer)
        {
            // The object id is always written, so the output carries it even for a record read
            // from a pre-800 source, where it is 0.
            writer.Write(m_refKey.GetValue());
            writer.Write(m_timestamp);
            writer.Write(m_objectId);

            writer.Write(m_allocationCount);
            writer.Write(m_deallocationCount);
            writer.Write(m_gen0ReclaimCount);
            writer.Write(m_gen1ReclaimCount);
            writer.Write(m_gen2ReclaimCount);
        }

        internal MemberToken TypeKey()
        {
            return m_refKey;
        }

        internal uint TypeHash()
        {
            return m_timestamp;
        }

        internal uint Flags()
        {
            return m_objectId;
        }

        internal int AllocationCount()
        {
            return m_allocationCount;
        }

        /// <summary>
        /// Returns m_deallocationCount, the second of the five counters read.
        /// </summary>
        internal int SizeBytes()
        {
            return m_deallocationCount;
        }

        internal int Gen0Count()
        {
            return m_gen0ReclaimCount;
        }

        internal int Gen1Count()
        {
            return m_gen1ReclaimCount;
        }

        internal int Gen2Count()
        {
            return m_gen2ReclaimCount;
        }
    }
}
