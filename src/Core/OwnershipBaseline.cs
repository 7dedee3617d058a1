/*
 * Sizing and ordering rules for ownership baseline replies. A reply costs 48 header bytes plus 26
 * per record and must fit a 16 KiB queue. For example, a full chunk of 256 records costs 6704
 * bytes. Replies and applies need matching data and a strictly higher owner value.
 */
namespace InstaPort.Core
{
    public static class OwnershipBaseline
    {
        public const int Chunk = 256, MaximumFlights = 2, MaximumQueued = 512;
        public const int ReplyHeaderBytes = 48, ReplyRecordBytes = 26, ReplyQueueCeiling = 16 * 1024;

        public static bool CanQueueReply(int queuedBytes, int count)
        {
            // Long arithmetic keeps the sum from overflowing.
            return queuedBytes >= 0 && count >= 0 && count <= Chunk
                && queuedBytes + (long)ReplyHeaderBytes + count * (long)ReplyRecordBytes <= ReplyQueueCeiling;
        }

        public static bool CanReply(uint serverData, ushort serverOwner, uint clientData, ushort clientOwner)
        {
            return serverData == clientData && serverOwner > clientOwner;
        }

        public static bool CanApply(bool identity, uint requestedData, uint currentData, ushort currentOwner,
            uint receivedData, ushort receivedOwner)
        {
            return identity && requestedData == receivedData && currentData == receivedData
                && receivedOwner > currentOwner;
        }
    }
}
