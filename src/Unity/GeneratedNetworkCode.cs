/*
 * Reads and writes PhysForceInfo over UNet as a Vector3 force followed by its flags as a packed
 * unsigned integer, so both methods must keep this field order.
 */
using System.Runtime.InteropServices;
using RoR2;
using UnityEngine.Networking;

namespace Unity
{
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	public class GeneratedNetworkCode
	{
		public static PhysForceInfo _ReadPhysForceInfo_None(NetworkReader reader)
		{
			return new PhysForceInfo
            {
                force = reader.ReadVector3(),
                _flags = ((int)reader.ReadPackedUInt32())
            };
		}

		public static void _WritePhysForceInfo_None(NetworkWriter writer, PhysForceInfo value)
		{
			writer.Write(value.force);
			writer.WritePackedUInt32((uint)value._flags);
		}
	}
}
