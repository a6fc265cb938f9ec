namespace Library
{
    /// <summary>
    /// A rotation of angle degrees about the axis point, as RotateSpace hands it to glRotatef.
    /// </summary>
    public class Rotate3d
    {
        public float angle;
        public Vector3d point;
    }
}
