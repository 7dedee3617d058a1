using InstaPort.Core;

namespace InstaPort
{
    // One roster row: an object the joining player should see created near the login point.
    internal struct JoinRecord
    {
        internal ZDOID Id;
        internal int Prefab;
        /// <summary>
        /// The data revision when the row was built; the receiver treats a created copy as current
        /// only if Covers accepts its revision.
        /// </summary>
        internal uint Revision;
        internal JoinKind Kind;
        internal float Distance;

        internal JoinRecord(ZDO zdo, JoinKind kind, float distance)
        {
            Id = zdo.m_uid; Prefab = zdo.GetPrefab(); Revision = zdo.DataRevision; Kind = kind; Distance = distance;
        }
    }
}
