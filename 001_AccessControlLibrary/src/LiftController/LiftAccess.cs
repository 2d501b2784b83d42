/*
 * Links a lift access group ID and a lift controller ID to an access level stored as raw bytes,
 * plus a description.
 */
namespace AccessControlLibrary.LiftController
{
    public class LiftAccess
    {
        public int AuthorisedLiftAccessID { get; set; }

        public int LiftAccessGroupID { get; set; }

        public int LiftControllerID { get; set; }

        public byte[] AccessLevel { get; set; }

        public string Description { get; set; }
    }
}
