/*
 * Copies the skip-certificates count and the critical flag from a native inhibit-any-policy
 * structure into read-only properties. The count is taken exactly as given, with no range check.
 */
namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class InhibitAnyPolicyClass
        {
            public int SkipCerts
            {
                get;
                private set;
            }

            public bool Critical
            {
                get;
                private set;
            }

            public InhibitAnyPolicyClass(NATIVE.InhibitAnyPolicy inhibitAnyPolicy)
            {
                this.SkipCerts = inhibitAnyPolicy.skipCerts;
                this.Critical = inhibitAnyPolicy.fCritical;
            }
        }
    }
}
