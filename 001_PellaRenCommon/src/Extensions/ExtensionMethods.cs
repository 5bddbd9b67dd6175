using PellaRen.Common.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using SMR.CV;
using Point3D = SMR.CV.Point3D;

namespace PellaRen.Common.Extensions
{
    public static class ExtensionMethods
    {
        #region Matrix4x4 Extension Methods


        /// <summary>
        /// Gets the Euler angles. WARNING: this has not been verified to work correctly
        /// </summary>
        /// <returns>The Euler angles.</returns>
        /// <param name="matrix">Matrix.</param>
        /// <param name="angleConvention">Angle convention.</param>
        public static Point3D GetEulerAngles(this Matrix4x4 matrix, AngleConvention angleConvention = AngleConvention.RollYawPitch)
        {
            // The result holds two atan2 angles and one asin angle, all in radians.
            switch (angleConvention)
            {
                // cases indicate their results/names based on Tait Bryan angle convention.
                case AngleConvention.YawPitchRoll:
                    return ComputeAngles(matrix.M23, matrix.M22, -matrix.M21, matrix.M31, matrix.M11);
                case AngleConvention.RollYawPitch:
                    //  [ cc3-s2s3s1, -s3c2, cs2s3+s1c3 ]
                    //  [ s1c3e+cs2, c2c3, s1s3-cc3s2 ]
                    //  [ -s3c2, s2, cc2 ]
                    return ComputeAngles(-matrix.M32, matrix.M33, matrix.M31, -matrix.M21, matrix.M11);
                case AngleConvention.PitchYawRoll:
                    //  [ c2c3, s1s2c3-cs3, cs2c3+s1s3 ]
                    //  [ c2s3, s1s2s3+cc3, cs2s3-s1c3 ]
                    //  [ -s2, s1c2, cc2 ]
                    return ComputeAngles(-matrix.M32, matrix.M31, matrix.M33, matrix.M12, matrix.M22);
                case AngleConvention.RollPitchYaw:
                    //  [ c2c3, s2c3(c1+s1), s2c3s1-c1s3 ]
                    //  [ -s3c2, cc3-s1s2s3, s1c3+cs2s3 ]
                    //  [ s2, -s1c2, c1c2 ]
                    return ComputeAngles(matrix.M12, -matrix.M13, matrix.M11, -matrix.M32, matrix.M22);
                case AngleConvention.YawRollPitch:
                    //  [ c2c3-s1s2s3, -cs2, c2s3+cs1s2 ]
                    //  [ c3s2+c2s1s3, cc2, s2s3-cc3s1 ]
                    //  [ -cs3, s1, cc1 ]
                    return ComputeAngles(-matrix.M13, matrix.M12, matrix.M11, matrix.M23, matrix.M33);
                case AngleConvention.PitchRollYaw:
                    //  [ c2c3-s1s2s3, -cs3, s2c3+c2s1s3 ]
                    //  [ c2s1s3+s2c3, cc3, s2s3-c2c3s1 ]
                    //  [ -cs3, s1, cc1 ]
                    return ComputeAngles(matrix.M23, -matrix.M21, matrix.M22, -matrix.M13, matrix.M33);
                case AngleConvention.XYZ:
                    //  [ c2c3, cs3+s1c3, s1s3-cc3s2 ]
                    //  [ -c2s3, cc3-s1s2s3, s1c3+cs2s3 ]
                    //  [ s2, -s1c2, c1c2 ]
                    return ComputeAngles(matrix.M11, matrix.M12, -matrix.M13, matrix.M21, matrix.M31);
                case AngleConvention.XZY:
                    //  [ c2c3, c1s3+cs2c3, s1s3-c1c3s2 ]
                    //  [ -s3, c1c3, s1c3 ]
                    //  [ c3s2, c1-s1s2s3, cc2 ]
                    return ComputeAngles(matrix.M11, matrix.M13, matrix.M12, matrix.M31, -matrix.M21);
                case AngleConvention.YXZ:
                    //  [ c1c3-s2s1s3, -c2s3, c3s1+cs2s3 ]
                    //  [ cs3+s2c1s3, c2c3, s1s3-cc1s2 ]
                    //  [ -cc2, s2, c1c2 ]
                    return ComputeAngles(matrix.M22, matrix.M21, matrix.M23, matrix.M12, -matrix.M32);
                case AngleConvention.YZX:
                    return ComputeAngles(matrix.M22, matrix.M23, -matrix.M21, matrix.M32, matrix.M12);
                case AngleConvention.ZXY:
                    return ComputeAngles(matrix.M33, matrix.M31, -matrix.M32, matrix.M13, matrix.M23);
                case AngleConvention.ZYX:
                    return ComputeAngles(matrix.M33, matrix.M32, matrix.M31, matrix.M23, -matrix.M13);
                default:
                    // Unlisted conventions use the same formula as YawPitchRoll, with the signs of
                    // both terms of the first angle flipped.
                    return ComputeAngles(-matrix.M23, matrix.M33, matrix.M13, -matrix.M12, matrix.M11);
            }
        }

