/*
 * Adds the read-only critical flag to the partial SubjectAltNameClass; only code inside that class
 * can set it.
 */
namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public partial class SubjectAltNameClass
        {
            /// <summary>
            /// Признак критичности расширения
            /// </summary>
            public bool Critical
            {
                get;
                private set;
            }
        }
    }
}
