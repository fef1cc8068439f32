/*
 * Holds a 2x2 matrix A00..A11 together with Az and a Point3D B, all serialized as data members.
 * The default constructor yields the identity matrix with Az at 1 and a default B. The array
 * constructor fills the same fields from eight numbers. The indexer gives row and column access to
 * the four matrix entries only, and ToString prints every field.
 */
using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// The xform describes a rotation matrix
    /// <code>
    /// [ cos(phi) -sin(phi) ]
    /// [ sin(phi)  cos(phi) ]
    /// </code>
    /// The reason for using the xform instead of simple sine/cosine
    /// factors, are scnsan head distortions when cosine/sine values are
    /// used. 
    /// </summary>
    [DataContractAttribute]
    public class XForm
    {
        [DataMemberAttribute]
        public double A00
        {
            get;
            set;
        }

        [DataMemberAttribute]
        public double A01
        {
            get;
            set;
        }

        [DataMemberAttribute]
        public double A10
        {
            get;
            set;
        }

        [DataMemberAttribute]
        public double A11
        {
            get;
            set;
        }

        [DataMemberAttribute]
        public double Az
        {
            get;
            set;
        }

        [DataMemberAttribute]
        public Point3D B
        {
            get;
            set;
        }

        public XForm()
        {
            this.A00 = 1;
            this.A01 = 0;
            this.A10 = 0;
            this.A11 = 1;
            this.Az = 1;
            this.B = new Point3D();
        }

        /// <summary>
        /// Values are read in the order A00, A01, A10, A11, Az, then the three coordinates of B.
        /// Null or any length other than 8 throws ArgumentException, so B can never be supplied
        /// only in part.
        /// </summary>
        public XForm(double[] values)
        {
            if (values == null || values.Length != 8)
            {
                throw new ArgumentException("Size of values has to be 8");
            }
            this.A00 = values[0];
            this.A01 = values[1];
            this.A10 = values[2];
            this.A11 = values[3];
            this.Az = values[4];
            this.B = new Point3D(values[5], values[6], values[7]);
        }

        public double this[int row, int column]
        {
            get
            {
                // Flattens the position row-major, so (0,0) is 0, (0,1) is 1, (1,0) is 2 and (1,1)
                // is 3. A result outside 0 to 3, such as (2,0) giving 4, throws ArgumentException.
                // Az and B cannot be reached through the indexer.
                switch (row * 2 + column)
                {
                    case 0: return this.A00;
                    case 1: return this.A01;
                    case 2: return this.A10;
                    case 3: return this.A11;
                    default:
                        throw new ArgumentException(
                            string.Format("Illegal row {0} or column {1}. Must be between 0 and 1", row, column));
                }
            }
            set
            {
                switch (row * 2 + column)
                {
                    case 0: this.A00 = value; break;
                    case 1: this.A01 = value; break;
                    case 2: this.A10 = value; break;
                    case 3: this.A11 = value; break;
                    default:
                        throw new ArgumentException(
                            string.Format("Illegal row {0} or column {1}. Must be between 0 and 1", row, column));
                }
            }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the machine's locale. A default
        /// instance prints "A00=1 A01=0 A10=0 A11=1 Az=1" followed by B's own text.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "A00={0} A01={1} A10={2} A11={3} Az={4} {5}", this.A00, this.A01, this.A10, this.A11, this.Az, this.B.ToString());
        }
    }
}