        /// <summary>
        /// X = atan2(x0, x1), Y = asin(y0) and Z = atan2(z0, z1). NaN inputs give
        /// NaN results.
        /// </summary>
        private static Point3D ComputeAngles(double x0, double x1, double y0, double z0, double z1)
        {
            double xx = double.IsNaN(x0) || double.IsNaN(x1) ? double.NaN : Math.Atan2(x0, x1);
            double yy = double.IsNaN(y0) ? double.NaN : Math.Asin(Math.Max(-1.0, Math.Min(1.0, y0)));
            double zz = double.IsNaN(z0) || double.IsNaN(z1) ? double.NaN : Math.Atan2(z0, z1);

            return new Point3D(xx, yy, zz);
        }

        public static Point3D GetOrigin(this Matrix4x4 matrix)
        {
            Vector3 translation = matrix.Translation;
            return new Point3D(translation.X, translation.Y, translation.Z);
        }

        /// <summary>
        /// Only the translation rows are compared; the rotation is ignored.
        /// </summary>
        public static Point3D DistanceVector(this Matrix4x4 from, Matrix4x4 to)
        {
            return CalculateDistance(from, to);
        }

        public static double DistanceEuclidian(this Matrix4x4 from, Matrix4x4 to)
        {
            Point3D distance = CalculateDistance(from, to);
            return Math.Sqrt(distance.X * distance.X + distance.Y * distance.Y + distance.Z * distance.Z);
        }

        private static Point3D CalculateDistance(Matrix4x4 from, Matrix4x4 to)
        {
            Vector3 fromTranslation = from.Translation;
            Vector3 toTranslation = to.Translation;
            return new Point3D()
            {
                X = toTranslation.X - fromTranslation.X,
                Y = toTranslation.Y - fromTranslation.Y,
                Z = toTranslation.Z - fromTranslation.Z
            };
        }

