/*
 * Holds a lift access group ID together with an access group ID and a group name.
 */
namespace AccessControlLibrary.LiftController
{
    public class LiftAccessGroup
    {
        public int LiftAccessGroupID { get; set; }

        public int AccessGroupID { get; set; }

        public string Group { get; set; }
    }
}
