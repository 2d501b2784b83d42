/*
 * Holds a floor's ID, its number, the lift controller ID it belongs to, a description and an
 * active flag.
 */
namespace AccessControlLibrary.LiftController
{
    public class Floor
    {
        public int FloorID { get; set; }

        public int FloorNumber { get; set; }

        public int LiftControllerID { get; set; }

        public string Description { get; set; }

        public bool Active { get; set; }
    }
}