        /// <summary>
        /// Finds the transformation.
        /// </summary>
        /// <returns>The transformation.</returns>
        /// <param name="matrix">Matrix.</param>
        /// <param name="target">The target.</param>
        /// <param name="nominal">The nominal.</param>
        /// <param name="error">Error.</param>
        public static Matrix4x4 FindTransformation(this Matrix4x4 matrix, PointCollection target, PointCollection nominal, out double error)
        {
            // 1)
            error = 0.0;

            Point3D nominalMean;
            nominalMean = new Point3D(0, 0, 0);

            Point3D targetMean;
            targetMean = new Point3D(0, 0, 0);

            // With either list empty, numPoints is 0 and the means become NaN, so the result is a
            // NaN matrix.
            int numPoints = Math.Min(target.Count, nominal.Count);

            /*
             * The nominal and target coordinates are averaged in order to get a mean.
             * The means are used as a way to reduce the correlation of the two point collections.
             */
            for (int i = 0; i < numPoints; i++)
            {
                nominalMean.X += nominal[i].X;
                nominalMean.Y += nominal[i].Y;
                nominalMean.Z += nominal[i].Z;
                targetMean.X += target[i].X;
                targetMean.Y += target[i].Y;
                targetMean.Z += target[i].Z;
            }

            nominalMean.X = nominalMean.X / numPoints;
            nominalMean.Y = nominalMean.Y / numPoints;
            nominalMean.Z = nominalMean.Z / numPoints;
            targetMean.X = targetMean.X / numPoints;
            targetMean.Y = targetMean.Y / numPoints;
            targetMean.Z = targetMean.Z / numPoints;


            // 2)
            Matrix<double> matrixD = Matrix<double>.Build.Dense(3, 3, 0);

            /*
             * Calculation of the covariance matrix.
             */
            for (int i = 0; i < numPoints; ++i)
            {
                // An outer product of the centred target column and the centred nominal row,
                // summed into D = Σ tᵢ nᵢᵀ.
                var nominalCoords = Matrix<double>.Build.DenseOfArray(new double[,] { { nominal[i].X - nominalMean.X, nominal[i].Y - nominalMean.Y, nominal[i].Z - nominalMean.Z } });
                var targetCoords = Matrix<double>.Build.DenseOfArray(new double[,] { { target[i].X - targetMean.X }, { target[i].Y - targetMean.Y }, { target[i].Z - targetMean.Z } });
                var tempMatrix = targetCoords.Multiply(nominalCoords);
                matrixD = matrixD.Add(tempMatrix);
            }

            Svd<double> svd;
            try
            {
                svd = matrixD.Svd(true);
            }
            catch // This should get thrown by LAPACK in certain cases, but MathNet.Numerics does not catch it!
            {
                error = double.MaxValue;
                return matrix;
            }
            Matrix<double> v = svd.VT.Transpose();

            // The second column is negated in both U and V. The two sign changes cancel in U·Vᵀ,
            // so the rotation itself is unchanged.
            v[0, 1] *= -1;
            v[1, 1] *= -1;
            v[2, 1] *= -1;

            svd.U[0, 1] *= -1;
            svd.U[1, 1] *= -1;
            svd.U[2, 1] *= -1;

            // 1.490116E-08 for Single, 2.220446E-16 for Double
            double epsilon = svd.S.Maximum() * (2.2 * Math.Pow(10, -16));

            // The third singular value is near zero (coplanar points) or D has a negative
            // determinant. The last column is then flipped in any factor with a negative
            // determinant, so that U·Vᵀ is a rotation and not a reflection.
            if (svd.S[2] < epsilon || matrixD.Determinant() < 0)
            {
                if (svd.U.Determinant() < 0)
                {
                    svd.U[0, 2] *= -1;
                    svd.U[1, 2] *= -1;
                    svd.U[2, 2] *= -1;
                }

                if (v.Determinant() < 0)
                {
                    v[0, 2] *= -1;
                    v[1, 2] *= -1;
                    v[2, 2] *= -1;
                }
            }

            // 3)
            Matrix<double> r = svd.U.Multiply(v.Transpose());
            Matrix<double> t1 = Matrix<double>.Build.DenseOfArray(new double[,] { { nominalMean.X, nominalMean.Y, nominalMean.Z } });
            Matrix<double> t2 = Matrix<double>.Build.DenseOfArray(new double[,] { { targetMean.X, targetMean.Y, targetMean.Z } });
            // The translation is t = targetMean − r·nominalMean.
            Matrix<double> translation = r.Negate().Multiply(t1.Transpose()).Add(t2.Transpose());

            Matrix4x4 matrix4x4 = new Matrix4x4();
            matrix4x4.Translation = new Vector3(Convert.ToSingle(translation[0, 0]), Convert.ToSingle(translation[1, 0]), Convert.ToSingle(translation[2, 0]));
            matrix4x4.M11 = Convert.ToSingle(r[0, 0]);
            matrix4x4.M21 = Convert.ToSingle(r[0, 1]);
            matrix4x4.M31 = Convert.ToSingle(r[0, 2]);
            matrix4x4.M12 = Convert.ToSingle(r[1, 0]);
            matrix4x4.M22 = Convert.ToSingle(r[1, 1]);
            matrix4x4.M32 = Convert.ToSingle(r[1, 2]);
            matrix4x4.M13 = Convert.ToSingle(r[2, 0]);
            matrix4x4.M23 = Convert.ToSingle(r[2, 1]);
            matrix4x4.M33 = Convert.ToSingle(r[2, 2]);
            matrix4x4.M44 = 1;
            // Every nominal point is transformed, not just the first numPoints.
            PointCollection transformN = TransformPoints(matrix4x4, nominal);
            /*
             * 4) 
             * Mean of the Euclidean distances between the transformed nominals and the targets.
             */
            double sumOfErrors = 0.0;

            // Error is set to double.MaxValue when target has fewer points than nominal, as for
            // a failed fit.
            if (target.Count >= transformN.Count)
            {
                for (int i = 0; i < transformN.Count; i++)
                {
                    double dist = Math.Sqrt(Math.Pow(transformN[i].X - target[i].X, 2) +
                        Math.Pow(transformN[i].Y - target[i].Y, 2) + Math.Pow(transformN[i].Z - target[i].Z, 2));

                    sumOfErrors += dist;
                }

                // The mean Euclidean residual, in input units. For example, residuals of 0.1 and
                // 0.3 give 0.2.
                error = sumOfErrors / transformN.Count;
            }
            else
            {
                error = double.MaxValue;
            }

            return matrix4x4;
        }

