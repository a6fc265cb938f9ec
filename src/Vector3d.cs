/*
 * Holds a mutable 3D coordinate used as position, size, scale or rotation axis.
 */
namespace Library
{
    public class Vector3d
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3d(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
