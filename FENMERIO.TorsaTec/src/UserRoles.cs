using System.Collections.Generic;

namespace FENMERIO.TorsaTec
{
    /// <summary>
    /// Role names mapped both ways to GUID-style ids.
    /// </summary>
    public static class UserRoles
    {
        public const string User = "torsatec-user";
        /// <summary>
        /// The casing differs from User ("torsaTec" vs "torsatec"), and dictionary lookups are
        /// case-sensitive.
        /// </summary>
        public const string Admin = "torsaTec-admin";

        /// <summary>
        /// Name-to-id and id-to-name entries share one dictionary; each pair must be added in both
        /// directions or lookups fail one way.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Mappping = new Dictionary<string, string>
        {
            { User, "00000000-0000-0000-0000-000000000001" },
            { "00000000-0000-0000-0000-000000000001", User },

            { Admin, "00000000-0000-0000-0000-000000000002" },
            { "00000000-0000-0000-0000-000000000002", Admin },
        };
    }
}
