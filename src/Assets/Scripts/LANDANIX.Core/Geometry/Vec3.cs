/*
 * Immutable 3D vector in doubles with component-wise operators and dot and cross products.
 * Normalized divides by the length taken from Dot, so a zero vector gives NaN components.
 */
using System;

namespace LANDANIX.Core.Geometry
{
    /// <summary>Vecteur 3D immuable en doubles.</summary>
    public readonly struct Vec3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>Meme direction, longueur 1.</summary>
        public Vec3 Normalized { get { return this / Math.Sqrt(Dot(this, this)); } }

        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator *(Vec3 v, double s) { return new Vec3(v.X * s, v.Y * s, v.Z * s); }
        public static Vec3 operator /(Vec3 v, double s) { return new Vec3(v.X / s, v.Y / s, v.Z / s); }

        public static double Dot(Vec3 a, Vec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        /// <summary>
        /// Right-handed cross product: Cross((1,0,0), (0,1,0)) gives (0, 0, 1).
        /// </summary>
        public static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
    }
}
