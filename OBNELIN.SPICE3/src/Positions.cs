/*
 * Holds one set of position readings as a serializable data contract: single nominal, laser, user
 * and motf points plus arrays of actual and head points. ToString flattens everything into one
 * semicolon-separated line.
 */
using OBNELIN.SPICE3.Utils;
using System.Runtime.Serialization;
using System.Text;

namespace OBNELIN.SPICE3
{
    [DataContract]
    public class Positions
    {
        [DataMember]
        public Point4D NominalBeforeTransformation { get; set; }
        [DataMember]
        public Point4D NominalAfterTransformation { get; set; }
        [DataMember]
        public Point3D Laser { get; set; }
        [DataMember]
        public Point3D User { get; set; }
        [DataMember]
        public Point3D Motf { get; set; }
        [DataMember]
        public Point4D[] Actual { get; set; }
        [DataMember]
        public Point3D[] Head { get; set; }

        /// <summary>
        /// Leaves every property null; ToString then still prints all five labels, with empty
        /// values.
        /// </summary>
        public Positions()
        {

        }
        /// <summary>
        /// The arrays are stored by reference, not copied, so later changes by the caller show
        /// through.
        /// </summary>
        public Positions(Point4D nominalBeforeTransform, Point4D nominalAfterTransform, Point3D laser, Point3D user, Point3D motf, Point4D[] actual, Point3D[] head)
        {
            NominalBeforeTransformation = nominalBeforeTransform;
            NominalAfterTransformation = nominalAfterTransform;
            Laser = laser;
            User = user;
            Motf = motf;
            Actual = actual;
            Head = head;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // A null point formats as an empty value after its label, so a missing reading shows
            // as "Laser: ;" rather than throwing.
            sb.AppendFormat("Nominal (before): {0}; Nominal (after): {1}; Laser: {2}; User: {3}; Motf: {4}",
                NominalBeforeTransformation, NominalAfterTransformation, Laser, User, Motf);
            // A null Actual or a null Head is skipped.
            for (int i = 0; Actual != null && i < Actual.Length; i++) sb.AppendFormat("; Actual{0}: {1}", i, Actual[i]);
            // Head entries follow all Actual entries and are numbered from zero on their own, so
            // two of each give "Actual0; Actual1; Head0; Head1".
            for (int i = 0; Head != null && i < Head.Length; i++) sb.AppendFormat("; Head{0}: {1}", i, Head[i]);
            return sb.ToString();
        }
    }
}
