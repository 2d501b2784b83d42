using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VelraVia;

namespace AccessControlLibrary.AccessController
{
    public static partial class AccessControlManager
    {
        /// <summary>
        /// Every enabled card of an enabled holder, once for each door controller that the
        /// holder's access group has door access on, with that controller's access level. Never
        /// null: a failure gives an empty list.
        /// </summary>
        public static List<CardsToProgram> CardProgram()
        {
            try
            {
                using (var db = new DynamicAccessControlDataClassesDataContext())
                {
                    return (from user in db.UserAccesses
                            join card in db.Cards on user.UserID equals card.UserID
                            join access in db.DoorAccesses on user.AccessGroupID equals (int?)access.AccessGroupID
                            where user.Enabled && card.Enabled
                            select new { user.Firstname, user.Surname, user.PIN, card.CardNumber, card.ExpiryDate, access.AccessGroupID, access.ControllerID, access.AccessLevel })
                        .ToList()
                        .Select(row => new CardsToProgram
                        {
                            Name = $"{row.Firstname} {row.Surname}",
                            PIN = row.PIN,
                            CardNumber = row.CardNumber,
                            ExpiryDate = row.ExpiryDate,
                            AccessGroupID = row.AccessGroupID,
                            ControllerID = row.ControllerID,
                            AccessLevel = row.AccessLevel?.ToArray() ?? new byte[4]
                        })
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                Helpers.DebugErrorsToLogFile(Assembly.GetExecutingAssembly(), ex, null);
                return new List<CardsToProgram>();
            }
        }
    }
}