        /// <summary>
        /// Transforms the point.
        /// </summary>
        /// <returns>The point.</returns>
        /// <param name="matrix">Matrix.</param>
        /// <param name="point">Point.</param>
        public static Point3D TransformPoint(this Matrix4x4 matrix, Point3D point)
        {
            // A row-vector transform: the translation comes from M41 to M43, and M14 to M44 are
            // ignored, so no perspective divide is done.
            return new Point3D
            {
                X = matrix.M11 * point.X + matrix.M21 * point.Y + matrix.M31 * point.Z + matrix.M41,
                Y = matrix.M12 * point.X + matrix.M22 * point.Y + matrix.M32 * point.Z + matrix.M42,
                Z = matrix.M13 * point.X + matrix.M23 * point.Y + matrix.M33 * point.Z + matrix.M43
            };
        }

        public static PointCollection TransformPoints(this Matrix4x4 matrix, PointCollection points)
        {
            PointCollection result = new PointCollection();
            foreach (var point in points)
            {
                result.Add(TransformPoint(matrix, point));
            }

            return result;
        }

        /// <summary>
        /// Returns original · newReference⁻¹. If newReference is singular, Invert fails and
        /// reference is left as its NaN output, so the result is NaN.
        /// </summary>
        public static Matrix4x4 TransformMatrix(this Matrix4x4 original, Matrix4x4 newReference)
        {
            Matrix4x4 reference = new Matrix4x4();
            Matrix4x4.Invert(newReference, out reference);
            return Matrix4x4.Multiply(original, reference);
        }

        /// <summary>
        /// Returns original · newReference⁻¹, as TransformMatrix does, with the fourth row of the
        /// original restored, so only the rotation is re-referenced.
        /// </summary>
        public static Matrix4x4 TransformRotation(this Matrix4x4 original, Matrix4x4 newReference)
        {
            var origXtransCoord = original.M41;
            var origYtransCoord = original.M42;
            var origZtransCoord = original.M43;
            var origWtransCoord = original.M44;

            Matrix4x4 reference = new Matrix4x4();
            Matrix4x4.Invert(newReference, out reference);
            var newMatrix = Matrix4x4.Multiply(original, reference);

            newMatrix.M41 = origXtransCoord;
            newMatrix.M42 = origYtransCoord;
            newMatrix.M43 = origZtransCoord;
            newMatrix.M44 = origWtransCoord;

            return newMatrix;
        }

        public static Matrix4x4 TransformNoInvert(this Matrix4x4 original, Matrix4x4 newReference)
        {
            return Matrix4x4.Multiply(original, newReference);
        }

        #endregion

        #region Other Methods


        /// <summary>
        /// Used for adding a PropertyOverride to an XML Serialization Object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="overrides"></param>
        /// <param name="propertySelector"></param>
        /// <param name="attributes"></param>
        public static void Add<T>(this XmlAttributeOverrides overrides,
            Expression<Func<T, object>> propertySelector, XmlAttributes attributes)
        {
            overrides.Add(typeof(T), BuildString(propertySelector), attributes);
        }


