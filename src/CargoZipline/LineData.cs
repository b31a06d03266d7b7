using UnityEngine;

namespace CargoZipline
{
    // One strung line as the host hands it out: its id, the kit that strung it, the two stake feet
    // and the sag. Net writes it as Id, KitId, A, B, Sag: 40 bytes.
    internal struct LineData
    {
        public int Id;
        public ulong KitId;
        public Vector3 A, B;
        public float Sag;
    }
}
