using System;

namespace Common.Geometry
{
    /// <summary>
    /// A point (or vector) in three dimensions.
    /// </summary>
    public class Point3D
    {
        public float X, Y, Z;

        public Point3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Dot(Point3D p)
        {
            return X * p.X + Y * p.Y + Z * p.Z;
        }

        public float L2Norm
        {
            // Length is the square root of the dot product with itself.
            get { return (float)Math.Sqrt(Dot(this)); }
        }

        public Point3D Scale(float f)
        {
            return new Point3D(X * f, Y * f, Z * f);
        }

        /// <summary>
        /// The normal of the triangle a, b, c: (b - a) x (c - a), by the right-hand rule.
        /// </summary>
        public static Point3D Normal(Point3D a, Point3D b, Point3D c)
        {
            // Example: a=(0,0,0), b=(1,0,0), c=(0,1,0) gives (0,0,1). The result is not
            // normalized; its length is twice the triangle's area, and it is zero for collinear
            // points.
            float ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            float vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            return new Point3D(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
        }
    }
}