        /// <summary>
        /// Builds a string based on a Lambda expression, used for reflection to call upon private methods.
        /// </summary>
        /// <param name="propertySelector"></param>
        /// <returns></returns>
        public static string BuildString(this Expression propertySelector)
        {
            switch (propertySelector.NodeType)
            {
                case ExpressionType.Lambda:
                    LambdaExpression lambdaExpression = (LambdaExpression)propertySelector;
                    return BuildString(lambdaExpression.Body);
                case ExpressionType.Convert:
                case ExpressionType.Quote:
                    UnaryExpression unaryExpression = (UnaryExpression)propertySelector;
                    return BuildString(unaryExpression.Operand);
                case ExpressionType.MemberAccess:
                    MemberExpression memberExpression = (MemberExpression)propertySelector;
                    MemberInfo memberInfo = memberExpression.Member;
                    if (memberExpression.Expression is ParameterExpression)
                    {
                        return memberInfo.Name;
                    }
                    else
                    {
                        return BuildString(memberExpression.Expression) + "." + memberInfo.Name;
                    }
                default:
                    throw new InvalidOperationException("Expression must be a member expression: " + propertySelector.ToString());
            }
        }

        /// <summary>
        /// Extension method to get the description of an enum, if it is designated to have one.
        /// </summary>
        /// <param name="enumObj"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum enumObj)
        {
            // Only the first custom attribute is checked. If it is not a DescriptionAttribute,
            // attrib is null and this throws; a value without a named field throws earlier.
            FieldInfo fieldInfo = enumObj.GetType().GetField(enumObj.ToString());

            object[] attribArray = fieldInfo.GetCustomAttributes(false);
            if (attribArray.Length == 0)
            {
                return enumObj.ToString();
            }
            else
            {
                DescriptionAttribute attrib = attribArray[0] as DescriptionAttribute;
                return attrib.Description;
            }
        }

        /// <summary>
        /// Uses exact floating-point equality, so angles that differ only by rounding compare as
        /// unequal.
        /// </summary>
        public static bool EulerAnglesAreEqual(this Point3D thisPoint, Orientation point)
        {
            if (thisPoint.X == point.Rx &&
                thisPoint.Y == point.Ry &&
                thisPoint.Z == point.Rz)
            {
                return true;
            }
            else
            {
                return false;
            }
        }



        public static bool CoordIsNAN(this Vector3 vector)
        {
            if (double.IsNaN(vector.X) || double.IsNaN(vector.Y) || double.IsNaN(vector.Z))
            {
                return true;
            }
            else
            {
                return false;
            }

        }



        public static bool CoordsAreEqual(this Point3D thisPoint, Vector3 vector)
        {

            // Rounds to float first, so the comparison uses float precision.
            Vector3 tempVector = new Vector3((float)thisPoint.X, (float)thisPoint.Y, (float)thisPoint.Z);

            if (tempVector.X == vector.X && tempVector.Y == vector.Y && tempVector.Z == vector.Z)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        #endregion

        


        /// <summary>
        /// Removes all elements that match the conditions defined by the specified predicate from a <see cref="ICollection{T}" />.
        /// </summary>
        /// <param name="source">collection.</param>
        /// <param name="match">condition.</param>
        /// <typeparam name="T">Type of collection items.</typeparam>
        /// <returns>No. of items removed from collection.</returns>
        public static int RemoveAll<T>(this ICollection<T> source, Predicate<T> match)
        {
            if (match == null) throw new ArgumentNullException(nameof(match));

            // evaluate the removal for all items in collection
            // use to list to avoid modifying the collection while iterating on it
            var itemsToRemove = source.Where(item => match(item)).ToList();

            // now remove the items from collection
            return itemsToRemove.Count(item => source.Remove(item));
        }

        /// <summary>
        /// Changes a member of enum to the next in the list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="src"></param>
        /// <returns>The next member of the enum</returns>
        public static T Next<T>(this T src) where T : struct
        {
            if (!typeof(T).IsEnum) throw new ArgumentException(String.Format("Argument {0} is not an Enum", typeof(T).FullName));

            // For duplicate numeric values IndexOf finds the first one, so aliases behave alike.
            // The last member wraps around to the first.
            T[] Arr = (T[])Enum.GetValues(src.GetType());
            int j = Array.IndexOf<T>(Arr, src) + 1;
            return (Arr.Length == j) ? Arr[0] : Arr[j];
        }


    }




}
