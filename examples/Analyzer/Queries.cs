/*
 * One data layer query whose condition is built from input (reported as ASQL001) and one whose
 * condition is a literal (not reported).
 */
using update4u.SPS.DataLayer;

namespace Evbetix.Examples.Analyzer
{
    public static class Queries
    {
        public static FragmentRequestBase UsersNamed(string name)
        {
            var request = new FragmentRequestBase(SPSDataEngineSchemaReader.ClassGetIDFromName("SPSUserClassBase"), ColumnSelectOption.List, "LastName");
            request.Where = "LastName = '" + name + "'";
            return request;
        }

        public static FragmentRequestBase AllUsers()
        {
            var request = new FragmentRequestBase(SPSDataEngineSchemaReader.ClassGetIDFromName("SPSUserClassBase"), ColumnSelectOption.List, "LastName");
            request.Where = "1=1";
            return request;
        }
    }
}
