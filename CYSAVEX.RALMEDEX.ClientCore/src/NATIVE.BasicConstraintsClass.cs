/*
 * Copies the CA flag, the path length limit and the critical flag from a native basic constraints
 * structure into read-only properties; no pointers are followed.
 */
namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class BasicConstraintsClass
        {
            public bool Ca
            {
                get;
                private set;
            }

            public int PathLenConstraint
            {
                get;
                private set;
            }

            public bool Critical
            {
                get;
                private set;
            }

            public BasicConstraintsClass(NATIVE.BasicConstraints basicConst)
            {
                this.Ca = basicConst.cA;
                // The path length is copied exactly as given, with no check of its sign or range.
                this.PathLenConstraint = basicConst.pathLenConstraint;
                this.Critical = basicConst.fCritical;
            }
        }
    }
}
